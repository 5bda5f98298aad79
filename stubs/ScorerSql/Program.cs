// A stand-in for the scorer's SQL Server, used because no SQL Server can be had here: TDS in front of
// SQLite (see TdsServer.cs). Usage: ScorerSql [--port 14330] [--db scorer.db]; a missing database file
// is made from scorer.sql.
using ScorerSql;

int port = 14330;
string db = "scorer.db";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--db") db = args[i + 1];
}
await using var server = new TdsServer(db);
port = await server.StartAsync(port);
Console.WriteLine($"ScorerSql listening on 127.0.0.1:{port}, SQLite database {Path.GetFullPath(db)}");
await Task.Delay(Timeout.Infinite);

// A stand-in for the scorer's SQL Server, used because no SQL Server can be had here: TDS in front of
// SQLite. It speaks enough of SQL Server's TDS protocol (MS-TDS, version 7.4, no encryption) on a
// loopback port for the real Microsoft.Data.SqlClient, rewrites the few T-SQL forms SQLite lacks, and
// hands each statement to SQLite (Microsoft.Data.Sqlite), which does the real work.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ScorerSql;

public sealed class TdsServer : IAsyncDisposable
{
    private readonly string _dbPath;
    private readonly CancellationTokenSource _stop = new();
    private TcpListener? _listener;
    private Task _accepting = Task.CompletedTask;

    public TdsServer(string dbPath) => _dbPath = Path.GetFullPath(dbPath);

    /// <summary>Seeds the database when missing, listens on 127.0.0.1 and returns the bound port.</summary>
    public Task<int> StartAsync(int port = 0)
    {
        EnsureDatabase(_dbPath);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _accepting = AcceptAsync(_listener, _stop.Token);
        return Task.FromResult(((IPEndPoint)_listener.LocalEndpoint).Port);
    }

    /// <summary>Makes the database from scorer.sql (copied beside the program) when the file is missing.</summary>
    public static void EnsureDatabase(string dbPath)
    {
        if (File.Exists(dbPath)) return;
        var script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "scorer.sql"));
        try
        {
            using var db = Open(dbPath);
            using var cmd = db.CreateCommand();
            cmd.CommandText = script;
            cmd.ExecuteNonQuery();
        }
        catch
        {
            // A half-made file would stop the next start from seeding it again.
            File.Delete(dbPath);
            throw;
        }
    }

    internal static SqliteConnection Open(string dbPath)
    {
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString());
        db.Open();
        return db;
    }

    private async Task AcceptAsync(TcpListener listener, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(ct);
                _ = Task.Run(() => new TdsSession(client, _dbPath).RunAsync(ct), ct);
            }
        }
        catch (Exception) when (ct.IsCancellationRequested) { }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener?.Stop();
        await _accepting;
    }
}

/// <summary>One client connection: reads TDS messages, answers each in turn, with its own SQLite connection.</summary>
internal sealed class TdsSession(TcpClient client, string dbPath)
{
    private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409 with the case, kana and width insensitive flags, sort id 52.
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private readonly NetworkStream _net = client.GetStream();
    private int _packetSize = 4096;

    public async Task RunAsync(CancellationToken ct)
    {
        using var _ = client;
        using var db = TdsServer.Open(dbPath);
        try
        {
            while (true)
            {
                var (type, msg) = await ReadMessageAsync(ct);
                // Messages are answered strictly one after another, so an attention is only read
                // and answered after the earlier reply has been sent in full; SQL Server instead
                // cancels the request that is still running.
                var reply = type switch
                {
                    18 => PreLogin(),
                    16 => Login(msg),
                    1 => Execute(db, Encoding.Unicode.GetString(msg.AsSpan(AllHeaders(msg))), [], rpc: false),
                    3 => Rpc(db, msg),
                    6 => Tokens(w => WriteDone(w, Done, 0x20, 0, 0)),  // attention: DONE_ATTN
                    _ => Tokens(w => { WriteError(w, $"TDS message type {type} is not supported"); WriteDone(w, Done, 2, 0, 0); }),
                };
                await SendAsync(reply, ct);
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or SocketException or OperationCanceledException) { }
    }

    private async Task<(byte Type, byte[] Data)> ReadMessageAsync(CancellationToken ct)
    {
        var data = new MemoryStream();
        var head = new byte[8];
        do
        {
            // A pooled connection sets RESETCONNECTION in the status; there is no session state to reset.
            await _net.ReadExactlyAsync(head, ct);
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2)) - 8];
            await _net.ReadExactlyAsync(body, ct);
            data.Write(body);
        } while ((head[1] & 1) == 0);
        return (head[0], data.ToArray());
    }

    private async Task SendAsync(byte[] tokens, CancellationToken ct)
    {
        int max = _packetSize - 8, id = 1;
        for (int off = 0; ; off += max)
        {
            int n = Math.Min(max, tokens.Length - off);
            bool last = off + n >= tokens.Length;
            var packet = new byte[n + 8];
            packet[0] = 4; // tabular result
            packet[1] = (byte)(last ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[5] = 51;
            packet[6] = (byte)id++;
            tokens.AsSpan(off, n).CopyTo(packet.AsSpan(8));
            await _net.WriteAsync(packet, ct);
            if (last) return;
        }
    }

    private static byte[] PreLogin()
    {
        // Options VERSION, ENCRYPTION, INSTOPT, MARS, then their data; encryption 2 = ENCRYPT_NOT_SUP.
        byte[] data = [16, 0, 0x03, 0xE8, 0, 0, 2, 0, 0];
        (byte Token, int Offset, int Length)[] options = [(0, 0, 6), (1, 6, 1), (2, 7, 1), (4, 8, 1)];
        var w = new MemoryStream();
        foreach (var (token, offset, length) in options)
            w.Write([token, 0, (byte)(options.Length * 5 + 1 + offset), 0, (byte)length]);
        w.WriteByte(0xFF);
        w.Write(data);
        return w.ToArray();
    }

    private byte[] Login(byte[] m)
    {
        // Any login succeeds, since the user name and password are never read, and the requested
        // database is echoed back without checking that it exists; SQL Server rejects bad
        // credentials and an unknown database.
        _packetSize = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(8)), 512, 32767);
        int ib = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(68)), cch = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(70));
        var database = cch > 0 ? Encoding.Unicode.GetString(m, ib, cch * 2) : "master";
        return Tokens(w =>
        {
            WriteEnvChange(w, 1, BVar(database), BVar("master"));
            WriteEnvChange(w, 7, [5, .. Collation], [0]);
            var prog = BVar("Microsoft SQL Server");
            // The acknowledgement always claims TDS 7.4 and server version 16.0, whatever the
            // client asked for.
            w.Write((byte)0xAD); // LOGINACK: SQL_TSQL interface, TDS 7.4, program name and version 16.0.1000
            w.Write((ushort)(1 + 4 + prog.Length + 4));
            w.Write([1, 0x74, 0, 0, 4, .. prog, 16, 0, 0x03, 0xE8]);
            w.Write([(byte)0xAE, (byte)0xFF]); // FEATUREEXTACK acknowledging none of the requested features
            WriteEnvChange(w, 4, BVar(_packetSize.ToString(CultureInfo.InvariantCulture)), BVar("4096"));
            WriteDone(w, Done, 0, 0, 0);
        });
    }

    private static byte[] Rpc(SqliteConnection db, byte[] msg)
    {
        var r = new Reader(msg, AllHeaders(msg));
        try
        {
            var nameLength = r.U16();
            var proc = nameLength == 0xFFFF ? r.U16().ToString(CultureInfo.InvariantCulture) : r.Str(nameLength);
            if (proc is not ("10" or "sp_executesql")) throw new NotSupportedException($"Only sp_executesql is supported, not {proc}");
            r.U16(); // option flags
            string sql = "";
            var args = new List<(string Name, object? Value)>();
            // sp_executesql's parameters: the statement, the declarations, then the values by name.
            for (int i = 0; r.More && r.Peek is not (0x80 or 0xFE or 0xFF); i++)
            {
                var name = r.Str(r.U8());
                r.U8(); // status flags
                var value = ReadValue(r);
                if (i == 0) sql = (string)value!;
                else if (i > 1) args.Add((name, value));
            }
            return Execute(db, sql, args, rpc: true);
        }
        catch (Exception e)
        {
            return Tokens(w => { WriteError(w, e.Message); WriteDone(w, DoneProc, 2, 0, 0); });
        }
    }

    /// <summary>Runs each statement of a batch in turn, one result set each; an error ends the batch.</summary>
    private static byte[] Execute(SqliteConnection db, string sql, List<(string Name, object? Value)> args, bool rpc)
    {
        var output = new MemoryStream();
        var statements = Dialect.Split(sql);
        try
        {
            for (int i = 0; i < statements.Count; i++)
            {
                using var cmd = db.CreateCommand();
                cmd.CommandText = Dialect.Rewrite(statements[i]);
                foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
                using var reader = cmd.ExecuteReader();
                // Encoded apart, so that a value that won't convert leaves no half result set behind.
                var part = Tokens(w =>
                {
                    long count = reader.FieldCount > 0 ? WriteResult(w, reader) : reader.RecordsAffected;
                    bool more = rpc || i < statements.Count - 1;
                    WriteDone(w, rpc ? DoneInProc : Done, (ushort)(0x10 | (more ? 1 : 0)), (ushort)(reader.FieldCount > 0 ? 0xC1 : 0), Math.Max(count, 0));
                });
                output.Write(part);
            }
            if (rpc)
            {
                output.Write([0x79, 0, 0, 0, 0]); // RETURNSTATUS 0
                output.Write(Tokens(w => WriteDone(w, DoneProc, 0, 0xE0, 0)));
            }
        }
        catch (Exception e)
        {
            output.Write(Tokens(w => { WriteError(w, e.Message); WriteDone(w, rpc ? DoneProc : Done, 2, 0, 0); }));
        }
        return output.ToArray();
    }

    private enum Kind { Int, BigInt, Float, Decimal, Bit, Date, Guid, Text }

    private static readonly Regex DateShape = new(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$");

    private static long WriteResult(BinaryWriter w, SqliteDataReader reader)
    {
        int n = reader.FieldCount;
        var declared = Enumerable.Range(0, n).Select(reader.GetDataTypeName).ToArray();
        var rows = new List<object?[]>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, n).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
        var kinds = new Kind[n];
        var scales = new byte[n];
        var plp = new bool[n];
        w.Write((byte)0x81); // COLMETADATA
        w.Write((ushort)n);
        for (int i = 0; i < n; i++)
        {
            var values = rows.Select(row => row[i]).OfType<object>().ToList();
            // Types come from the declared name or, failing that, from the returned values, so an
            // INT column holding a value past the int range, or a computed column with no rows, is
            // reported differently from SQL Server, which gives each column one type whatever the
            // rows hold.
            kinds[i] = KindOf(declared[i], values);
            // Decimal columns always go out as precision 38 with the largest scale among the
            // values returned, not the declared precision and scale SQL Server would report; a
            // column with no rows gets scale 0.
            if (kinds[i] == Kind.Decimal) scales[i] = (byte)values.Select(v => (int)Convert.ToDecimal(v, CultureInfo.InvariantCulture).Scale).DefaultIfEmpty(0).Max();
            // Text columns are always sent as nvarchar with this one collation, as nvarchar(4000)
            // or nvarchar(max) by the length of the values, where SQL Server reports the declared
            // type.
            plp[i] = kinds[i] == Kind.Text && values.Any(v => Text(v).Length > 4000);
            w.Write(0u);          // user type
            w.Write((ushort)1);   // nullable
            w.Write(kinds[i] switch
            {
                Kind.Int => [0x26, 4],
                Kind.BigInt => [0x26, 8],
                Kind.Float => [0x6D, 8],
                Kind.Decimal => [0x6A, 17, 38, scales[i]],
                Kind.Bit => [0x68, 1],
                Kind.Date => [0x6F, 8],
                Kind.Guid => [0x24, 16],
                _ => (byte[])[0xE7, .. BitConverter.GetBytes((ushort)(plp[i] ? 0xFFFF : 8000)), .. Collation],
            });
            var name = reader.GetName(i);
            w.Write(BVar(name.Length > 128 ? name[..128] : name));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1); // ROW
            for (int i = 0; i < n; i++) WriteValue(w, kinds[i], scales[i], plp[i], row[i]);
        }
        return rows.Count;
    }

    /// <summary>The SQL Server type of a column: its declared type, or for a computed column, its values'.</summary>
    private static Kind KindOf(string declared, List<object> values)
    {
        Kind Ints() => values.All(v => Convert.ToInt64(v, CultureInfo.InvariantCulture) is >= int.MinValue and <= int.MaxValue) ? Kind.Int : Kind.BigInt;
        switch (declared.ToUpperInvariant())
        {
            case "INT" or "SMALLINT" or "TINYINT": return Ints();
            case "BIGINT": return Kind.BigInt;
            case "FLOAT" or "REAL" or "DOUBLE": return Kind.Float;
            case "DECIMAL" or "NUMERIC" or "MONEY" or "SMALLMONEY": return Kind.Decimal;
            case "BIT": return Kind.Bit;
            // DATE, DATETIME2 and SMALLDATETIME all go out as datetime, rounded to 1/300 s, where
            // SQL Server sends each as its own type.
            case "DATETIME" or "DATETIME2" or "SMALLDATETIME" or "DATE": return Kind.Date;
            case "UNIQUEIDENTIFIER": return Kind.Guid;
            case "NVARCHAR" or "VARCHAR" or "NCHAR" or "CHAR" or "NTEXT": return Kind.Text;
        }
        // SQLite reports a computed column's storage class (INTEGER, REAL, TEXT, BLOB) instead.
        if (values.Count == 0) return Kind.Text;
        if (values.All(v => v is long)) return Ints();
        if (values.All(v => v is long or double)) return Kind.Float;
        // A date column that lost its declared type on the way through a subquery still has the stored shape.
        if (values.All(v => v is string s && DateShape.IsMatch(s))) return Kind.Date;
        return Kind.Text;
    }

    private static string Text(object v) => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    private static void WriteValue(BinaryWriter w, Kind kind, byte scale, bool plp, object? v)
    {
        var inv = CultureInfo.InvariantCulture;
        if (v is null)
        {
            if (kind != Kind.Text) w.Write((byte)0);
            else if (plp) w.Write(ulong.MaxValue);
            else w.Write((ushort)0xFFFF);
            return;
        }
        switch (kind)
        {
            case Kind.Int: w.Write((byte)4); w.Write(Convert.ToInt32(v, inv)); break;
            case Kind.BigInt: w.Write((byte)8); w.Write(Convert.ToInt64(v, inv)); break;
            case Kind.Float: w.Write((byte)8); w.Write(Convert.ToDouble(v, inv)); break;
            case Kind.Bit: w.Write((byte)1); w.Write(v is string s ? s is "1" || bool.Parse(s) : Convert.ToDouble(v, inv) != 0); break;
            case Kind.Guid: w.Write((byte)16); w.Write((v is byte[] b ? new Guid(b) : Guid.Parse(Text(v))).ToByteArray()); break;
            case Kind.Date:
                var date = v is string t ? DateTime.Parse(t, inv) : Convert.ToDateTime(v, inv);
                w.Write((byte)8);
                w.Write((date.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)Math.Round(date.TimeOfDay.Ticks * 3 / 100000.0)); // 1/300 s
                break;
            case Kind.Decimal:
                var d = decimal.Round(Convert.ToDecimal(v, inv), scale);
                var magnitude = new byte[16];
                new BigInteger(decimal.Truncate(Math.Abs(d) * (decimal)Math.Pow(10, scale))).TryWriteBytes(magnitude, out _, isUnsigned: true);
                w.Write((byte)17);
                w.Write((byte)(d < 0 ? 0 : 1));
                w.Write(magnitude);
                break;
            default:
                var bytes = Encoding.Unicode.GetBytes(Text(v));
                if (!plp) { w.Write((ushort)bytes.Length); w.Write(bytes); break; }
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                w.Write(0); // PLP terminator
                break;
        }
    }

    /// <summary>An RPC parameter's value, as SQLite stores it: dates as text, GUIDs as lower-case text, bits as 0/1.</summary>
    private static object? ReadValue(Reader r)
    {
        var type = r.U8();
        switch (type)
        {
            case 0x26 or 0x68 or 0x6D or 0x6F or 0x24 or 0x28 or 0x2A or 0x6A or 0x6C:
            {
                int scale = type == 0x2A ? r.U8() : 0;
                if (type is not (0x28 or 0x2A)) r.U8(); // max length
                if (type is 0x6A or 0x6C) { r.U8(); scale = r.U8(); } // precision, scale
                int n = r.U8();
                if (n == 0) return null;
                var v = r.Bytes(n);
                var epoch = new DateTime(1900, 1, 1);
                // Decimal and money parameters become doubles, and every date type is turned into
                // text without fractional seconds, so a stored value can differ from what SQL
                // Server would keep.
                return type switch
                {
                    0x26 => n switch { 1 => v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) },
                    0x68 => (long)v[0],
                    0x6D => n == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v),
                    0x6F => Date(n == 8 ? epoch.AddDays(BitConverter.ToInt32(v)).AddTicks(BitConverter.ToUInt32(v, 4) * 100000L / 3)
                                        : epoch.AddDays(BitConverter.ToUInt16(v)).AddMinutes(BitConverter.ToUInt16(v, 2))),
                    0x24 => new Guid(v).ToString(),
                    0x28 => Date(DateTime.MinValue.AddDays(Int24(v, 0))),
                    0x2A => Date(DateTime.MinValue.AddDays(Int24(v, n - 3))
                        .AddTicks((long)(new BigInteger(v.AsSpan(0, n - 3), isUnsigned: true) * BigInteger.Pow(10, 7 - scale)))),
                    _ => (double)new BigInteger(v.AsSpan(1), isUnsigned: true) / Math.Pow(10, scale) * (v[0] == 1 ? 1 : -1),
                };
            }
            case 0xE7 or 0xEF or 0xA7 or 0xAF: // NVARCHAR, NCHAR, VARCHAR, CHAR; max length 0xFFFF means PLP
            {
                int max = r.U16();
                r.Bytes(5);
                byte[]? data;
                if (max == 0xFFFF)
                {
                    var total = r.U64();
                    var chunks = new MemoryStream();
                    for (int len; total != ulong.MaxValue && (len = r.I32()) != 0;) chunks.Write(r.Bytes(len));
                    data = total == ulong.MaxValue ? null : chunks.ToArray();
                }
                else
                {
                    int len = r.U16();
                    data = len == 0xFFFF ? null : r.Bytes(len);
                }
                return data is null ? null : (type is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(data);
            }
            case 0x63 or 0x23: // NTEXT, TEXT (long statements are sent as NTEXT)
            {
                r.I32();
                r.Bytes(5);
                int len = r.I32();
                return len == -1 ? null : (type == 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(r.Bytes(len));
            }
            default: throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported");
        }
    }

    private static string Date(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    private static int Int24(byte[] v, int at) => v[at] | v[at + 1] << 8 | v[at + 2] << 16;
    private static int AllHeaders(byte[] msg) => BinaryPrimitives.ReadInt32LittleEndian(msg);
    private static byte[] BVar(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];

    private static byte[] Tokens(Action<BinaryWriter> write)
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms)) write(w);
        return ms.ToArray();
    }

    private static void WriteEnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write(newValue);
        w.Write(oldValue);
    }

    private static void WriteDone(BinaryWriter w, byte token, ushort status, ushort command, long rows)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(rows);
    }

    private static void WriteError(BinaryWriter w, string message)
    {
        var text = Encoding.Unicode.GetBytes(message);
        var server = BVar("ScorerSql");
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
        w.Write(50000);        // number
        w.Write((byte)1);      // state
        w.Write((byte)16);     // class: a user error, so the client raises SqlException
        w.Write((ushort)message.Length);
        w.Write(text);
        w.Write(server);
        w.Write((byte)0);      // no procedure name
        w.Write(1);            // line
    }

    private sealed class Reader(byte[] b, int pos)
    {
        public bool More => pos < b.Length;
        public byte Peek => b[pos];
        public byte U8() => b[pos++];
        public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Bytes(2));
        public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Bytes(4));
        public ulong U64() => BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8));
        public string Str(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
        public byte[] Bytes(int n) { var v = b.AsSpan(pos, n).ToArray(); pos += n; return v; }
    }
}

/// <summary>The T-SQL that the connector writes and SQLite lacks, rewritten; all else is left as written.</summary>
internal static class Dialect
{
    private static readonly Regex Top = new(@"\bSELECT(\s+DISTINCT)?\s+TOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
    private static readonly Regex IsNull = new(@"\bISNULL\s*\(", RegexOptions.IgnoreCase);
    private static readonly Regex Left = new(@"\bLEFT\s*\(([^(),]+),", RegexOptions.IgnoreCase);
    private static readonly Regex Plus = new(@"'(?:[^']|'')*'|\+");
    // A '+' next to a string literal, or next to an IFNULL(...) with a string literal in it, joins strings.
    private static readonly Regex TextBefore = new(@"('|IFNULL\s*\([^()]*'[^()]*\))\s*$", RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
    private static readonly Regex TextAfter = new(@"^\s*('|IFNULL\s*\([^()]*'[^()]*\))", RegexOptions.IgnoreCase);

    /// <summary>A batch's statements: split on ';' outside quotes.</summary>
    public static List<string> Split(string sql)
    {
        var statements = new List<string>();
        bool quoted = false;
        int start = 0;
        for (int i = 0; i < sql.Length; i++)
        {
            if (sql[i] == '\'') quoted = !quoted;
            else if (sql[i] == ';' && !quoted) { statements.Add(sql[start..i]); start = i + 1; }
        }
        statements.Add(sql[start..]);
        return statements.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
    }

    public static string Rewrite(string statement)
    {
        var s = IsNull.Replace(statement, "IFNULL(");
        s = Left.Replace(s, "substr($1,1,");
        s = Plus.Replace(s, m => m.Value == "+" && (TextBefore.IsMatch(s[..m.Index]) || TextAfter.IsMatch(s[(m.Index + 1)..])) ? "||" : m.Value);
        var top = Top.Match(s);
        return top.Success ? Top.Replace(s, "SELECT$1 ", 1).TrimEnd() + " LIMIT " + top.Groups[2].Value : s;
    }
}

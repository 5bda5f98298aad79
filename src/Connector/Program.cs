using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CydaTra.Connector;

internal static class Program
{
    private static void Main(string[] args) => Build(args, new ConnectorState()).Run();

    /// <summary>
    /// Joins the service's parts. Each start saves the running version and a fresh IPC token, so only
    /// a program that can read the state file can reach the IPC server.
    /// </summary>
    internal static IHost Build(string[] args, ConnectorState state)
    {
        state.Version = typeof(Program).Assembly.GetName().Version!.ToString(3);
        state.IpcToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        state.Save();

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService();
        builder.Logging.AddProvider(new FileLoggerProvider(state.DataDir));
        builder.Services.AddSingleton(state);
        builder.Services.AddSingleton<CloudClient>();
        builder.Services.AddSingleton<ScorerReader>();
        builder.Services.AddSingleton<ScorerTeamsReader>();
        builder.Services.AddSingleton<ScorerLadderReader>();
        builder.Services.AddSingleton<LocalIpcServer>();
        // One worker, run by the host and reached by the IPC server's /sync.
        builder.Services.AddSingleton<ConnectorWorker>();
        builder.Services.AddHostedService(services => services.GetRequiredService<ConnectorWorker>());
        return builder.Build();
    }
}

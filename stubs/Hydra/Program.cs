// A stand-in of the Hydra app: it plays Hydra's part and hosts its MCP server on standard input and output.
using Hydra;
using Hydra.Mcp;

if (args.Length != 1)
{
    Console.Error.WriteLine("Give the mailbox file, for example: dotnet run --project stubs/Hydra -- stubs/Hydra/mailbox.json");
    return 2;
}

HydraHost hydra = HydraHost.Load(args[0]);
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};

// Standard output carries MCP alone; everything Hydra says goes to standard error.
try
{
    await HydraMcpServer.RunAsync(Console.OpenStandardInput(), Console.OpenStandardOutput(),
        hydra, hydra, hydra, hydra, hydra, stop.Token);
}
catch (OperationCanceledException)
{
}

return 0;

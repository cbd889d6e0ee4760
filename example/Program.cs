using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using ObteFen.Example;

// The example host: dotnet run --project example -- example/plugins.json
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: ObteFen.Example <plugins.json>");
    return 2;
}

// Every log level goes to stderr, so stdout carries only the event lines.
using var loggers = LoggerFactory.Create(b => b.AddSimpleConsole(o => o.SingleLine = true)
    .AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace));
using var stop = new CancellationTokenSource();
void OnSignal(PosixSignalContext c) { c.Cancel = true; stop.Cancel(); }
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);

await Gateway.RunAsync(args[0], Console.In, Console.Out, loggers, stop.Token);
return 0;

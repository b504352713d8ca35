// Stand-in for the QuariMex Windows service, which is not part of this product's code: it serves
// the service pipe from state held in memory until a client sends quit.
using System.Globalization;
using System.Text.Json.Nodes;
using QuariMex.Service;

var pipe = "QuariMex";
JsonObject? state = null;
var readyAfter = TimeSpan.Zero;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--pipe": pipe = args[i + 1]; break;
        case "--state": state = JsonNode.Parse(File.ReadAllText(args[i + 1]))!.AsObject(); break;
        case "--ready-after": readyAfter = TimeSpan.FromSeconds(double.Parse(args[i + 1], CultureInfo.InvariantCulture)); break;
        default: Console.Error.WriteLine("usage: QuariMex.Service [--pipe NAME] [--state FILE] [--ready-after SECONDS]"); return 2;
    }
}
using var stop = new CancellationTokenSource();
// Stopping on Ctrl+C, rather than being killed, removes the pipe so that a later start can serve it.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
Console.WriteLine($"Stand-in QuariMex service on pipe {pipe}");
await new StandInService(pipe, state, readyAfter).RunAsync(stop.Token);
return 0;

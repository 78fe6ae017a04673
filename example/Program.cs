using System;
using System.IO;
using System.Linq;
using ZalraRia.Thing.Example;

// The start: `dotnet run --project example -- [config folder] [plug-in GUID ...]`, then input lines (see README).
string folder = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config");
var host = new ThingHost(folder, args.Skip(1).ToArray());
string? line;
while ((line = System.Console.In.ReadLine()) != null)
{
    foreach (string text in host.Run(line)) System.Console.WriteLine(text);
    if (line.Trim() == "quit") break;
}

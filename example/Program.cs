using System;
using System.IO;
using ZalraRia.Thing.Example;

// The start: `dotnet run --project example -- [config folder]`, then input lines (see README).
string folder = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config");
var host = new ThingHost(folder);
string? line;
while ((line = System.Console.In.ReadLine()) != null)
{
    foreach (string text in host.Run(line)) System.Console.WriteLine(text);
    if (line.Trim() == "quit") break;
}

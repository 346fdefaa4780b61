// The start: dotnet run --project example -- MAP.json [INPUT.txt] [--without-map-loader]
using System;
using System.IO;
using System.Linq;
using Example;

// Arguments starting with -- are flags. The rest are files: the map first, then the optional input
// script.
string[] files = args.Where(a => !a.StartsWith("--")).ToArray();
if (files.Length < 1)
{
    Console.WriteLine("usage: Example MAP.json [INPUT.txt] [--without-map-loader]");
    return 2;
}
Host.BuildWorld();
Host.LoadPlugins(!args.Contains("--without-map-loader"));
// Exits with 1 when no patch of the plug-in is in place, and with 2 when arguments are missing.
if (Host.PatchedMethods().Count == 0) return 1;
var host = new Host();
host.LoadMap(files[0]);
if (files.Length > 1)
    foreach (string line in File.ReadAllLines(files[1])) host.Command(line);
host.PrintScene();
Host.Quit();
return 0;

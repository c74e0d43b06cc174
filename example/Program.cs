// Starts the host: loads both plug-ins with their configuration under the folder given (a new
// temporary one without it), then plays the player's input from standard input, a line at a time.
using System;
using System.IO;
using Example;

var configRoot = args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("plugin-config-").FullName;
Console.WriteLine($"config folder: {configRoot}");
using var host = new Host(configRoot);
host.Run(string.Empty);
while (Console.ReadLine() is { } line && host.Run(line.Trim()))
{
}

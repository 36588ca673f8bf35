using System;
using System.IO;

// The start: loads the plug-in as the mod loader would, then types each line of standard input into
// the game's console and prints what the console and the log show.
using var host = new BeyondHost.LocalHost(Path.Combine(Environment.CurrentDirectory, "host-data"));
host.Start(typeof(Beyond.Plugin.BeyondPlugin).Assembly);
string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    foreach (string text in host.Run(line)) Console.WriteLine(text);
}

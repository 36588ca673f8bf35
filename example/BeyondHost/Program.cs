using System.IO;

// The start: loads the required mod's stand-in and the plug-in as the mod loader would, then runs
// each line of standard input (a console command or a user's action) and prints what the console and the log show.
using var host = new BeyondHost.LocalHost(Path.Combine(System.Environment.CurrentDirectory, "host-data"));
host.Start(typeof(PassiveTree.Plugin).Assembly, typeof(Beyond.Plugin.BeyondPlugin).Assembly);
string line;
while ((line = System.Console.ReadLine()) != null)
{
    System.Console.WriteLine("> " + line);
    foreach (string text in host.Run(line)) System.Console.WriteLine(text);
}

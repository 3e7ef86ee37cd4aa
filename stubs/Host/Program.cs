// The host: plays BepInEx's and the game's part for the plug-ins. It builds the level, loads the
// plug-ins through the chainloader, then runs one command a line from standard input.
Host.Commands commands = new Host.Commands();
for (string line; (line = System.Console.ReadLine()) != null;) commands.Run(line);

using ValhallaArsenal.Example;

// The example host: the mod loader's and the game's part, driven by lines typed on standard input.
var host = new Host(World.Start(), System.Console.Out);
string line;
while ((line = System.Console.In.ReadLine()) != null) host.Run(line);

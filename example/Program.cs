using System;
using System.IO;
using HoldTheLine.Example;

// Usage: HoldTheLine.Example [GAME_VERSION], then commands on standard input, one a line.
var host = new Host(args.Length > 0 ? args[0] : "0.8.071", Path.Combine(Path.GetTempPath(), "hold-the-line-saves"), Console.Out);
string line;
while ((line = Console.ReadLine()) != null && host.Run(line)) { }

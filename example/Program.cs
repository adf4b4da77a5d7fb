// Starts the example: `dotnet run --project example -- FILE`, or commands on standard input.
using System;
using System.IO;
using RallaNix.Example;

var host = Host.Boot();
if (args.Length > 0) using (var file = File.OpenText(args[0])) host.RunScript(file);
else host.RunScript(Console.In);

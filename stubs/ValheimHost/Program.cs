/*
 * Stand-in game program: reads commands from a file given as the argument, or from standard input,
 * runs each in the stand-in game, and unloads the plug-ins at the end of input.
 */
using System;
using System.IO;
using ValheimHost;

TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
GameHost host = new();
host.Start();
for (string? line = input.ReadLine(); line != null; line = input.ReadLine())
{
    host.Execute(line);
}
host.Dispose();

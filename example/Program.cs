// Runs a script of commands (the file named by the argument, else standard input) through GameHost.
using System;
using System.IO;
using CosmeticBoxScanner.Example;

var host = new GameHost();
TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
int number = 0;
for (string line; (line = input.ReadLine()) != null;)
{
    number++;
    try { host.Run(line); }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException)
    {
        Console.Error.WriteLine($"line {number}: {e.Message}");
        return 1;
    }
}
return 0;

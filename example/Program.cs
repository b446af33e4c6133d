using System;

namespace Example;

/// <summary>The start: builds the world, loads the plug-in, then runs one command a line from standard input.</summary>
public static class Program
{
    public static void Main()
    {
        var host = Host.Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + line);
            host.Run(line);
        }
    }
}

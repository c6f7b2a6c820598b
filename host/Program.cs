// Example host entry point: `dotnet run --project host [--release]`, one command per line on standard input.
using System;
using System.Linq;

public static class Program
{
    public static int Main(string[] args)
    {
        var host = GameHost.Start(args.Contains("--release"));
        string line;
        while (!host.Finished && (line = Console.ReadLine()) != null)
        {
            Console.Write(host.Run(line));
            Console.Out.Flush();
        }
        return host.Tree.ExitCode;
    }
}

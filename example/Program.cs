// The start: the shortest host program. It starts the CODESYS stand-in, loads the plug-in, opens
// the project file and runs one batch line per line of the script file (or of standard input).
using System;
using System.IO;
using System.Linq;
using CodesysStandIn;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var files = args.Where(a => !a.StartsWith("-")).ToArray();
        if (files.Length == 0)
        {
            Console.Error.WriteLine("usage: DeviceManagerHost [-switch ...] <project file> [<script file>]");
            return 2;
        }
        var host = Host.Start(args.Where(a => a.StartsWith("-")));
        Console.Write(host.Run("load " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Galvitec.DeviceManager.dll")));
        Console.Write(host.Run($"project \"{Path.GetFullPath(files[0])}\""));
        var input = files.Length > 1 ? new StreamReader(files[1]) : Console.In;
        for (string line; (line = input.ReadLine()) != null;)
        {
            if (line.Trim().Length == 0) continue;
            Console.WriteLine("> " + line);
            Console.Write(host.Run(line));
        }
        return 0;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

// A caller of the library. Loading it started the module, and the process's exit ends it.
internal static class Program {
    private static unsafe int Main(string[] args)
    {
        var paths = new List<string>();
        string libraryFolder = Path.GetDirectoryName(Module1.GetAssemblyLocation());
        if (args.Length < 2 || !Module1.ParsePaths(paths, args[0], libraryFolder)) {
            Module1.ShowWarning("Usage: Example.exe <probe paths separated by ';'> <plug-in name>");
            return 1;
        }

        Console.WriteLine("Library: " + Module1.GetAssemblyName() + " at " + Module1.GetAssemblyLocation());
        foreach (string path in paths) {
            Console.WriteLine("Probe path: " + path);
        }

        // The name as a native caller would get it: at most 31 characters and a terminator.
        sbyte* name = stackalloc sbyte[32];
        Module1.CopyString(args[1], name, 32);
        Console.WriteLine("Plug-in name: " + Module1.ToManagedString(name));

        try {
            foreach (string path in paths) {
                string file = Path.Combine(path, args[1] + ".dll");
                if (File.Exists(file)) {
                    Console.WriteLine("Loaded: " + Assembly.LoadFrom(file).FullName);
                    return 0;
                }
            }
            throw new FileNotFoundException("No " + args[1] + ".dll in the probe paths.");
        }
        catch (Exception exception) {
            Module1.ShowError(exception);
            return 1;
        }
    }
}

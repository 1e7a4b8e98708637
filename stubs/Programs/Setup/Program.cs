// Stand-in for the product's setup program that the auto update downloads and runs:
// Setup.exe [/silent] /user=<profile user> /dir=<install folder>. It records the install (its own
// file name, which carries the version, and its arguments) in <install folder>/Setup.log.
using System;
using System.IO;
using System.Linq;

class Program {
    static int Main(string[] args) {
        string dir = args.Where(a => a.StartsWith("/dir=")).Select(a => a.Substring(5)).FirstOrDefault();
        if (dir == null || !Directory.Exists(dir)) { Console.Error.WriteLine("Setup: no install folder"); return 1; }
        File.AppendAllText(Path.Combine(dir, "Setup.log"), DateTime.Now.ToString("s") + " " + Path.GetFileName(typeof(Program).Assembly.Location) + " " + string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}

// Stand-in for SystemBackUp.exe, the product's snapshot program of the machine backup. Arguments:
// /statefile="<state.xml>" /verbosity=3 /r /skipdenied #<volume>#<volume>... (a volume: "X:\" or a volume path,
// optionally ";<name>"). No snapshots here: a volume that exists stands for its own snapshot. When every volume
// exists it writes the state file and globalpath.txt ("<snapshot>#<letter>" a line) in its folder; else
// globalpath.txt gets "3" (the agent then retries with its per-volume list).
using System;
using System.IO;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        // Its folder from its path as launched (the agent names it with a backslash before the program name).
        string global = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', '/')), "globalpath.txt");
        string state = args.Where(a => a.StartsWith("/statefile=", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(11).Trim('"')).FirstOrDefault();
        // Volumes as given; the launch's shell-style parsing may have eaten the backslashes of "X:\".
        var volumes = string.Join("", args.Where(a => a.StartsWith("#"))).Split('#').Where(v => v.Trim('\\').Length > 0)
            .Select(v => v.Split(';')[0]).Select(v => v.Length >= 2 && v[1] == ':' ? v.Substring(0, 2) + "\\" : v).Distinct().ToList();
        var missing = volumes.Where(v => !Directory.Exists(v)).ToList();
        if (state == null || volumes.Count == 0 || missing.Count > 0)
        {
            Console.Error.WriteLine("SystemBackUp: cannot snapshot " + string.Join(", ", missing) + (volumes.Count == 0 ? "no volumes" : ""));
            File.WriteAllText(global, "3");
            return 1;
        }
        File.WriteAllText(state, "<BriveDorCopyState>" + string.Concat(volumes.Select(v => "<Volume Name=\"" + v + "\" SnapshotPath=\"" + v + "\" />")) + "</BriveDorCopyState>");
        File.WriteAllLines(global, volumes.Select(v => v + "#" + v.Substring(0, 1)));
        return 0;
    }
}

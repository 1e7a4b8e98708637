// Stand-in for the Exchange brick-level (mailbox item) backup program that the agent's generic launcher runs:
// ExchBrickBackup.exe ClusterBackup <source folder> <destination folder> <progress file>.
// It copies the source's files one by one into the destination, writing after each file the progress line
// the agent reads: desc|percent|total size|completed size|completed files|remaining files.
using System;
using System.IO;
using System.Linq;
using System.Threading;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 4 || args[0] != "ClusterBackup" || !Directory.Exists(args[1]))
        {
            Console.Error.WriteLine("usage: ExchBrickBackup.exe ClusterBackup <source> <destination> <progress file>");
            return 1;
        }
        FileInfo[] files = new DirectoryInfo(args[1]).GetFiles("*", SearchOption.AllDirectories);
        long total = files.Sum(f => f.Length), done = 0;
        int delay = int.TryParse(Environment.GetEnvironmentVariable("STUB_BRICK_DELAY_MS"), out int d) ? d : 1000;
        for (int i = 0; i < files.Length; i++)
        {
            string target = Path.Combine(args[2], files[i].FullName.Substring(args[1].TrimEnd('/').Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            files[i].CopyTo(target, true);
            done += files[i].Length;
            File.WriteAllText(args[3], string.Join("|", "BrickLevelBackup", total == 0 ? 100 : done * 100 / total, total, done, i + 1, files.Length - i - 1));
            Thread.Sleep(delay);
        }
        return 0;
    }
}

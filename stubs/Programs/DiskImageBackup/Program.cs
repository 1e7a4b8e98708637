// Stand-in for the disk-image program, a dd-style imager of raw volumes: "if=<source> of=<image> bs=<block size>
// [size=<bytes>] [incremental]". A file or device source is copied block by block into the image (at most size bytes);
// a folder source (a mounted volume) is packed file by file ("<path>|<length>\n" and the bytes), an incremental run
// adding only the files changed since the image was written. Sets BackupStatus and BackupCount in the image
// folder's Backup.ini; a failure goes to stderr and the exit code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

static class Program
{
    static int Main(string[] args)
    {
        Match m = Regex.Match(string.Join(" ", args), @"if=(.+?) of=(.+?) bs=(\d+)(?: size=(\d+))?( incremental)?");
        if (!m.Success)
        {
            Console.Error.WriteLine("usage: if=<source> of=<image> bs=<block size> [size=<bytes>] [incremental]");
            return 2;
        }
        string src = m.Groups[1].Value.Trim(), img = m.Groups[2].Value.Trim();
        string dir = img.Substring(0, img.LastIndexOfAny(new[] { '\\', '/' }) + 1), ini = dir + "Backup.ini";
        bool incremental = m.Groups[5].Success && File.Exists(img) && Directory.Exists(src);
        try
        {
            Directory.CreateDirectory(dir);
            DateTime since = incremental ? File.GetLastWriteTimeUtc(img) : DateTime.MinValue;
            using (FileStream output = new FileStream(img, incremental ? FileMode.Append : FileMode.Create))
            {
                if (Directory.Exists(src))
                {
                    foreach (string file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories).Where(f => File.GetLastWriteTimeUtc(f) > since))
                    {
                        byte[] data = File.ReadAllBytes(file);
                        byte[] head = Encoding.UTF8.GetBytes(file.Substring(src.Length).TrimStart('/', '\\') + "|" + data.Length + "\n");
                        output.Write(head, 0, head.Length);
                        output.Write(data, 0, data.Length);
                    }
                }
                else
                {
                    long left = m.Groups[4].Success ? long.Parse(m.Groups[4].Value) : long.MaxValue;
                    byte[] block = new byte[int.Parse(m.Groups[3].Value)];
                    using (FileStream input = File.OpenRead(src))
                        for (int n; left > 0 && (n = input.Read(block, 0, (int)Math.Min(block.Length, left))) > 0; left -= n)
                            output.Write(block, 0, n);
                }
            }
            Set(ini, "BackupCount", (long.TryParse(Get(ini, "BackupCount"), out long count) ? count + 1 : 1).ToString());
            Set(ini, "BackupStatus", "success");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("error reading '" + src + "' or writing '" + img + "': " + ex.Message);
            try { Set(ini, "BackupStatus", "failed"); } catch { }
            return 1;
        }
    }

    static string Get(string ini, string key) =>
        File.Exists(ini) ? File.ReadAllLines(ini).Where(l => l.StartsWith(key + "=")).Select(l => l.Substring(key.Length + 1)).FirstOrDefault() : null;

    /// <summary>Sets key in the [DiskBackup] section of the ini.</summary>
    static void Set(string ini, string key, string value)
    {
        List<string> lines = File.Exists(ini) ? File.ReadAllLines(ini).ToList() : new List<string>();
        int section = lines.FindIndex(l => l.Trim() == "[DiskBackup]");
        if (section < 0)
            lines.Insert(section = 0, "[DiskBackup]");
        int at = lines.FindIndex(l => l.StartsWith(key + "="));
        if (at >= 0)
            lines[at] = key + "=" + value;
        else
            lines.Insert(section + 1, key + "=" + value);
        File.WriteAllLines(ini, lines);
    }
}

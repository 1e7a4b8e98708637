// Stand-in for NtfsReaderSync.exe, which updates the machine backup's metadata DB from the NTFS volumes.
// Arguments: "<db>" "<program folder>\" "<enumeration folder>\" MODE. It needs the DB or its zip (the DB's name
// without "_db"); without both it fails ("FAILURE" and "<status>_error.txt"). Status files, in the enumeration
// folder: PROCESSBITMAPERROR -> ntfsReaderProcessError.txt; UPDATE[NTFS] -> ntfsReaderSync.txt (DB unzipped and
// stamped); UPDATEACL[NTFS] -> ntfsReaderSyncComplete.txt (DB stamped and zipped).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        string db = args[0], folder = args[args.Length - 2].TrimEnd('\\', '"') + "\\", mode = args[args.Length - 1].ToUpperInvariant();
        string zip = db.Remove(db.LastIndexOf("_db"), 3), name = db.Substring(db.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        string status = folder + (mode == "PROCESSBITMAPERROR" ? "ntfsReaderProcessError.txt" : mode.StartsWith("UPDATEACL") ? "ntfsReaderSyncComplete.txt" : "ntfsReaderSync.txt");
        Directory.CreateDirectory(folder);
        if (!File.Exists(db) && !File.Exists(zip))
        {
            File.WriteAllText(status + "_error.txt", "No Bitmap Data: metadata DB " + db + " not found");
            File.WriteAllText(status, "FAILURE");
            return 1;
        }
        if (!File.Exists(db))
            using (ZipArchive z = ZipFile.OpenRead(zip))
                z.Entries.First().ExtractToFile(db, true);
        if (mode != "PROCESSBITMAPERROR")
            File.AppendAllText(db, mode + " " + DateTime.Now.ToString("s") + Environment.NewLine);
        if (mode.StartsWith("UPDATEACL"))
        {
            File.Delete(zip);
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
                z.CreateEntryFromFile(db, name);
        }
        File.WriteAllText(status, "SUCCESS");
        return 0;
    }
}

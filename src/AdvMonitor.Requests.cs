/*
 * Part of the AdvMonitor class: it turns request files dropped in the shared folder (strLocalPath
 * plus IBCOMMON) into backup launches, and turns the Exchange brick-level progress file into
 * progress messages. StartMonitorAdv starts a thread that runs LaunchAdvThread, which calls
 * StartAdvBackup every ten seconds. When ADMIN_ADV_FILE exists, GetCommandInfoAndLaunch parses it,
 * calls the Start method matching the backup type, writes "3" or "1" to the status file and
 * deletes the request. CalculateExchBrickBackupProgress separately reads a pipe-delimited progress
 * line, reformats it as an XML item, sends it over TCP and mirrors it to a UI file. The nested
 * structures mirror native Win32 disk-layout and volume-extent records for interop.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Management;
using IDComponent.Utility;
using ExchDBBkp;
using IDComponent.TCP;
using IDComponent.AppResource;
using SqlwrapperLib;
using SqlwrapperLib.DBOperations;
using hypervbkplib.HypervOperations;
using office365lib;
using System.Resources;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace BrimeRel
{
    partial class AdvMonitor
    {
        #region Native disk layout
        /// <summary>
        /// Managed mirrors of the Win32 drive-layout structures, with explicit byte offsets so each
        /// field lands where the native structure puts it; fields that share an offset model the
        /// native unions.
        /// </summary>
        private class Native
        {
            /// <summary>
            /// Values match the native partition style codes; the Mbr or Gpt members of the layout
            /// structures hold data only for the matching style, and neither does for RAW.
            /// </summary>
            public enum PARTITION_STYLE : uint
            {
                PARTITION_STYLE_MBR = 0,
                PARTITION_STYLE_GPT = 1,
                PARTITION_STYLE_RAW = 2
            }

            [StructLayout(LayoutKind.Explicit)]
            public struct DRIVE_LAYOUT_INFORMATION_GPT
            {
                [FieldOffset(0)]
                public Guid DiskId;
                [FieldOffset(16)]
                public Int64 StartingUsableOffset;
                [FieldOffset(24)]
                public Int64 UsableLength;
                [FieldOffset(32)]
                public UInt32 MaxPartitionCount;
            }

            [StructLayout(LayoutKind.Explicit)]
            public struct DRIVE_LAYOUT_INFORMATION_MBR
            {
                [FieldOffset(0)]
                public UInt32 Signature;
            }

            /// <summary>
            /// Mbr and Gpt both start at offset 8 and share the same bytes, so read only the one
            /// that PartitionStyle names. PartitionEntry at offset 48 is the first element of the
            /// partition array that the native call writes after this header. The struct has room
            /// for that one entry, so reading the others needs a larger raw buffer walked with
            /// PartitionCount.
            /// </summary>
            [StructLayout(LayoutKind.Explicit)]
            public struct DRIVE_LAYOUT_INFORMATION_EX
            {
                [FieldOffset(0)]
                public PARTITION_STYLE PartitionStyle;
                [FieldOffset(4)]
                public UInt32 PartitionCount;
                [FieldOffset(8)]
                public DRIVE_LAYOUT_INFORMATION_MBR Mbr;
                [FieldOffset(8)]
                public DRIVE_LAYOUT_INFORMATION_GPT Gpt;
                [FieldOffset(48)]
                public PARTITION_INFORMATION_EX PartitionEntry;
            }

            /// <summary>
            /// With the Unicode CharSet and ByValTStr of size 36, Name occupies 36 UTF-16
            /// characters, which is 72 bytes starting at offset 40.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode )]
            public struct PARTITION_INFORMATION_GPT
            {
                [FieldOffset(0)]
                public Guid PartitionType;
                [FieldOffset(16)]
                public Guid PartitionId;
                [FieldOffset(32)]
                public UInt64 Attributes;
                [FieldOffset(40)]
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 36)]
                public string Name;
            }

            /// <summary>
            /// One-byte bool marshaling keeps BootIndicator and RecognizedPartition to a single
            /// byte each, so HiddenSectors stays at offset 4. The constants are type codes to
            /// compare against PartitionType.
            /// </summary>
            [StructLayout(LayoutKind.Explicit)]
            public struct PARTITION_INFORMATION_MBR
            {
                public const byte PARTITION_ENTRY_UNUSED = 0x00;
                public const byte PARTITION_FAT_12 = 0x01;
                public const byte PARTITION_FAT_16 = 0x04;
                public const byte PARTITION_EXTENDED = 0x05;
                public const byte PARTITION_IFS = 0x07;
                public const byte PARTITION_FAT32 = 0x0B;
                public const byte PARTITION_LDM = 0x42;
                public const byte PARTITION_NTFT = 0x80;
                public const byte PARTITION_VALID_NTFT = 0xC0;

                [MarshalAs(UnmanagedType.U1)]
                [FieldOffset(0)]
                public byte PartitionType;
                [MarshalAs(UnmanagedType.I1)]
                [FieldOffset(1)]
                public bool BootIndicator;
                [MarshalAs(UnmanagedType.I1)]
                [FieldOffset(2)]
                public bool RecognizedPartition;
                [FieldOffset(4)]
                public UInt32 HiddenSectors;
            }

            /// <summary>
            /// StartingOffset begins at 8, which leaves four bytes of padding after the style
            /// field. Mbr and Gpt overlap at offset 32, and only the one selected by PartitionStyle
            /// holds data.
            /// </summary>
            [StructLayout(LayoutKind.Explicit)]
            public struct PARTITION_INFORMATION_EX
            {
                [FieldOffset(0)]
                public PARTITION_STYLE PartitionStyle;
                [FieldOffset(8)]
                public Int64 StartingOffset;
                [FieldOffset(16)]
                public Int64 PartitionLength;
                [FieldOffset(24)]
                public UInt32 PartitionNumber;
                [MarshalAs(UnmanagedType.I1)]
                [FieldOffset(28)]
                public bool RewritePartition;
                [FieldOffset(32)]
                public PARTITION_INFORMATION_MBR Mbr;
                [FieldOffset(32)]
                public PARTITION_INFORMATION_GPT Gpt;
            }

            /// <summary>
            /// These Win32 access, share, creation and control-code values are passed to native
            /// calls as raw numbers, so each must stay equal to its native counterpart.
            /// </summary>
            public const int ERROR_INSUFFICIENT_BUFFER = 122;
            public const UInt32 GENERIC_ALL = 0x10000000;
            public const UInt32 GENERIC_EXECUTE = 0x20000000;
            public const UInt32 GENERIC_WRITE = 0x40000000;
            public const UInt32 GENERIC_READ = 0x80000000;
            public const UInt32 FILE_SHARE_READ = 0x00000001;
            public const UInt32 FILE_SHARE_WRITE = 0x00000002;
            public const UInt32 OPEN_EXISTING = 3;
            public const UInt32 FILE_ATTRIBUTE_READONLY = 0x0001;
            public const UInt32 IOCTL_DISK_GET_DRIVE_LAYOUT_EX = 0x70050;
        }

        /// <summary>
        /// All four properties are strings, so size, sector size, boot flag and index are carried
        /// as text rather than as numbers.
        /// </summary>
        public class DiskInfo
        {
            public string size { get; set; }

            public string physicalSectorSize { get; set; }

            public string bootFromdisk { get; set; }

            public string index { get; set; }
        }
        #endregion

        /// <summary>
        /// to calculate exchvss brick backup progress..
        /// </summary>
        /// <param name="appUserName"></param>
        /// <param name="swStopWatch"></param>
        /// <param name="progressType"></param>
        private void CalculateExchBrickBackupProgress(string appUserName, Stopwatch swStopWatch, ProgressType progressType)
        {
            // Turns the line in ExchBrickBackupProgress.txt into one XML progress item, sends it
            // over TCP prefixed by the progress type and also writes it to
            // exchbrickbkpprogress_ui.txt. A missing, empty, unreadable or short file returns
            // after a trace line, without sending anything.
            string sProgressData = string.Empty;
            TimeSpan objTime = TimeSpan.Zero;
            TimeSpan esTime = TimeSpan.Zero;
            decimal estimatedTime = 0;
            // Default FileCount
            int completedFiles = 0;
            int remainingFiles = 0;
            Int64 cumsize = 0;
            Int64 totrfsize = 0;
            int totalpercentage = 0;
            // Never assigned after this point, so the isincremental attribute always formats as
            // False.
            string sFileParsingType = string.Empty;
            // Fixed to OpType.Advance, so every message this method sends carries that operation
            // type.
            IDComponent.TCP.OpType sDBOP = OpType.Advance;

            try
            {
                //Read ExchBrickBackupProgress.txt file..
                string sExchBrickBackupProgressFile =
                strLocalPath + IBCOMMON + "\\ExchBrickBackupProgress.txt";

                if (File.Exists(sExchBrickBackupProgressFile))
                {
                    // FileShare.Read allows other readers, but the open fails while another handle
                    // has the file open for writing. That exception is logged below and leaves
                    // sProgressData empty, so the method returns at the empty-data check.
                    using (FileStream fs = new FileStream(sExchBrickBackupProgressFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (StreamReader sr = new StreamReader(fs))
                        {
                            sProgressData = sr.ReadToEnd().Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                objUtil.Write_Trace(objUtil.FormatExceptionData(ex));
            }


            if (string.IsNullOrEmpty(sProgressData))
            {
                objUtil.Write_Trace("AdvMonitor.CalculateExchBrickBackupProgress sProgressData is empty.");
                return;
            }
            try
            {
                // Example: "Exch|40|1000|400|4|6" yields totpers 40, totrfsize 1000, cumsize 400,
                // completedfiles 4 and remainingfiles 6. Field 0 is never read, and fields after
                // the sixth are ignored.
                string[] arrProgressFields = sProgressData.Split(new char[] { '|' }, StringSplitOptions.None);
                // With fewer than six fields the index reads below would go out of range, so the
                // count is traced and the tick is skipped.
                if (arrProgressFields.Length < 6)
                {
                    objUtil.Write_Trace("AdvMonitor.CalculateExchBrickBackupProgress arrCmdArgs.Length: " + arrProgressFields.Length);
                    return;
                }
                else
                {
                    // Updated Format DescFormat|Percentage|TotalSize|CompletedSize|CompletedFileCount|RemainingFileCount

                    //percentage calulation..
                    totalpercentage = Convert.ToInt32(arrProgressFields[1]);

                    // Convert throws FormatException on non-numeric text and OverflowException on
                    // out-of-range values. Either one is caught at the end and logged, and nothing
                    // is sent or written for this tick.
                    totrfsize = Convert.ToInt64(arrProgressFields[2]);
                    cumsize = Convert.ToInt64(arrProgressFields[3]);

                    // Default FileCount
                    completedFiles = Convert.ToInt32(arrProgressFields[4]);
                    remainingFiles = Convert.ToInt32(arrProgressFields[5]);

                    objTime = swStopWatch.Elapsed;
                    // Only Hours, Minutes and Seconds are formatted, so whole days drop out: 26
                    // hours elapsed shows as 02:00:00.
                    string sElapTime = string.Format("{0:00}:{1:00}:{2:00}", objTime.Hours, objTime.Minutes, objTime.Seconds);

                    // Receives the raw total and completed size strings rather than the parsed
                    // numbers, together with the elapsed time. The decimal result is treated as a
                    // count of seconds on the next line.
                    estimatedTime = CalculateEstimatedTime(arrProgressFields[2], arrProgressFields[3], objTime);

                    // Converts the decimal to double for TimeSpan; the formatting below drops
                    // whole days in the same way as the elapsed time.
                    esTime = TimeSpan.FromSeconds(Convert.ToDouble(estimatedTime));
                    string sesTime = string.Format("{0:00}:{1:00}:{2:00}", esTime.Hours, esTime.Minutes, esTime.Seconds);

                    // desc is always the literal BrickLevelBkpProgress. totpers is the percentage
                    // read from the file and is not recomputed from the two sizes.
                    sProgressData = string.Format("<item desc=\"{0}\" totpers=\"{1}\" telapse=\"{2}\" tleft=\"{3}\"  isincremental=\"{4}\" completedfiles=\"{5}\" remainingfiles=\"{6}\" cumsize=\"{7}\" totrfsize=\"{8}\"/>", "BrickLevelBkpProgress", totalpercentage, sElapTime, sesTime, sFileParsingType.ToLower().Contains("incremental"), Convert.ToString(completedFiles), Convert.ToString(remainingFiles),
                        Convert.ToString(cumsize), Convert.ToString(totrfsize));

                    // The payload is the numeric value of progressType, then "::", then the XML
                    // item; a progressType whose value is 2 gives "2::<item .../>". The message is
                    // sent before the UI file is written, so an exception from the send skips the
                    // file update.
                    IDComponent.TCPIP.Instance.SendMessage(new ProgressResponse("", ((int)progressType).ToString() + "::" + sProgressData, sDBOP, appUserName));
                    // WriteAllText replaces the whole file on each call, so it only ever holds the
                    // latest item.
                    File.WriteAllText(strLocalPath + IBCOMMON + "\\exchbrickbkpprogress_ui.txt", sProgressData);

                    objUtil.Write_Trace("BrickLevelBkpProgress: " + sProgressData + "\nTotalSize=" + Convert.ToString(totrfsize) + " CompletedSize=" + Convert.ToString(cumsize) + " TimeElaped=" + objTime.TotalSeconds. ToString() + "Time Left = "+estimatedTime.ToString());
                }
            }
            catch (Exception ex)
            {
                objUtil.Write_Trace("Error in AdvMonitor.CalculateExchBrickBackupProgress: " + ex.ToString());
            }
        }


        
        #region Volume disk extents
        /// <summary>
        /// Default sequential layout aligns ExtentLength on an 8-byte boundary. This leaves four
        /// padding bytes after DiskNumber, the same gap the native record has.
        /// </summary>
        public struct DISK_EXTENT
        {
            public Int32 DiskNumber;
            public Int64 StartingOffset;
            public Int64 ExtentLength;
        }

        /// <summary>
        /// Extents is marshaled as a fixed block of ten entries. Only the first NumberOfExtents
        /// entries are meaningful, and a volume spread over more than ten extents does not fit.
        /// </summary>
        public struct VOLUME_DISK_EXTENTS
        {
            public UInt32 NumberOfExtents;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public DISK_EXTENT[] Extents;
        }
        #endregion


        /// <summary>
        /// Reads the request file and starts the backup type it names. The lines are user name, app
        /// password, sBriveDorUserName, backup type and an optional profile. "3" is written to the
        /// status file when a start succeeds and "1" when it fails.
        /// </summary>
        private void GetCommandInfoAndLaunch(string strAdmAdvFile, string strAdmStatus)
        {
            string sUserName       = string.Empty;
            string sAppPwd         = string.Empty;
            string sCmdLines       = "";
            string sBriveDorUserName = string.Empty;
            string strExchVersion  = string.Empty;

            try
            {
                // An exception before the final delete leaves the request file in place, so the
                // poll loop picks it up again ten seconds later. A file with fewer than three lines
                // starts nothing but is still deleted.
                objUtil.Read_File(strLocalPath + IBCOMMON + "\\", strAdmAdvFile, ref sCmdLines);
                // Splitting on LF and dropping empty entries removes blank lines only in
                // LF-terminated files. With CRLF, a blank line survives as a lone CR and trims to
                // an empty value. With bare LF it disappears, and every later field shifts up one
                // index.
                string[] arrAllValues = sCmdLines.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                // Exactly three lines means no type line, and the outer else starts the general
                // process through LaunchAdvanceProcess.
                if (arrAllValues.Length >= 3)
                {
                    sUserName = arrAllValues[0].TrimEnd('\r', '\n');
                    sAppPwd   = arrAllValues[1].TrimEnd('\r', '\n');
                    sBriveDorUserName = arrAllValues[2].TrimEnd('\r', '\n');
                    // The fourth line selects the backup type by exact match after trailing CR and
                    // LF are trimmed. A value that matches no branch starts nothing and writes no
                    // status, and the request file is still deleted afterwards.
                    if (arrAllValues.Length >= 4)
                    {
                        //Exch or Brick backup condition...
                        if (arrAllValues[3].TrimEnd('\r', '\n') == "Exchange Server")
                        {
                            //Read Exchange version..
                            objUtil.ReadUserProfile(strLocalPath + IBCOMMON + "\\", IBWININI, IBACKUPIDRIVE, "ExchVersion", ref strExchVersion);
                            // Only versions 2013 and 2010 take the profile-aware Exchange path,
                            // which writes the status file. Any other or missing version goes to
                            // LaunchAdvanceProcess, and no status is written here.
                            if ((strExchVersion == "2013") || (strExchVersion == "2010"))
                            {
                                string strCurProfile = string.Empty;

                                //Get the Currently selected ExchangeProfile..
                                if (arrAllValues.Length >= 5)
                                {
                                    // The optional fifth line names the profile; when it is
                                    // absent, an empty string is passed on. The other typed
                                    // branches below read it the same way.
                                    strCurProfile = arrAllValues[4].TrimEnd('\r', '\n');
                                }

                                //Start A New Backup Process
                                if (StartExchangeBackup(sUserName, sAppPwd, sBriveDorUserName, strAdmStatus, strCurProfile))
                                {
                                    //started exchange backup..
                                    objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "3", Encoding.Unicode);
                                }
                                else
                                {
                                    // Status is written as UTF-16 through Encoding.Unicode, as is
                                    // every status write in this method, so whatever reads it must
                                    // decode it that way.
                                    objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "1", Encoding.Unicode);
                                }
                            }
                            else
                            {
                                //Start A New Process of Backup
                                LaunchAdvanceProcess(sUserName, sAppPwd, sBriveDorUserName, strAdmStatus);
                            }
                        }
                        else if (arrAllValues[3].TrimEnd('\r', '\n') == "SQL Server")
                        {
                            string strCurProfile = string.Empty;

                            //Get the Currently selected Profile..
                            if (arrAllValues.Length >= 5)
                            {
                                strCurProfile = arrAllValues[4].TrimEnd('\r', '\n');
                            }

                            //Start A New Backup Process
                            if (StartSQLBackup(sAppPwd, sBriveDorUserName, strAdmStatus, strCurProfile))
                            {
                                //SQL Backup Started..
                                objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "3", Encoding.Unicode);
                            }
                            else
                            {
                                objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "1", Encoding.Unicode);
                            }
                        }
                        else if (arrAllValues[3].TrimEnd('\r', '\n') == "VMware")
                        {
                            string strCurProfile = string.Empty;

                            //Get the Currently selected Profile..
                            if (arrAllValues.Length >= 5)
                            {
                                strCurProfile = arrAllValues[4].TrimEnd('\r', '\n');
                            }

                            //Start A New Backup Process
                            if (StartVMwareBackup(sAppPwd, sBriveDorUserName, strAdmStatus, strCurProfile))
                            {
                                //VMware VM Backup Started..
                                objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "3", Encoding.Unicode);
                            }
                            else
                            {
                                objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "1", Encoding.Unicode);
                            }
                        }
                        else if (arrAllValues[3].TrimEnd('\r', '\n') == "Hyper-V")
                        {
                            string strCurProfile = string.Empty;

                            //Get the Currently selected Profile..
                            if (arrAllValues.Length >= 5)
                            {
                                strCurProfile = arrAllValues[4].TrimEnd('\r', '\n');
                            }

                            // The first line may pack the user and password separated by a
                            // backspace character: "user\bpass" gives user "user" and password
                            // "pass". Without a backspace the split has one part, and the first
                            // two lines keep the values already read.
                            string[] arrUserPwd = arrAllValues[0].TrimEnd('\r', '\n').Split(new char[] { '\b' }, StringSplitOptions.RemoveEmptyEntries);

                            if (arrUserPwd.Length > 1)
                            {
                                sUserName = arrUserPwd[0];
                                sAppPwd = arrUserPwd[1];
                            }

                            //Start A New Backup Process
                            if (StartHyperVBackup(sUserName, sAppPwd, sBriveDorUserName, strAdmStatus, strCurProfile))
                            {
                                //HyperV VM Backup Started..
                                objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "3", Encoding.Unicode);
                            }
                            else
                            {
                                objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "1", Encoding.Unicode);
                            }
                        }
                        else if (arrAllValues[3].TrimEnd('\r', '\n') == "DiskImage")
                        {
                            string strCurProfile = string.Empty;

                            //Get the Currently selected Profile..
                            if (arrAllValues.Length >= 5)
                            {
                                strCurProfile = arrAllValues[4].TrimEnd('\r', '\n');
                            }

                            //Start A New Backup Process
                            if (StartDiskImageBackup(sAppPwd, sBriveDorUserName, strAdmStatus, strCurProfile))
                            {
                                //Disk Image Backup Started..
                                objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "3", Encoding.Unicode);
                            }
                            else
                            {
                                objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "1", Encoding.Unicode);
                            }
                        }
                        else if (arrAllValues[3].TrimEnd('\r', '\n') == "MachineBackup")
                        {
                            string strCurProfile = string.Empty;

                            //Get the Currently selected Profile..
                            if (arrAllValues.Length >= 5)
                            {
                                strCurProfile = arrAllValues[4].TrimEnd('\r', '\n');
                            }

                            //System Backup Process A New Backup Process
                            if (StartSystemBackup(sAppPwd, sBriveDorUserName, strAdmStatus, strCurProfile))
                            {
                                //System Backup Started..
                                objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "3", Encoding.Unicode);
                            }
                            else
                            {
                                objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "1", Encoding.Unicode);
                            }

                        }
                        else if (arrAllValues[3].TrimEnd('\r', '\n') == "Office 365")
                        {
                            //Wait for a Sec to Avoid File Access Blocked Exception
                            System.Threading.Thread.Sleep(100);
                            // The request file is deleted here, before the start call. If
                            // StartOffice365Backup throws, no request file remains and the poll
                            // loop does not retry it, unlike the other types. The usual delete at
                            // the end runs again on success.
                            Util.DeleteFileEx(strLocalPath + IBCOMMON + "\\" + strAdmAdvFile);
                            string strCurProfile = string.Empty;

                            //Get the Currently selected Profile..
                            if (arrAllValues.Length >= 5)
                            {
                                strCurProfile = arrAllValues[4].TrimEnd('\r', '\n');
                            }

                            //Office 365 Backup Process A New Backup Process
                            if (StartOffice365Backup(sAppPwd, sBriveDorUserName, strAdmStatus, strCurProfile))
                            {
                                //Office 365 Backup Started..
                                objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "3", Encoding.Unicode);
                              }
                            else
                            {
                                objUtil.WriteFile(strLocalPath + IBCOMMON + "\\", strAdmStatus, "1", Encoding.Unicode);
                            }
                        }
                    }
                    else
                    {
                        //Start A New Process of Backup
                        LaunchAdvanceProcess(sUserName, sAppPwd, sBriveDorUserName, strAdmStatus);
                    }
                }
                //Wait for a Sec to Avoid File Access Blocked Exception
                System.Threading.Thread.Sleep(100);
                //Delete Advance File
                Util.DeleteFileEx(strLocalPath + IBCOMMON + "\\" + strAdmAdvFile);
            }
            catch (Exception e)
            {
                // Any exception from parsing, starting or deleting ends here. The status file is
                // not updated on this path, and the request file stays if it was not yet deleted.
                objUtil.Write_Trace("ERROR GetCommandInfo:" + e.ToString());
            }
        }

        public void StartMonitorAdv()
        {
            try
            {
                // IsBackground is not set, so this is a foreground thread whose endless loop keeps
                // the process alive. Each call to StartMonitorAdv starts one more poller.
                System.Threading.Thread thrdAdv = new Thread(new ThreadStart(() =>
                {
                    LaunchAdvThread();
                  }));
                thrdAdv.Start();
            }
            catch (Exception e)
            {
                objUtil.Write_Trace("ERROR StartVSS:" + e.ToString());
            }

        }
        
        private void StartAdvBackup()
        {
            try
            {

                //Check Any Desktop App Advance Backup is Trigged
                if (Util.FileExists_Long(strLocalPath + IBCOMMON + "\\" + ADMIN_ADV_FILE))
                {
                    // GetCommandInfoAndLaunch catches its own exceptions, so this catch mostly
                    // sees failures from the existence check.
                    GetCommandInfoAndLaunch(ADMIN_ADV_FILE, ADMSTATUS);
                }

            }
            catch (Exception e)
            {
                objUtil.Write_Trace("ERROR StartAdvBackup:" + e.ToString());
            }
        }

        private void LaunchAdvThread()
        {
            while (true)
            {
                // The first check comes ten seconds after the thread starts, and the loop has no
                // exit condition. StartAdvBackup catches everything, so one failed request does
                // not stop the polling.
                Thread.Sleep(10000);
                StartAdvBackup();
            }
        }
    }
}

/*
 * Runs one disk or system image backup. DoDiskImageBackup first resolves the destination; a UNC
 * path is swapped for a connection made with saved map credentials. It then builds a per-host
 * image folder and checks free space and file system, chooses a full or incremental run, hands a
 * six-line job description to ServerOperationsManager, and reads the outcome back from Backup.ini.
 * WriteDrivesListToIni records the volume list, OS drive, disk size and media type into Backup.ini
 * for system images. The image folder names are set at the start of each call, and every later
 * path depends on them. Failure codes 1, 2 or 3 are left in map_perm.txt, and new connections are
 * added to Util.nUncPaths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using BriveDor.DiskImageBackup;
using IDComponent;
using IDComponent.AppResource;
using IDComponent.Localization;
using IDComponent.TCP;
using IDComponent.Utility;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Data.Common;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Management;
using Microsoft.VisualBasic;
namespace BrimeRel
{
	internal partial class AdvMonitor
	{
		//DiskImageBackup .
		public bool DoDiskImageBackup(string username, string strDiskImgDestPath, string strSourceDiveLetter, string strDiskId, string strDiskSize, string strTotalDiskSize, bool bIsSystemImgBackup, bool bSchedule, string sSessionlog)
		{
			// Stays false on every early return. After the job starts it holds whatever
			// StartDiskImageBackup returned, and that is what the method returns.
			bool bStatus = false;
			try
			{
				// currexepath gets a trailing backslash so the backup executable name can be
				// appended directly when the job command is built.
				string currexepath = this.objUtil.EXEPATH + @"\";
				string sDiskImgCmdArgs = string.Empty;
				string sDestinationPath = strDiskImgDestPath;
				string sImgTempFileName = string.Empty;
				bool isSystemDrive = false;
				string sIniValue = string.Empty;
				string sCurrentBackupFolderValue = string.Empty;
				string mappeddrive = string.Empty;
				// System images name the file after the partition type of the disk's first volume.
				// Drive images use only the first character of the drive letter.
				if (bIsSystemImgBackup)
				{
					string firstVolume = string.Empty;
					BriveDor.DiskImageBackup.DiskBackup.PartitionType type = DiskBackup.PartitionType.PARTITION_TYPE_UNKNOWN;
					// For example "Disk1" becomes "1", the index passed to GetVolumesOfDisk.
					var diskIndex = strSourceDiveLetter.Replace("Disk", string.Empty).Trim();
					var diskVolumes = new RestoreUtil(username, IDComponent.Utility.Util.StripSpecialChars(IDComponent.Utility.Util.GetCurrentProfilename())).GetVolumesOfDisk(diskIndex);
					if (diskVolumes.Count > 0)
					{
						firstVolume = diskVolumes[0];
						// When the disk reports no volumes, type stays PARTITION_TYPE_UNKNOWN and
						// that name goes into the file name.
						type = new DiskBackup().GetDiskPartitionType(firstVolume);
					}
					// For example, source "Disk1" with an unknown type gives
					// "DiskImage_PARTITION_TYPE_UNKNOWN[Disk1].img". A drive source "D:\" gives
					// "DiskImage[D].img".
					sImgTempFileName = string.Concat("DiskImage_", type.ToString(), "[", strSourceDiveLetter.Trim(), "].img");
				}
				else
					sImgTempFileName = "DiskImage" + "[" + strSourceDiveLetter[0].ToString() + "].img";

				try
				{
                    // Dedup-server users get fixed image folder names. Everyone else gets the
                    // names from the resource dictionary. If the lookup throws, the fields keep
                    // whatever value they held before this call.
                    if (Utility.UtilDedup.Instance.IsDedupServerUser(username))
                    {
                        IBIDDISKIMAGEDATA = "IDDriveImage";
                        IBIDSYSTEMIMAGEDATA = "IDHDImage";
                    }
                    else
                    {
                        IBIDDISKIMAGEDATA = IDComponent.AppResource.ResourceDictionary.Resources.GetResource("IBIDDISKIMAGEDATA");
                        IBIDSYSTEMIMAGEDATA = IDComponent.AppResource.ResourceDictionary.Resources.GetResource("IBIDSYSTEMIMAGEDATA");
                    }
                }
				catch
				{
				}
				// A UNC destination must be matched to stored map details and connected with net
				// use before any free-space or folder check. Otherwise the method returns false.
				if (strDiskImgDestPath.StartsWith(@"\\"))
				{
					bool bdriveExists = false;
					bool bdriveExistsInFileContent = false;

					// The trailing backslash is trimmed so the path matches the form stored in the
					// map information.
					string sFolderPath = strDiskImgDestPath.TrimEnd('\\');

					MapDriveUNCInfo mapDriveUNCInfo = objUtil.ReadMapInformation(string.Empty, sFolderPath, false, false);

					// When nothing matches, the lookup is retried with the host part switched
					// between IP address and host name, so either spelling of the share is found.
					if (string.IsNullOrEmpty(mapDriveUNCInfo.UNCPath))
					{
						//Toggle IPAddress to Hostname and vice versa
						string strToggleFolderPath = objUtil.ToggleIPAddressHostName(sFolderPath);

						objUtil.Write_Trace("ToggleIPAddressHostName" + strToggleFolderPath);
						mapDriveUNCInfo = objUtil.ReadMapInformation(string.Empty, strToggleFolderPath, false, false);
					}

					if (mapDriveUNCInfo?.DriveLetter != null && !string.IsNullOrEmpty(mapDriveUNCInfo?.DriveLetter))
					{
						bdriveExists = true;
						List<string> netUseErrorCodes = new List<string>();

						// net use is run with the stored user name and password. On success,
						// mappeddrive receives the connection path by reference.
						if (!objUtil.CheckNetUseCommand_upload(sFolderPath, mapDriveUNCInfo.UserName, mapDriveUNCInfo.Password, ref netUseErrorCodes, ref mappeddrive, ""))
						{
							string netuseerr = objUtil.GetErrorByPriority(netUseErrorCodes);
							string sErrorMessage = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_FAIL_NETDRV"), "disk image backup", mappeddrive);
							sErrorMessage += LocalizationResourceManager.GetLocalizedMessage("LBLERRORADV") + netuseerr;
							objUtil.Write_Trace(sErrorMessage + " Because of Net Use error.");
							objUtil.Write_Log(sSessionlog, sErrorMessage, Util.LogType.Error);
							// map_perm.txt gets code 3 for a net use failure. Code 2 means no map
							// details were found, and code 1 means zero free space on the mapped
							// destination.
							File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + "\\" + "map_perm.txt", "3");
							return bStatus;
						}

						// Util.nUncPaths collects each distinct connection made here; a duplicate
						// is not added twice.
						if (!Util.nUncPaths.Contains(mappeddrive))
						{
							objUtil.Write_Trace("Adding new connection to list 'Util.nUncPath'. Connection:" + mappeddrive);
							Util.nUncPaths.Add(mappeddrive);
						}

						// From here on, both the destination argument and the working path point
						// at the connection, so the later drive checks use it.
						strDiskImgDestPath = mappeddrive;
						sDestinationPath = mappeddrive;
						sDestinationPath = sDestinationPath.TrimEnd('\\') + @"\";
					}

					if (!bdriveExists)
					{
						objUtil.Write_Trace("[DoDiskImageBackup] : Did not find map data in First file. Trying in second file.");
						List<MapDetails> mapDriveDetails = objUtil.GetMapDriveDetails();
						string sLocalFolderPath = strDiskImgDestPath.TrimEnd('\\');
						// The second source is the list of map drive details. Every entry whose
						// remote path matches is connected in turn, so the last matching entry
						// decides mappeddrive.
						foreach (MapDetails mapDetails in mapDriveDetails)
						{
							string sMapDrivePath = mapDetails.RemotePath;
							sMapDrivePath = sMapDrivePath.TrimEnd('\\');

							string sPathToCheck = sLocalFolderPath;
							// Paths are compared case-insensitively. The IP/host-name toggle is
							// tried only when the plain path does not match.
							if (sPathToCheck.ToLowerInvariant() != sMapDrivePath.ToLowerInvariant())
								sPathToCheck = objUtil.ToggleIPAddressHostName(sLocalFolderPath);

							if (sPathToCheck.ToLowerInvariant() == sMapDrivePath.ToLowerInvariant())
							{
								bdriveExistsInFileContent = true;
								List<string> netUseErrorCodes = new List<string>();

								if (!objUtil.CheckNetUseCommand_upload(sLocalFolderPath, mapDetails.UserName, mapDetails.Password, ref netUseErrorCodes, ref mappeddrive, ""))
								{
									string netuseerr = objUtil.GetErrorByPriority(netUseErrorCodes);
									string sErrorMessage = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_FAIL_NETDRV"), "disk image backup", mappeddrive);
									sErrorMessage += LocalizationResourceManager.GetLocalizedMessage("LBLERRORADV") + netuseerr;
									objUtil.Write_Trace(sErrorMessage + " Because of Net Use error.");
									objUtil.Write_Log(sSessionlog, sErrorMessage, Util.LogType.Error);
									File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + "\\" + "map_perm.txt", "3");
									return bStatus;
								}
								if (!Util.nUncPaths.Contains(mappeddrive))
								{
									objUtil.Write_Trace("(2)Adding new connection to list 'Util.nUncPath'. Connection:" + mappeddrive);
									Util.nUncPaths.Add(mappeddrive);
								}
								strDiskImgDestPath = mappeddrive;
								sDestinationPath = mappeddrive;
								sDestinationPath = sDestinationPath.TrimEnd('\\') + @"\";
							}
						}

					}

					// No match in either source means no credentials are known for the share, so
					// the backup stops here.
					if (!bdriveExists && !bdriveExistsInFileContent)
					{
						string sErrorMessage = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_FAIL_NETDRV"), "disk image backup", strDiskImgDestPath);
						objUtil.Write_Trace(sErrorMessage + " Because Mapped drive details file not found.");
						objUtil.Write_Log(sSessionlog, sErrorMessage, Util.LogType.Error);
						File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + "\\" + "map_perm.txt", "2");
						return bStatus;
					}
				}


				long lDriveSize = 0;
				string hostname = string.Empty;

				// The machine name forms one level of the image folder path; GetCompName is the
				// fallback when it is empty.
				hostname = Environment.MachineName;
				if (string.IsNullOrEmpty(hostname))
				{
					hostname = objUtil.GetCompName(username);
				}
                if (Utility.UtilDedup.Instance.IsDedupServerUser(username))
                {
                    //IDDriveImage
                    try
                    {
                        // For dedup-server users, existing folders under the destination root are
                        // deleted. These folders are named by the resource values, while this call
                        // writes into the fixed names set above. Delete errors are only traced.
                        if (Directory.Exists(sDestinationPath + IDComponent.AppResource.ResourceDictionary.Resources.GetResource("IBIDDISKIMAGEDATA")))
                        {
                            ForceDeleteDirectory(sDestinationPath + IDComponent.AppResource.ResourceDictionary.Resources.GetResource("IBIDDISKIMAGEDATA"));
                        }
                        if (Directory.Exists(sDestinationPath + IDComponent.AppResource.ResourceDictionary.Resources.GetResource("IBIDSYSTEMIMAGEDATA")))
                        {
                            ForceDeleteDirectory(sDestinationPath + IDComponent.AppResource.ResourceDictionary.Resources.GetResource("IBIDSYSTEMIMAGEDATA"));
                        }
                    }
                    catch (Exception ex)
                    {
                        objUtil.Write_Trace($"Error in AdvMonitor.DoDiskImageBackup. Delete exception: {ex.Message}");
                        objUtil.Write_Trace(objUtil.FormatExceptionData(ex));
                    }
                }
				try
				{
					if (bIsSystemImgBackup)
					{
						// The image folder is destination + image data folder + host + source. For
						// example, for destination root R, data folder F, host H and source
						// "Disk0", this gives R F\H\Disk0.
						sCurrentBackupFolderValue = sDestinationPath + IBIDSYSTEMIMAGEDATA + @"\" + hostname + Path.DirectorySeparatorChar + strSourceDiveLetter.Trim();
					}
					else
						sCurrentBackupFolderValue = sDestinationPath + IBIDDISKIMAGEDATA + @"\" + hostname + Path.DirectorySeparatorChar + strSourceDiveLetter[0].ToString();
					sIniValue = string.Empty;
					// A previous run whose BackupStatus is not "success" (case-insensitive) has
					// its folder emptied, so no partial image from it remains.
					objUtil.ReadUserProfile(sCurrentBackupFolderValue + "\\", "Backup.ini", "DiskBackup", "BackupStatus", ref sIniValue);
					if (sIniValue.ToLowerInvariant().Trim() != "success".Trim())
					{
						ClearBackupFolder(sCurrentBackupFolderValue);
					}
					// BackupDiskSpaceAvailable is reset to True here and set to False only when
					// the space check below fails.
					objUtil.WriteDiskBackupIniFile(sCurrentBackupFolderValue + "\\", "Backup.ini", "DiskBackup", "BackupDiskSpaceAvailable", "True");
					sIniValue = string.Empty;
					objUtil.ReadUserProfile(sCurrentBackupFolderValue + "\\", "Backup.ini", "DiskBackup", "IsSinglePartition", ref sIniValue);
					objUtil.Write_Trace("sIniVal: " + sIniValue);
					// For a single-partition layout, the DiskType value is put into the image
					// name. For example, DiskType X turns "DiskImage[D].img" into
					// "DiskImage[X_D].img". System image names contain "DiskImage_" and are left
					// unchanged.
					if (sIniValue.Trim().ToLowerInvariant() == "true")
					{
						string sDiskType = string.Empty;
						objUtil.ReadUserProfile(sCurrentBackupFolderValue + "\\", "Backup.ini", "DiskBackup", "DiskType", ref sDiskType);
						sImgTempFileName = sImgTempFileName.Replace("DiskImage[", "DiskImage[" + sDiskType + "_");
						objUtil.Write_Trace("checking image file name for single partition in ssDiskImgFileName " + sImgTempFileName);
						objUtil.Write_Trace("checking image file name for single partition in single parition size " + sDestinationPath);
					}

				}
				catch (Exception e)
				{
					objUtil.Write_Trace("Error in AdvMonitor.DoDiskImageBackup. Exception in inival single part " + e.ToString());
				}
				if (bIsSystemImgBackup)
				{
					// The same folder path is rebuilt outside the try above, so sDestinationPath
					// is set even if the Backup.ini steps threw.
					sDestinationPath = sDestinationPath + IBIDSYSTEMIMAGEDATA + @"\" + hostname + Path.DirectorySeparatorChar + strSourceDiveLetter.Trim();
				}
				else
					sDestinationPath = sDestinationPath + IBIDDISKIMAGEDATA + @"\" + hostname + Path.DirectorySeparatorChar + strSourceDiveLetter[0].ToString();

				string sDriveMessage = string.Empty;
				ulong nAvailableDrivesize = 0;
				long nAvailableTotalSize = 0;
				long nTotalDrivesize = 0;
				long lSizeOnDestination = 0;

				try
				{
					DriveInfo destinationDrive = null;
					objUtil.Write_Trace($"AdvMonitor.DoDiskImageBackup() : strDiskImgDestPath: {strDiskImgDestPath}");
					//For UNC path
					if (strDiskImgDestPath.StartsWith(@"\"))
					{

						// A destination still starting with a backslash is measured through
						// Util.GetDriveFreeSpace; a result of zero ends the backup.
						nAvailableDrivesize = IDComponent.Utility.Util.GetDriveFreeSpace(strDiskImgDestPath);
						objUtil.Write_Trace("DiskImage Backup - Available free space for mapped Drive : " + Convert.ToString(nAvailableDrivesize));

						if (nAvailableDrivesize <= 0)
						{
							sDriveMessage = "Unable to continue disk image backup to the mapped drive: " + strDiskImgDestPath + " Run BriveDor service in Administrator mode.";
							objUtil.Write_Trace(sDriveMessage);
							objUtil.Write_Log(sSessionlog, sDriveMessage, Util.LogType.Error);
							File.WriteAllText(objUtil.APPDATA_PATH + IBCOMMON + "\\" + "map_perm.txt", "1");
							return bStatus;
						}
					}
					else
					{
						objUtil.Write_Trace($"AdvMonitor.DoDiskImageBackup() : Inside else condition - strDiskImgDestPath: {strDiskImgDestPath}");
						// The first three characters give the drive root, for example "E:\Backup"
						// gives "E:\". A shorter path throws, and the catch below returns false.
						destinationDrive = new DriveInfo(strDiskImgDestPath.Substring(0, 3));
						if (!destinationDrive.IsReady)
						{
							objUtil.Write_Trace($"AdvMonitor.DoDiskImageBackup() : Drive not ready condition - Drive: {strDiskImgDestPath.Substring(0, 3)}");
							sDriveMessage = string.Format(AppResource.MKeys.DISKIMG_SEL_DRIVE_NOT_READY, strDiskImgDestPath.Substring(0, 3));
							objUtil.Write_Trace(sDriveMessage);
							objUtil.Write_Log(sSessionlog, sDriveMessage, Util.LogType.Error);
							return bStatus;
						}
						nAvailableDrivesize = Convert.ToUInt64(destinationDrive.TotalFreeSpace);


					}
					try
					{
						string sTempFileDestination = sDestinationPath + "\\" + sImgTempFileName;
						// An image already present under the same name counts toward the available
						// space.
						if (File.Exists(sTempFileDestination))
						{
							FileInfo fI = new FileInfo(sTempFileDestination);
							lSizeOnDestination = fI.Length;
						}
					}
					catch (Exception ex)
					{
						objUtil.Write_Trace(objUtil.FormatExceptionData(ex));
					}

					// For example, 100 GB free plus a 40 GB existing image gives 140 GB available.
					// This is compared with the size required by the source.
					nAvailableTotalSize = (Convert.ToInt64(nAvailableDrivesize) + lSizeOnDestination);

					if (bIsSystemImgBackup)
					{
						// For system images the required size is the disk size argument; a
						// non-numeric value throws and ends the backup with false.
						nTotalDrivesize = lDriveSize = Convert.ToInt64(strDiskSize);
					}
					else
					{
						// A BitLocker-locked volume is measured through GetLockedVolumeTotalSize.
						// In that case lDriveSize stays 0 for the incremental check.
						if (!IsDriveBitLockerEnabled(strSourceDiveLetter))
						{
							destinationDrive = new DriveInfo(strSourceDiveLetter);
							nTotalDrivesize = lDriveSize = destinationDrive.TotalSize;
						}
						else
						{
							nTotalDrivesize = GetLockedVolumeTotalSize(strSourceDiveLetter);
						}
					}
					if (!bIsSystemImgBackup)
					{
						DiskBackup curDisk = new DiskBackup();
						string osSourceDrive = curDisk.GetOSDrive();//Return value will be like C:
						// The OS drive, such as "C:", is compared with the first two characters of
						// the source, so "C:\" counts as the system drive.
						isSystemDrive = osSourceDrive.Equals(strSourceDiveLetter.Substring(0, 2));
						//when disk index of destination drive is more than source drive
						if (isSystemDrive)
						{
							// DiskImageDestinationPath is a static on DiskBackup, set before the
							// partition queries that follow.
							DiskBackup.DiskImageDestinationPath = sDestinationPath;
							if (!curDisk.IsSingleSystemOSPartition())
							{
								string diskIndex = curDisk.GetDiskIndex(osSourceDrive);
								List<DiskBackup.PartitionInfo> bootablePatitions = curDisk.GetBootablePartitionInfo(diskIndex);
								if (bootablePatitions != null && bootablePatitions.Count > 0)
								{
									// When the OS drive is not alone on its disk, the first
									// bootable partition's size is added to the requirement. For
									// example, 1024 blocks of 512 bytes add 524,288 bytes.
									ulong partitionSize = bootablePatitions[0].NumberOfBlocks * bootablePatitions[0].BlockSize;
									nTotalDrivesize += Convert.ToInt64(partitionSize);
								}
							}
						}
					}
					else
					{
						DiskBackup.DiskImageDestinationPath = sDestinationPath;
					}
				}
				catch (Exception e)
				{
					objUtil.Write_Trace("Error in AdvMonitor.DoDiskImageBackup DriveInfo" + objUtil.FormatExceptionData(e));
					return bStatus;
				}

				try
				{
					// The format is looked up from the destination's first character. Formats
					// containing "ntfs", "fat" or "refs" are accepted; an empty format or a lookup
					// exception lets the backup go on.
					string strDestDriveFormat = objUtil.GetDriveFormat(strDiskImgDestPath[0].ToString());
					if (!string.IsNullOrEmpty(strDestDriveFormat))
					{
						if (!strDestDriveFormat.ToLowerInvariant().Contains("ntfs")
							&& !strDestDriveFormat.ToLowerInvariant().Contains("fat") && !strDestDriveFormat.ToLowerInvariant().Contains("xfat") && !strDestDriveFormat.ToLowerInvariant().Contains("refs"))
						{
							string strErrMsgType = string.Format(AppResource.MKeys.DISKIMG_SRC_DEST_DRIVE_FAT_NTFS1, sDestinationPath[0].ToString());
							objUtil.Write_Trace(strErrMsgType);
							objUtil.Write_Log(sSessionlog, strErrMsgType, Util.LogType.Error);
							return bStatus;
						}
					}

				}

				catch (Exception e)
				{
					objUtil.Write_Trace("Error in AdvMonitor.DoDiskImageBackup GetDriveFormat" + objUtil.FormatExceptionData(e));
				}
				// The comparison uses <=, so equal sizes also fail. For example, 120 GB available
				// against 120 GB required stops the backup.
				if (nAvailableTotalSize <= nTotalDrivesize)
				{
					string sDiskSpace = string.Empty;
					// The system-drive requirement is labelled as including the boot record
					// partition, to match the size added above.
					string sReqDiskString = isSystemDrive ? Util.FormatSize(nTotalDrivesize) + " (OS + MBR/GPT)" : Util.FormatSize(nTotalDrivesize);

					if (strDiskImgDestPath.StartsWith(@"\") && nAvailableTotalSize == 0)
					{
						sDiskSpace = string.Format(bIsSystemImgBackup ? AppResource.MKeys.DISKIMG_DISKSPACE_HDD_UNC : AppResource.MKeys.DISKIMG_DISKSPACE_UNC,
							Util.FormatSize(nAvailableTotalSize),
							strDiskImgDestPath.StartsWith(@"\") ? strDiskImgDestPath : strDiskImgDestPath[0].ToString(),
							sReqDiskString, strSourceDiveLetter);
					}
					else
					{
						sDiskSpace = string.Format(bIsSystemImgBackup ? AppResource.MKeys.DISKIMG_DISKSPACE_HDD : AppResource.MKeys.DISKIMG_DISKSPACE,
							Util.FormatSize(nAvailableTotalSize),
							strDiskImgDestPath.StartsWith(@"\") ? strDiskImgDestPath : strDiskImgDestPath[0].ToString(),
							sReqDiskString, strSourceDiveLetter);
					}

					objUtil.Write_Trace(sDiskSpace);
					objUtil.Write_Log(sSessionlog, sDiskSpace, Util.LogType.Error);
					// Marks the folder as short of space, so BackupDiskSpaceAvailable stays False
					// after this failed attempt.
					objUtil.WriteDiskBackupIniFile(sCurrentBackupFolderValue + "\\", "Backup.ini", "DiskBackup", "BackupDiskSpaceAvailable", "False");
					return bStatus;
				}
				// Pauses 100 ms after the space check.
				Thread.Sleep(100);
				//Creating the required directory hierarchy in the specified DiskImage destination folder, if they are not already created			
				try
				{
					// The long-path-aware check and creator run first, and a failure is reported
					// as a permission error. The plain Directory calls below are a second attempt.
					if (!string.IsNullOrEmpty(sDestinationPath) && !Util.DirectoryExists_Long(sDestinationPath))
					{
						if (!Util.CreateDirStructure(sDestinationPath + "\\"))
						{
							string strErrMsg1 = string.Format(AppResource.MKeys.DISKIMG_SRC_DEST_PERM_ERROR, ELMERAIDRIVE);
							objUtil.Write_Trace(strErrMsg1);
							objUtil.Write_Log(sSessionlog, strErrMsg1, Util.LogType.Error);
							return bStatus;
						}
					}
				}
				catch (Exception e)
				{
					objUtil.Write_Trace(objUtil.FormatExceptionData(e));
					return bStatus;
				}
				//for single backup
				try
				{
					if (!Directory.Exists(sDestinationPath))
					{
						Directory.CreateDirectory(sDestinationPath);
					}
				}
				catch (Exception e)
				{
					objUtil.Write_Trace(objUtil.FormatExceptionData(e));
					return bStatus;
				}

				//Form the complete path for specified image file
				string sCommand = string.Format("\"{0}{1}\"", currexepath, IBID_DISKIMAGEBACKUPEXE);
				// sDestdrive keeps the image folder, which holds Backup.ini; sDestinationPath
				// becomes the full image file path.
				string sDestdrive = sDestinationPath;
				string strFileName = sDestdrive + @"\Backup.ini";
				sDestinationPath = sDestdrive + @"\" + sImgTempFileName;
				// For example, "\\?\X\" becomes "\\.\X" before it is passed to the backup command.
				strDiskId = strDiskId.Replace("?", ".").TrimEnd('\\');

				// The result picks an incremental or full run. It decides whether the folder is
				// cleared and which label is logged.
				bool bIncreBackup = objUtil.CheckForIncremental(lDriveSize, sDestdrive, strFileName, sDestinationPath);
				objUtil.Write_Trace("DiskImageControl.DoDiskImageBackup - Incrementalbackup = " + (bIncreBackup ? "true" : "false"));

				string strSrcDiskLog = string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_DISKIMG_START"),
					LocalizationResourceManager.GetLocalizedMessage(bIncreBackup ? "LBL_INCREAMENTAL" : "LBL_FULL_BKP"),
					strSourceDiveLetter + (bIsSystemImgBackup ? "" : " drive"),
					strDiskImgDestPath);

				objUtil.Write_Log(sSessionlog, strSrcDiskLog, 6);

				objUtil.Write_Trace(strSrcDiskLog);

				ulong previousDiskCount = 0;
				BriveDor.DiskImageBackup.DiskBackup objDP = new BriveDor.DiskImageBackup.DiskBackup();
				objUtil.Write_Trace("\n\n\n[New Disk Image]: Start ********************************************************************************************************");
				// previousDiskCount comes back by reference and is written as the sixth line of
				// the job description.
				sDiskImgCmdArgs = objDP.PrepareDriveBackupCommand(strSourceDiveLetter, sDestinationPath, strDiskId, strDiskSize, bIsSystemImgBackup, ref previousDiskCount, bIncreBackup);
				// The source and total disk size are added after the arguments built by
				// PrepareDriveBackupCommand.
				sDiskImgCmdArgs = sDiskImgCmdArgs
						+ " srcdrive=" + strSourceDiveLetter
						+ " totalcount=" + strTotalDiskSize;
				objUtil.Write_Trace("Disk Image Backup Cmdline : " + sDiskImgCmdArgs);
				objUtil.Write_Trace("Started Disk Image backup for '" + strSourceDiveLetter + "' drive with disk name: " + strDiskId);
				if (bIncreBackup)
				{
					// An incremental run writes into the existing image. A read-only file or any
					// Deny access rule stops it.
					if (!CheckForFileWriteAccess(sDestinationPath))
					{
						string strFileWriteAccessErrorMessage = "There is no write permission for the file " + sDestinationPath + "Incremental backup cannot continue.";

						objUtil.Write_Trace(strFileWriteAccessErrorMessage);
						objUtil.Write_Log(sSessionlog, strFileWriteAccessErrorMessage, Util.LogType.Error);
						return bStatus;
					}

				}
				else
				{
					// A full run empties the image folder, resets the space flag and zeroes the
					// backup count. The backup stops if the old image file still exists after
					// clearing.
					ClearBackupFolder(sDestdrive);
					objUtil.WriteDiskBackupIniFile(sCurrentBackupFolderValue + "\\", "Backup.ini", "DiskBackup", "BackupDiskSpaceAvailable", "True");
					if (File.Exists(sDestinationPath))
					{
						string strFileWriteAccessErrorMessage = "Unable to continue backup as " + sDestinationPath + " file could not be deleted. \n\nTry deleting the file manually and then try the backup again.";
						objUtil.Write_Trace(strFileWriteAccessErrorMessage);
						objUtil.Write_Log(sSessionlog, strFileWriteAccessErrorMessage, Util.LogType.Error);
						return bStatus;
					}
					objUtil.WriteDiskBackupCount(sDestdrive, "Backup.ini", 0);
				}

				// Only system images get the volume list, OS drive, size and media type written to
				// Backup.ini.
				if (bIsSystemImgBackup)
				{
					WriteDrivesListToIni(sDestdrive, strSourceDiveLetter, username, strDiskSize);
				}

				// Marker files from earlier runs are removed before the new job starts.
				Util.DeleteFileEx(objUtil.APPDATA_PATH + IBCOMMON + "\\" + "DiskImgOpFile.txt");
				Util.DeleteFileEx(objUtil.APPDATA_PATH + IBCOMMON + "\\" + "PermissionError.txt");
				if (File.Exists(objUtil.APPDATA_PATH + "sch_term_diskimg.txt"))
				{
					Util.DeleteFileEx(objUtil.APPDATA_PATH + "sch_term_diskimg.txt");
				}
				// Six CRLF-separated lines: "DiskBackup", quoted executable path, arguments,
				// source, image file path, previous disk count.
				string strInfoContent = string.Format("{0}\r\n{1}\r\n{2}\r\n{3}\r\n{4}\r\n{5}", "DiskBackup", sCommand, sDiskImgCmdArgs, strSourceDiveLetter, sDestinationPath, previousDiskCount);

				// DeleteBackupFile is the fallback when DeleteFileEx leaves disk_output.txt in
				// place.
				Util.DeleteFileEx(objUtil.APPDATA_PATH + IBCOMMON + "\\" + "disk_output.txt");
				if (File.Exists(objUtil.APPDATA_PATH + IBCOMMON + "\\" + "disk_output.txt"))
				{
					Util.DeleteBackupFile(objUtil.APPDATA_PATH + IBCOMMON + "\\" + "disk_output.txt");
				}
				// The return value is bStatus, but the log line below is chosen from BackupStatus
				// in Backup.ini, so the two can differ.
				bStatus = ServerOperationsManager.Instance.StartDiskImageBackup(strInfoContent, bIsSystemImgBackup, strDiskSize, username, "");

				sIniValue = string.Empty;
				objUtil.ReadUserProfile(sDestdrive + "\\", "Backup.ini", "DiskBackup", "BackupStatus", ref sIniValue);
				if (sIniValue.ToLowerInvariant().Trim() == "success".Trim())
				{
					objUtil.Write_Trace("Completed disk image backup of " + strSourceDiveLetter + (bIsSystemImgBackup ? "" : " drive."));
					objUtil.Write_Log(sSessionlog, string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_DISKIMG_COMPLETE"), strSourceDiveLetter + (bIsSystemImgBackup ? "" : " drive"), sDestinationPath), 1);
				}
				else
				{
					objUtil.Write_Trace("Disk image backup failed for " + strSourceDiveLetter + (bIsSystemImgBackup ? "" : " drive."));
					objUtil.Write_Log(sSessionlog, string.Format(LocalizationResourceManager.GetLocalizedMessage("MSG_ADV_BACKUP_DISKIMG_FAIL"), strSourceDiveLetter + (bIsSystemImgBackup ? "" : " drive"), sDestinationPath), Util.LogType.Error);
				}
				//for MBR type backup status
				string sDiskTypeValue = string.Empty;
				// When Backup.ini names a DiskType, its own status key is checked. For example,
				// DiskType X is read from "X_BackupStatus". An error is logged only when that key
				// is present and not "success".
				objUtil.ReadUserProfile(sDestdrive + "\\", "Backup.ini", "DiskBackup", "DiskType", ref sDiskTypeValue);
				if (!string.IsNullOrEmpty(sDiskTypeValue))
				{
					string sDiskMBRBackupStatus = string.Empty;
					objUtil.ReadUserProfile(sDestdrive + "\\", "Backup.ini", "DiskBackup", sDiskTypeValue + "_BackupStatus", ref sDiskMBRBackupStatus);
					if (!string.IsNullOrEmpty(sDiskMBRBackupStatus) && sDiskMBRBackupStatus.Trim().ToLowerInvariant() != "success")
					{
						objUtil.Write_Log(sSessionlog, "MBR/GPT Partition backup of drive failed. MBR/GPT Partition is required for restoring Operating System drive on dissimilar hardware[different computer].", Util.LogType.Error);
					}
				}
			}
			catch (Exception e)
			{
				// Any unexpected exception is traced, and the method returns the current bStatus,
				// which is true if the job had already reported success.
				objUtil.Write_Trace("Error in AdvMonitor.DoDiskImageBackup : " + e.ToString());
			}
			return bStatus;
		}
		/// <summary>
		/// After the backup is completed the list of Volumes of a Disk are written into the Backup.ini file.
		/// </summary>
		/// <param name="strDestinationPath">The destination path in which the image file is placed.</param>
		/// <param name="strSourceDisk">The source Disk Letter. Ex: Disk0</param>
		/// <param name="userName">The user name.</param>
		/// <param name="strDiskSize">The total size of the disk.</param>
		private void WriteDrivesListToIni(string strDestinationPath, string strSourceDisk, string userName, string strDiskSize)
		{
			// Each ini key is written inside its own try, so a failure on one key does not stop
			// the later keys.
			try
			{
				string strDrives = string.Empty;
				// For example, "Disk0" gives index "0"; the volumes are read with
				// GetVolumesOfDiskHDD.
				string diskIndex = strSourceDisk.Replace("Disk", string.Empty).Trim();
				RestoreUtil objRestoreUtil = new RestoreUtil(userName, Util.StripSpecialChars(IDComponent.Utility.Util.GetCurrentProfilename()));
				List<string> volumes = objRestoreUtil.GetVolumesOfDiskHDD(diskIndex);
				try
				{
					if (volumes.Count > 0)
					{
						// The volumes are joined with "#", so two volumes A and B are stored as
						// "A#B".
						strDrives = string.Join("#", volumes.ToArray());
						try
						{
							if (!Directory.Exists(strDestinationPath))
							{
								Directory.CreateDirectory(strDestinationPath);
							}
						}
						catch
						{
						}
						objUtil.WriteDiskBackupIniFile(strDestinationPath, "Backup.ini", "DiskBackup", "DrivesList", strDrives);

					}
					else
					{
						objUtil.Write_Trace("AdvMonitor.WriteDrivesListToIni: Drives list is empty for Disk: " + strSourceDisk);
					}
				}
				catch
				{
				}
				try
				{
					string sOSSourceDrive = string.Empty;
					DiskBackup objDiskBackup = new DiskBackup();
					sOSSourceDrive = objDiskBackup.GetOSDrive().Trim();

					//Free / OEM / OEM limited editions may not have boot partitions
					string sDiskIndex = objDiskBackup.GetDiskIndex(sOSSourceDrive);
					// The OS drive is recorded only when the OS disk has a boot partition and the
					// volume list has at least one entry.
					bool bIsBootPartition = CheckBootPartitionPresence(sDiskIndex);
					bool bbootablepatition = false;
					if (bIsBootPartition)
					{
						foreach (string s in volumes)
						{
							bbootablepatition = true;
							break;
						}
						if (bbootablepatition)
							objUtil.WriteDiskBackupIniFile(strDestinationPath, "Backup.ini", "DiskBackup", "OSDrive", sOSSourceDrive);
						else
							objUtil.WriteDiskBackupIniFile(strDestinationPath, "Backup.ini", "DiskBackup", "OSDrive", string.Empty);
					}
					else
					{
						//write empty string
						objUtil.Write_UITrace("If boot partitions are not present, write an empty string to the INI file");
						objUtil.WriteDiskBackupIniFile(strDestinationPath, "Backup.ini", "DiskBackup", "OSDrive", string.Empty);
					}

					// OSDrive is written again and this value is what remains. It is the OS drive
					// when the flag is set; otherwise it is a single space, not empty.
					objUtil.WriteDiskBackupIniFile(strDestinationPath, "Backup.ini", "DiskBackup", "OSDrive", bbootablepatition ? sOSSourceDrive : " ");
				}
				catch
				{
				}
				try
				{
					//Write total size of disk in BackupIni
					objUtil.WriteDiskBackupIniFile(strDestinationPath, "Backup.ini", "DiskBackup", "TotalDiskSize", strDiskSize);
				}
				catch
				{
				}
				//Write Media Type of the Disk to Backup.ini
				try
				{
					// Media type is looked up by matching the trimmed disk index string. It is
					// written as empty when no disk matches or the list is empty.
					IEnumerable<RestoreUtil.DiskData> disks = objRestoreUtil.GetDiskInformation();
					string diskMediaType = string.Empty;
					if (disks.Count() > 0)
					{
						foreach (var disk in disks)
						{
							if (diskIndex.Trim() == disk.Index.Trim())
							{
								diskMediaType = disk.MediaType;
								break;
							}
						}
					}

					objUtil.WriteDiskBackupIniFile(strDestinationPath, "Backup.ini", "DiskBackup", "DiskMediaType", diskMediaType);
				}
				catch
				{
				}
			}
			catch (Exception e)
			{
				objUtil.Write_Trace("Error in AdvMonitor.WriteDrivesListToIni: " + e.ToString());

			}
		}
		/// <summary>
		/// Check if the boot volume is present for the given Disk.
		/// </summary>
		/// <param name="diskIndex"></param>
		/// <returns></returns>
		public bool CheckBootPartitionPresence(string diskIndex)
		{
			// Any exception from the partition query is traced and treated as no boot partition.
			bool bRetVal = false;
			try
			{
				DiskBackup objDiskbackUp = new DiskBackup();

				//Free / OEM / OEM limited editions may not have boot partitions
				if (objDiskbackUp.isBootablePartitionPresent(diskIndex))
				{
					objUtil.Write_UITrace("Boot partition found for disk with index " + diskIndex + ".");
					bRetVal = true;
				}
				else
				{
					objUtil.Write_UITrace("No boot partition found for disk with index " + diskIndex + ".");
					bRetVal = false;
				}
			}
			catch (Exception ex)
			{
				objUtil.Write_UITrace("Exception during boot partition check: " + ex.Message);
				bRetVal = false;
			}
			return bRetVal;
		}
		/// <summary>
		/// Checks that the given file is not read-only and has no deny access rule.
		/// </summary>
		/// <param name="sDestinationpath"></param>
		/// <returns></returns>
		private static bool CheckForFileWriteAccess(string sDestinationpath)
		{
			// Returns false for a read-only file or for any Deny rule, explicit or inherited,
			// whatever rights it covers.
			try
			{
				FileInfo info = new FileInfo(sDestinationpath);
				if (info.IsReadOnly)
					return false;
				foreach (FileSystemAccessRule rule in info.GetAccessControl().GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount)))
				{
					if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Deny)
						return false;
				}
				return true;
			}
			catch (PlatformNotSupportedException)
			{
				// No ACLs on this platform (Mono): the read-only flag is the whole check.
				return true;
			}
			catch
			{
				// Any other failure, such as an inaccessible file, counts as no write access.
				return false;
			}


		}
		/// <summary>
		/// Delete the content in the given path.
		/// </summary>
		/// <param name="path">The directory path.</param>
		private void ClearBackupFolder(string path)
		{
			// Only files directly in the folder are removed; subfolders and their contents are
			// left untouched.
			try
			{
				if (Directory.Exists(path))
				{
					string[] files = Directory.GetFiles(path);

					foreach (string file in files)
					{
						objUtil.Write_Trace("DiskImageControl.ClearBackupFolder - ::" + file);
						// After a 100 ms pause, DeleteBackupFile retries any file that
						// DeleteFileEx left behind. An exception ends the loop, and the rest of
						// the files stay.
						Util.DeleteFileEx(file);
						Thread.Sleep(100);
						if (System.IO.File.Exists(file))
						{
							Util.DeleteBackupFile(file);
						}
					}
				}
			}
			catch (Exception e)
			{
				objUtil.Write_Trace("Error in AdvMonitor.ClearBackupFolder:" + e.Message);
			}
		}
	}
}

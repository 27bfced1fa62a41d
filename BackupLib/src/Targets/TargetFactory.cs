/*
 * Picks a backup target implementation from the scheme of the target root URI: ftp gives FTP, http
 * and https give Webdav, and file paths give NTFS, Ext2 or Filesystem according to the drive's
 * format, with UNC shares always getting Filesystem. Any other scheme throws
 * NotImplementedException naming that scheme.
 */
using System;
using System.IO;

namespace BackupLib.Targets
{
    class TargetFactory
    {
        internal static IBackupTarget GetBackupTarget(string targetRoot)
        {
            // A local path such as D:\bk parses with the file scheme; a relative path makes the
            // Uri constructor throw UriFormatException.
            Uri target = new Uri(targetRoot);

            switch (target.Scheme)
            {
                case ("ftp"):
                    return new FTP();
                case ("http"):
                case ("https"):
                    return new Webdav();
                case ("file"):
                    // A share has no drive whose format DriveInfo could read: a plain folder.
                    if (target.IsUnc)
                    {
                        return new Filesystem();
                    }

                    DriveInfo di = new DriveInfo(targetRoot);

                    // The format is read from the drive that holds targetRoot. NTFS maps to NTFS;
                    // ext3 or ext4 maps to Ext2 because only the prefix is compared; FAT32 falls
                    // to Filesystem. A drive that is not ready throws IOException.
                    if(di.DriveFormat.Equals("NTFS", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return new NTFS();
                    }
                    else if(di.DriveFormat.StartsWith("ext", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return new Ext2();
                    }
                    else
                    {
                        return new Filesystem();
                    }
                default:
                    throw new NotImplementedException(target.Scheme);
            }
        }
    }
}

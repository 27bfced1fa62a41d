/*
 * Sets up an NTFS filesystem target that declares ACL, stream, hardlink and long-name support, and
 * removes alternate data streams from copied files unless CopyADS is set.
 */
using Trinet.Core.IO.Ntfs;

namespace BackupLib.Targets
{
    class NTFS : Filesystem
    {
        public NTFS()
        {
            TargetSupportsACL = true;
            TargetSupportsADS = true;
            TargetSupportsHardlinks = true;
            TargetSupportsLongNames = true;
        }

        protected override void ProcessADS(string sourceRelative)
        {
            if (CopyADS == false)
            {
                APIWrapper.RemoveADS(CurrentTargetRoot + sourceRelative);
            }
        }
    }
}

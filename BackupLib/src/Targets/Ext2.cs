/*
 * A Filesystem target for ext2, with hard links and long names but without ACL or ADS.
 */
namespace BackupLib.Targets {
    class Ext2 : Filesystem {

        public Ext2() {
            TargetSupportsACL = false;
            TargetSupportsADS = false;
            TargetSupportsHardlinks = true;
            TargetSupportsLongNames = true;
        }
    }
}

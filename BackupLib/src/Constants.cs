/*
 * Declares an empty Constants class in the BackupLib namespace.
 */
namespace BackupLib
{
    public class Constants
    {
    }
}

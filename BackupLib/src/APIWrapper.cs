/*
 * Wraps kernel32 file calls (find, copy, hard link, create directory, set attributes) so they
 * accept paths beyond the usual length limit: each native call first passes its paths through
 * FormatPathUnicode, which adds the \\?\ or \\?\UNC\ prefix. When a native call fails, the wrapper
 * throws a Win32Exception built from the thread's last error. GetFile and GetFiles turn
 * WIN32_FIND_DATAW records into FileAttrib objects, rebuilding times and sizes with
 * FileTime2DateTime and HighLow2Long. CreateDirectory uses GetFile to spot a missing parent and
 * recurses upward. ACL copying goes through System.IO access control and works on short paths
 * only, while alternate data streams are read or deleted through Trinet's FileSystem helpers.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Security;
using Trinet.Core.IO.Ntfs;

namespace BackupLib
{
    public class APIWrapper
    {
        /// <summary>
        /// Field order and layout must match the native find record, because the marshaler fills
        /// this struct in sequence from FindFirstFileW and FindNextFileW.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WIN32_FIND_DATAW
        {
            public UInt32 dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            /// <summary>
            /// The 64-bit file size comes split into two 32-bit halves, and HighLow2Long joins them
            /// back together.
            /// </summary>
            public UInt32 nFileSizeHigh;
            public UInt32 nFileSizeLow;
            public UInt32 dwReserved0;
            public UInt32 dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 28)]
            public string cAlternateFileName;
        }

        /// <summary>
        /// CopyACL uses this as its length limit, since its System.IO calls receive paths without
        /// the long-path prefix.
        /// </summary>
        const int MAX_PATH = 260;

        [DllImportAttribute("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetFileAttributes")]
        private static extern bool SetFileAttributes([In] string lpFileName, UInt32 dwFileAttributes);

        [DllImportAttribute("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "FindFirstFileW")]
        private static extern IntPtr FindFirstFileW([In]string lpFileName, [Out] out WIN32_FIND_DATAW lpFindFileData);

        [DllImportAttribute("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "FindNextFileW")]
        private static extern bool FindNextFileW([In] IntPtr hFindFile, [Out] out WIN32_FIND_DATAW lpFindFileData);

        [DllImportAttribute("kernel32.dll")]
        private static extern bool FindClose([In] IntPtr hFindFile);

        [DllImportAttribute("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateDirectory")]
        private static extern bool CreateDirectory([In] string lpPathName,
           [In] IntPtr lpSecurityAttributes);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CopyFile(string lpExistingFileName, string lpNewFileName, bool bFailIfExists);

        /// <summary>
        /// The native function takes the new link's name first and the existing file second; the
        /// public overload below swaps its arguments into that order.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        /// <summary>
        /// Makes destPath a new hard link to the data of the existing sourcePath. Both paths get
        /// the long-path prefix first, and a native failure throws a Win32Exception carrying the
        /// last error.
        /// </summary>
        public static void CreateHardLink(string sourcePath, string destPath)
        {
            destPath = FormatPathUnicode(destPath);
            sourcePath = FormatPathUnicode(sourcePath);

            if (!CreateHardLink(destPath, sourcePath, IntPtr.Zero))
            {
                throw new Win32Exception();
            }
        }

        /// <summary>
        /// replace is inverted into bFailIfExists: true overwrites an existing destPath, while
        /// false makes the call fail and throw if destPath already exists.
        /// </summary>
        public static void CopyFile(bool replace, string sourcePath, string destPath)
        {
            destPath = FormatPathUnicode(destPath);
            sourcePath = FormatPathUnicode(sourcePath);

            if (!CopyFile(sourcePath, destPath, !replace))
            {
                throw new Win32Exception();
            }
        }

        /// <summary>
        /// Creates the path together with any missing ancestors. For C:\a\b\c where only C:\a
        /// exists: GetFile(C:\a\b) returns null, so the method recurses; that call finds C:\a and
        /// creates C:\a\b, and then C:\a\b\c is created.
        /// </summary>
        public static void CreateDirectory(string path)
        {
            // A root such as C:\ cannot be created and ends the recursion; for a UNC path the root
            // is \\server\share.
            if (Path.GetPathRoot(path) == path)
            {
                return;
            }

            if (APIWrapper.GetFile(PathUtil.GetParentDirectory(path)) == null)
            {
                APIWrapper.CreateDirectory(PathUtil.GetParentDirectory(path));
            }

            path = FormatPathUnicode(path);

            if (!CreateDirectory(path, IntPtr.Zero))
            {
                Win32Exception ex = new Win32Exception();
                // 183 is ERROR_ALREADY_EXISTS, so a directory that already exists, or one made by
                // a concurrent caller, counts as success.
                if (ex.NativeErrorCode != 183)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// The cast passes the managed flags straight through, because FileAttributes values equal
        /// the native attribute bits.
        /// </summary>
        public static void SetFileAttributes(string path, FileAttributes attributes)
        {
            if (!SetFileAttributes(FormatPathUnicode(path), (UInt32)attributes))
            {
                throw new Win32Exception();
            }
        }

        /// <summary>
        /// Removes a long-path prefix: \\?\UNC\srv\share\f becomes \\srv\share\f, and \\?\C:\x
        /// becomes C:\x. Any other path comes back unchanged.
        /// </summary>
        private static string FormatPathNormal(string path)
        {
            if (path.IndexOf(@"\\?\UNC\") == 0)
            {
                return "\\\\" + path.Substring(8, path.Length - 8);
            }
            else if (path.IndexOf(@"\\?\") == 0)
            {
                return path.Substring(4, path.Length - 4);
            }

            return path;
        }

        /// <summary>
        /// Examples: C:\data becomes \\?\C:\data, \\srv\share\f becomes \\?\UNC\srv\share\f, and a
        /// path that already starts with \\?\ is returned as it is.
        /// </summary>
        private static string FormatPathUnicode(string path)
        {
            if (path.IndexOf(@"\\?\") == 0)
            {
                return path;
            }
            else if (path.IndexOf(@"\\") == 0)
            {
                return "\\\\?\\UNC\\" + path.Substring(2, path.Length - 2);
            }

            return "\\\\?\\" + path;
        }

        /// <summary>
        /// Returns null on any find failure instead of throwing. Trailing separators are trimmed so
        /// that C:\dir\ looks up the directory entry itself. Name holds the trimmed caller path,
        /// not the name found. The handle is closed at once because only the first record is used.
        /// </summary>
        public static FileAttrib GetFile(string path)
        {
            WIN32_FIND_DATAW fd;
            path = path.TrimEnd(Path.DirectorySeparatorChar);
            IntPtr handle = FindFirstFileW(FormatPathUnicode(path), out fd);
            // A handle value of -1 is INVALID_HANDLE_VALUE, which FindFirstFileW returns when
            // nothing matches or the call fails.
            if (handle.ToInt64() == -1)
            {
                return null;
            }

            FindClose(handle);
            FileAttrib attrib = new FileAttrib(path, fd.dwFileAttributes);
            attrib.CreationTime = FileTime2DateTime(fd.ftCreationTime);
            attrib.LastWrite = FileTime2DateTime(fd.ftLastWriteTime);
            attrib.LastRead = FileTime2DateTime(fd.ftLastAccessTime);
            attrib.Length = HighLow2Long(fd.nFileSizeHigh, fd.nFileSizeLow);
            return attrib;
        }

        /// <summary>
        /// Lists the entries of directory source that match searchPattern, skipping "." and "..".
        /// Names are built on the caller's unprefixed path, so results keep the caller's form.
        /// </summary>
        public static FileAttrib[] GetFiles(string source, string searchPattern)
        {
            WIN32_FIND_DATAW fd;
            List<FileAttrib> files = new List<FileAttrib>();

            // Adds a trailing separator, so C:\data with "*" searches \\?\C:\data\*. An empty
            // source makes Substring throw ArgumentOutOfRangeException.
            if (!source.Substring(source.Length - 1, 1).Equals(Path.DirectorySeparatorChar.ToString()))
            {
                source += Path.DirectorySeparatorChar;
            }

            string realPath = source;
            source = FormatPathUnicode(source);

            string search = source + searchPattern;
            IntPtr handle = FindFirstFileW(search, out fd);
            if (handle.ToInt64() == -1)
            {
                Win32Exception ex = new Win32Exception();
                // 2 is ERROR_FILE_NOT_FOUND, meaning nothing matched; this yields an empty array,
                // and every other error is thrown.
                if (ex.NativeErrorCode != 2)
                {
                    throw ex;
                }
            }
            else
            {
                if (!(fd.cFileName.Equals(".") || fd.cFileName.Equals("..")))
                {
                    FileAttrib attrib = new FileAttrib(realPath + fd.cFileName, fd.dwFileAttributes);
                    attrib.CreationTime = FileTime2DateTime(fd.ftCreationTime);
                    attrib.LastWrite = FileTime2DateTime(fd.ftLastWriteTime);
                    attrib.LastRead = FileTime2DateTime(fd.ftLastAccessTime);
                    attrib.Length = HighLow2Long(fd.nFileSizeHigh, fd.nFileSizeLow);
                    files.Add(attrib);
                }

                while (FindNextFileW(handle, out fd))
                {
                    if (!(fd.cFileName.Equals(".") || fd.cFileName.Equals("..")))
                    {
                        FileAttrib attrib = new FileAttrib(realPath + fd.cFileName, fd.dwFileAttributes);
                        attrib.CreationTime = FileTime2DateTime(fd.ftCreationTime);
                        attrib.LastWrite = FileTime2DateTime(fd.ftLastWriteTime);
                        attrib.LastRead = FileTime2DateTime(fd.ftLastAccessTime);
                        attrib.Length = HighLow2Long(fd.nFileSizeHigh, fd.nFileSizeLow);
                        files.Add(attrib);
                    }
                }
            }
            FindClose(handle);

            return files.ToArray();
        }

        /// <summary>
        /// FILETIME halves are signed ints, so a low half with its top bit set is negative and
        /// subtracts 2^32 when added; adding 4294967296 restores it. Example: high 0, low -1 gives
        /// -1 + 4294967296 = 4294967295 ticks. FromFileTime returns local time.
        /// </summary>
        public static DateTime FileTime2DateTime(System.Runtime.InteropServices.ComTypes.FILETIME ft)
        {
            long dt = ((long)ft.dwHighDateTime << 32) + ft.dwLowDateTime;
            if (ft.dwLowDateTime < 0)
                dt += 4294967296;
            return DateTime.FromFileTime(dt);
        }

        /// <summary>
        /// Callers pass the unsigned halves widened to long, so low is never negative here.
        /// Example: high 1, low 5 gives 4294967296 + 5 = 4294967301.
        /// </summary>
        public static long HighLow2Long(long high, long low)
        {
            if (low < 0)
            {
                return (high << 32) - low;
            }
            return (high << 32) + low;
        }

        /// <summary>
        /// Copies the source's entire security descriptor (every section, in binary form) onto the
        /// destination. Paths longer than MAX_PATH are rejected with NotImplementedException.
        /// </summary>
        public static void CopyACL(string source, string destination)
        {
            if (source.Length > MAX_PATH || destination.Length > MAX_PATH)
            {
                throw new NotImplementedException("Copy of ACL for long paths");
            }

            FileSecurity sourceSecurity = System.IO.File.GetAccessControl(source, AccessControlSections.All);
            FileSecurity fileSecurity = System.IO.File.GetAccessControl(destination, AccessControlSections.All);
            fileSecurity.SetSecurityDescriptorBinaryForm(sourceSecurity.GetSecurityDescriptorBinaryForm());
            System.IO.File.SetAccessControl(destination, fileSecurity);
        }

        /// <summary>
        /// Reads each alternate data stream of path fully into memory, keyed by stream name. The
        /// stream length is cast to Int32, and reading loops because Read may return fewer bytes
        /// than requested.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, byte[]> GetADS(string path)
        {
            System.Collections.Generic.IList<AlternateDataStreamInfo> ads_list = FileSystem.ListAlternateDataStreams(path);
            System.Collections.Generic.Dictionary<string, byte[]> ret = new System.Collections.Generic.Dictionary<string, byte[]>();
            foreach (AlternateDataStreamInfo ads in ads_list)
            {
                using (FileStream fs = ads.OpenRead())
                {
                    Int32 file_length = (Int32)fs.Length;
                    byte[] raw_data = new byte[file_length];

                    int i = 0;
                    int read;
                    while ((read = fs.Read(raw_data, i, file_length - i)) > 0)
                    {
                        i += read;
                    }

                    ret.Add(ads.Name, raw_data);
                }
            }
            return ret;
        }

        /// <summary>
        /// Deletes each alternate stream that is listed, leaving the file's main data in place.
        /// </summary>
        public static void RemoveADS(string path)
        {
            System.Collections.Generic.IList<AlternateDataStreamInfo> ads_list = FileSystem.ListAlternateDataStreams(path);
            foreach (AlternateDataStreamInfo ads in ads_list)
            {
                FileSystem.DeleteAlternateDataStream(path, ads.Name);
            }
        }
    }
}

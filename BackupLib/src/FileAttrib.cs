/*
 * Holds one file system entry as the find functions in APIWrapper saw it: its name, size, three
 * timestamps and its raw attribute bits, with bit tests for archive, hidden, system and directory.
 * Archive is the only writable flag, and setting it writes the whole cached attribute set back to
 * disk at once.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using Trinet.Core.IO.Ntfs;

namespace BackupLib
{
    public class FileAttrib
    {
        /// <summary>
        /// Attribute bits cached when the entry was read; they are never refreshed from disk.
        /// </summary>
        private FileAttributes _fileAttributes;

        public string Name { get; private set; }
        public long Length { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastWrite { get; set; }
        public DateTime LastRead { get; set; }

        public FileAttrib(string filename, uint dwFileAttributes)
        {
            this.Name = filename;
            this._fileAttributes = (FileAttributes)dwFileAttributes;
        }

        public bool Archive
        {
            get
            {
                return (this._fileAttributes & FileAttributes.Archive) == FileAttributes.Archive;
            }

            // The cached bits change first, then all of them are written back, so any attribute
            // changed on disk since enumeration is overwritten. If the write throws, the cache has
            // already changed.
            set
            {
                if (value)
                {
                    this._fileAttributes |= FileAttributes.Archive;
                }
                else
                {
                    this._fileAttributes = this._fileAttributes & ~FileAttributes.Archive;
                }
                APIWrapper.SetFileAttributes(this.Name, this._fileAttributes);
            }
        }

        public bool Hidden
        {
            get
            {
                return (this._fileAttributes & FileAttributes.Hidden) == FileAttributes.Hidden;
            }
        }

        public bool System
        {
            get
            {
                return (this._fileAttributes & FileAttributes.System) == FileAttributes.System;
            }
        }

        public bool Directory
        {
            get
            {
                return (this._fileAttributes & FileAttributes.Directory) == FileAttributes.Directory;
            }
        }
    }
}

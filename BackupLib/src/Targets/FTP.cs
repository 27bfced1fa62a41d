namespace BackupLib.Targets {
    using System;
    using System.IO;
    using System.Net;

    /// <summary>
    /// FTP target: uploads with the framework's FTP client to the root URL, which carries host,
    /// port and path; the capability flags are only stored.
    /// </summary>
    internal class FTP : IBackupTarget {
        private string currentTargetRoot;
        private bool targetSupportsHardlinks;
        private bool targetSupportsLongNames;
        private bool targetSupportsACL;
        private bool targetSupportsADS;
        private bool copyACL;
        private bool copyADS;
        private string sourceRoot;
        private string lastTargetRoot;

        public string CurrentTargetRoot {
            get {
                return currentTargetRoot;
            }
            set {
                currentTargetRoot = value;
            }
        }

        public bool TargetSupportsHardlinks {
            get {
                return targetSupportsHardlinks;
            }
            set {
                targetSupportsHardlinks = value;
            }
        }

        public bool TargetSupportsLongNames {
            get {
                return targetSupportsLongNames;
            }
            private set {
                targetSupportsLongNames = value;
            }
        }

        public bool TargetSupportsACL {
            get {
                return targetSupportsACL;
            }
            private set {
                targetSupportsACL = value;
            }
        }

        public bool TargetSupportsADS {
            get {
                return targetSupportsADS;
            }
            private set {
                targetSupportsADS = value;
            }
        }

        public bool CopyACL {
            get {
                return copyACL;
            }
            set {
                copyACL = value;
            }
        }

        public bool CopyADS {
            get {
                return copyADS;
            }
            set {
                copyADS = value;
            }
        }

        public string SourceRoot {
            get {
                return sourceRoot;
            }
            set {
                sourceRoot = value;
            }
        }

        public string LastTargetRoot {
            get {
                return lastTargetRoot;
            }
            set {
                lastTargetRoot = value;
            }
        }

        public void BackupFile(string sourceRelative) {
            BackupFile(sourceRelative, false);
        }

        /// <param name="noChange">Not used: there are no hard links here, so an unchanged file is
        /// uploaded like any other.</param>
        public void BackupFile(string sourceRelative, bool noChange) {
            MakeFolders(CurrentTargetRoot + sourceRelative, WebRequestMethods.Ftp.MakeDirectory);
            Send(CurrentTargetRoot + sourceRelative, WebRequestMethods.Ftp.UploadFile, SourceRoot + sourceRelative);
        }

        public void CreateDirectory(string path) {
            MakeFolders(path, WebRequestMethods.Ftp.MakeDirectory);
        }

        /// <summary>
        /// Makes every folder of the URL, each part that ends with a '/', with the given method; a
        /// folder that exists already makes the server refuse, which is fine.
        /// </summary>
        internal static void MakeFolders(string url, string method) {
            Uri uri = new Uri(url);
            string folder = uri.GetLeftPart(UriPartial.Authority);
            foreach (string segment in uri.Segments) {
                folder += segment;
                if (segment.EndsWith("/") && segment != "/") {
                    try {
                        Send(folder, method, null);
                    } catch (WebException ex) {
                        if (ex.Response == null)
                            throw;
                    }
                }
            }
        }

        /// <summary>
        /// Sends one request with the given method to the URL, with the file's content if a file
        /// is given.
        /// </summary>
        internal static void Send(string url, string method, string file) {
            WebRequest request = WebRequest.Create(url);
            request.Method = method;
            if (file != null) {
                byte[] data = File.ReadAllBytes(file);
                using (Stream stream = request.GetRequestStream()) {
                    stream.Write(data, 0, data.Length);
                }
            }
            request.GetResponse().Close();
        }
    }
}

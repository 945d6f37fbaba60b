// Stand-in for the maker's URI and file library (Peru): rebuilt on System.Uri and System.IO.
// Inside namespace Peru the name System means the class Peru.System, so the BCL is written global::System.

using global::System.IO;
using global::System.Text.RegularExpressions;

namespace Peru
{
    /// <summary>
    /// An absolute URI (file URIs for files; folder URIs end in '/') or a relative reference.
    /// </summary>
    public class Uri : global::System.IDisposable
    {
        #region Members

        private static readonly Regex s_schemePattern = new Regex(@"^[A-Za-z][A-Za-z0-9+.\-]+:");
        private static readonly Regex s_dosPathPattern = new Regex(@"^([A-Za-z]:[\\/]|\\\\)");

        // null for a relative reference, which is then kept as written
        private readonly global::System.Uri m_uri;
        private readonly string m_relative;

        #endregion Members

        /// <summary>
        /// Takes an absolute URI ("file:///tmp/a.mp4"), a native path ("/tmp/a.mp4", "C:\a.mp4")
        /// or a relative reference ("skins/a.html").
        /// </summary>
        public Uri(string uri)
        {
            uri = uri ?? "";
            if (s_dosPathPattern.IsMatch(uri))
            {
                // a drive letter would otherwise pass for a one-letter scheme
                m_uri = new global::System.Uri(uri);
            }
            else if (s_schemePattern.IsMatch(uri) && global::System.Uri.TryCreate(uri, global::System.UriKind.Absolute, out global::System.Uri absolute))
            {
                m_uri = absolute;
            }
            else if (uri.Length > 0 && Path.IsPathRooted(uri))
            {
                m_uri = new global::System.Uri(Path.GetFullPath(uri));
            }
            else
            {
                m_relative = uri;
            }
        }

        /// <summary>
        /// Resolves relativeUri against baseUri (a folder URI keeps its last segment).
        /// </summary>
        public Uri(Uri baseUri, Uri relativeUri)
        {
            if (relativeUri.m_uri != null)
            {
                m_uri = relativeUri.m_uri;
            }
            else if (baseUri.m_uri != null)
            {
                m_uri = new global::System.Uri(baseUri.m_uri, relativeUri.m_relative);
            }
            else
            {
                m_relative = baseUri.m_relative + relativeUri.m_relative;
            }
        }

        private Uri(global::System.Uri absolute)
        {
            m_uri = absolute;
        }

        #region Properties

        public string Scheme
        {
            get { return m_uri != null ? m_uri.Scheme : ""; }
        }

        public bool IsEmpty
        {
            get { return m_uri == null && string.IsNullOrEmpty(m_relative); }
        }

        public bool HasParentFolder
        {
            get
            {
                var parent = ParentFolderURI;
                return parent != null && parent.m_uri.AbsoluteUri != m_uri.AbsoluteUri;
            }
        }

        /// <summary>
        /// The folder that holds this file or folder (the root is its own parent).
        /// </summary>
        public Uri ParentFolderURI
        {
            get
            {
                if (m_uri == null)
                {
                    return null;
                }
                return new Uri(new global::System.Uri(m_uri, IsFolder ? ".." : "."));
            }
        }

        /// <summary>
        /// The folder itself for a folder URI, the file's folder otherwise.
        /// </summary>
        public Uri FolderURI
        {
            get
            {
                if (m_uri == null)
                {
                    return null;
                }
                return IsFolder ? this : new Uri(new global::System.Uri(m_uri, "."));
            }
        }

        internal bool IsAbsolute
        {
            get { return m_uri != null; }
        }

        internal global::System.Uri AbsoluteUri
        {
            get { return m_uri; }
        }

        private bool IsFolder
        {
            get { return m_uri.AbsolutePath.EndsWith("/"); }
        }

        #endregion Properties

        public override string ToString()
        {
            return m_uri != null ? m_uri.AbsoluteUri : m_relative;
        }

        public void Dispose()
        {
        }
    }

    public static class Pathes
    {
        /// <summary>
        /// An existing folder, or a path ending in a separator, gives a folder URI ending in '/'.
        /// </summary>
        public static Uri NativePathToUri(string path)
        {
            bool isFolder = path.EndsWith("/") || path.EndsWith("\\") || Directory.Exists(path);
            if (isFolder && !path.EndsWith("/") && !path.EndsWith("\\"))
            {
                path += Path.DirectorySeparatorChar;
            }
            return new Uri(path);
        }

        /// <summary>
        /// The local path of a file URI (a folder keeps its trailing separator); other URIs as written.
        /// </summary>
        public static string UriToNativePath(Uri uri)
        {
            if (uri.IsAbsolute && uri.AbsoluteUri.IsFile)
            {
                return uri.AbsoluteUri.LocalPath;
            }
            return global::System.Uri.UnescapeDataString(uri.ToString());
        }

        public static string GetFileNameWithoutExtension(Uri uri)
        {
            return Path.GetFileNameWithoutExtension(UriToNativePath(uri));
        }

        public static string GetFilename(Uri uri)
        {
            return Path.GetFileName(UriToNativePath(uri));
        }
    }

    /// <summary>
    /// File and folder operations on URIs.
    /// </summary>
    public static class System
    {
        public enum UserFilesFolderTypes
        {
            Videos
        }

        public static bool FileExists(Uri file)
        {
            return File.Exists(Pathes.UriToNativePath(file));
        }

        public static bool FolderExists(Uri folder)
        {
            return Directory.Exists(Pathes.UriToNativePath(folder));
        }

        public static void DeleteFile(Uri file)
        {
            File.Delete(Pathes.UriToNativePath(file));
        }

        public static void DeleteNonEmptyFolder(Uri folder)
        {
            string path = Pathes.UriToNativePath(folder);
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Creates the folder and any missing parents; with failIfExists an existing folder throws.
        /// </summary>
        public static void CreateFolder(Uri folder, bool failIfExists)
        {
            string path = Pathes.UriToNativePath(folder);
            if (failIfExists && Directory.Exists(path))
            {
                throw new IOException("Folder already exists: " + path);
            }
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// A new, unique folder under the temp folder, named prefix + unique part + suffix.
        /// </summary>
        public static Uri CreateTempFolder(string prefix, string suffix)
        {
            string path = Path.Combine(Path.GetTempPath(), prefix + global::System.Guid.NewGuid().ToString("N") + suffix);
            Directory.CreateDirectory(path);
            return Pathes.NativePathToUri(path);
        }

        public static long GetFileSize(Uri file)
        {
            return new FileInfo(Pathes.UriToNativePath(file)).Length;
        }

        public static Uri GetUserFilesFolder(UserFilesFolderTypes type)
        {
            string path = global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.MyVideos);
            if (string.IsNullOrEmpty(path))
            {
                // no Videos folder known on this system
                path = global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.UserProfile);
            }
            return Pathes.NativePathToUri(path);
        }
    }

    /// <summary>
    /// Thrown when a media file can't be opened or holds nothing to read.
    /// </summary>
    public class FileCouldNotBeOpenedException : global::System.Exception
    {
        public FileCouldNotBeOpenedException(string message)
            : base(message)
        {
        }
    }
}

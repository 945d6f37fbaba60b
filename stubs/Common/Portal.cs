// Stand-in for the maker's portal library (Portal: YouTube and Dailymotion sign-in and upload). The sign-in
// service and the portals' servers can't be had: sign-in succeeds, and an upload copies the file into
// Uploads/<portal> under the user's local application data.

using System;
using System.Collections.Generic;
using System.IO;

namespace Portal.Types
{
    public enum Param
    {
        OAUTH_USER_SCOPE,
        OAUTH_CLIENT_ID,
        OAUTH_CLIENT_SECRET,
        OREDIRECT_URL
    }
}

namespace Portal
{
    public static class PortalManager
    {
        /// <summary>
        /// "youtube" or "dailymotion"; any other name gives null.
        /// </summary>
        public static PortalBase CreatePortalByName(string name)
        {
            switch (name)
            {
                case "youtube": return new Youtube.Youtube();
                case "dailymotion": return new Dailymotion.Dailymotion();
                default: return null;
            }
        }
    }

    /// <summary>
    /// An uploaded video.
    /// </summary>
    public class Video
    {
        internal Video(string id, string title)
        {
            Id = id;
            Title = title;
        }

        public string Id { get; private set; }

        public string Title { get; private set; }
    }

    public class ProgressData
    {
        internal ProgressData(long currentBytes, long totalBytes)
        {
            CurrentBytes = currentBytes;
            TotalBytes = totalBytes;
        }

        public long CurrentBytes { get; private set; }

        public long TotalBytes { get; private set; }
    }

    public class PortalCallbackEventArgs : EventArgs
    {
        internal PortalCallbackEventArgs(ProgressData data)
        {
            Data = data;
            Result = true;
        }

        public ProgressData Data { get; private set; }

        /// <summary>
        /// Set false to stop the upload.
        /// </summary>
        public bool Result { get; set; }
    }

    /// <summary>
    /// What both portals share: parameters, sign-in and the upload copy.
    /// </summary>
    public abstract class PortalBase
    {
        #region Members

        private const int ChunkSize = 1024 * 1024;

        private readonly string m_sName;
        private readonly Dictionary<Types.Param, string> m_params = new Dictionary<Types.Param, string>();

        #endregion Members

        protected PortalBase(string name)
        {
            m_sName = name;
        }

        /// <summary>
        /// Raised after each uploaded chunk.
        /// </summary>
        public event EventHandler<PortalCallbackEventArgs> Callback;

        public void SetParam(Types.Param param, string value)
        {
            m_params[param] = value;
        }

        /// <summary>
        /// The sign-in service is not rebuilt: signing in succeeds.
        /// </summary>
        public bool Login(IntPtr parentHwnd)
        {
            return true;
        }

        /// <summary>
        /// Copies the file in chunks into Uploads/&lt;portal&gt;; a Callback answer of false stops
        /// and deletes the partial copy. Gives the copy's path, or null when stopped.
        /// </summary>
        protected string Upload(Peru.Uri file)
        {
            string source = Peru.Pathes.UriToNativePath(file);
            string folder = Common.LocalDataFolder.Get(Path.Combine("Uploads", m_sName));
            Directory.CreateDirectory(folder);

            string name = Path.GetFileNameWithoutExtension(source);
            string extension = Path.GetExtension(source);
            string target = Path.Combine(folder, name + extension);
            for (int n = 1; File.Exists(target); n++)
            {
                target = Path.Combine(folder, name + " (" + n + ")" + extension);
            }

            bool bStopped = false;
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read))
            using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
            {
                var buffer = new byte[ChunkSize];
                long total = input.Length;
                long done = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    done += read;
                    var args = new PortalCallbackEventArgs(new ProgressData(done, total));
                    Callback?.Invoke(this, args);
                    if (!args.Result)
                    {
                        bStopped = true;
                        break;
                    }
                }
            }

            if (bStopped)
            {
                File.Delete(target);
                return null;
            }
            return target;
        }
    }
}

namespace Portal.Youtube
{
    public class Youtube : PortalBase
    {
        public Youtube()
            : base("youtube")
        {
        }

        /// <summary>
        /// The uploaded video, or null when the upload was stopped.
        /// </summary>
        public Video uploadVideo(Peru.Uri file, string title, string description, List<string> tags)
        {
            return Upload(file) != null ? new Video(Guid.NewGuid().ToString("N"), title) : null;
        }
    }
}

namespace Portal.Dailymotion
{
    public class Dailymotion : PortalBase
    {
        public Dailymotion()
            : base("dailymotion")
        {
        }

        public bool uploadVideo(Peru.Uri file, string title, string description)
        {
            return Upload(file) != null;
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Peru;

namespace VideoConverter.Classes
{
    /// <summary>
    /// Asks the profile update server, a plain HTTP folder, for newer profile and resource sets:
    /// "&lt;url&gt;profiles/version.txt" holds the version, "&lt;url&gt;profiles/files.txt" the
    /// file names, each file is at "&lt;url&gt;profiles/&lt;name&gt;"; the same under "resources/".
    /// The base URL is the registry value profile_update_url; without it there is no server.
    /// </summary>
    public class ProfileUpdateChecker
    {
        #region Members

        private static readonly ILog Log = LogfileManager.Instance.GetCurrentClassLogger();

        private const string REG_PROFILE_UPDATE_URL = "profile_update_url";

        // Startup waits for the checks, so an unreachable server must not hold it for long.
        private const int m_timeoutMs = 10000;

        private readonly string m_baseUrl;

        #endregion Members

        public ProfileUpdateChecker()
        {
            m_baseUrl = Utils.GetRegistryStringValue(REG_PROFILE_UPDATE_URL, "").Trim();
            if (m_baseUrl.Length > 0 && !m_baseUrl.EndsWith("/"))
            {
                m_baseUrl += "/";
            }
        }

        #region Methods

        /// <summary>
        /// The server's profile version; null without a server or when it can't be read.
        /// </summary>
        public Task<Version> CheckForProfileUpdate()
        {
            return CheckForUpdate("profiles/");
        }

        public Task<Version> CheckForResourceUpdate()
        {
            return CheckForUpdate("resources/");
        }

        /// <summary>
        /// Fetches every file of the profile set into targetFolder; false when any fails.
        /// </summary>
        public bool DownloadProfileUpdate(Peru.Uri targetFolder)
        {
            return DownloadUpdate("profiles/", targetFolder);
        }

        public bool DownloadResourceUpdate(Peru.Uri targetFolder)
        {
            return DownloadUpdate("resources/", targetFolder);
        }

        private Task<Version> CheckForUpdate(string setFolder)
        {
            // Run on the thread pool, so App can wait on Result from the UI thread.
            return Task.Run<Version>(() =>
            {
                if (m_baseUrl.Length == 0)
                {
                    return null;
                }

                try
                {
                    Version version;
                    if (Version.TryParse(DownloadText(m_baseUrl + setFolder + "version.txt").Trim(), out version))
                    {
                        return version;
                    }
                    Log.Warning("Unreadable update version at " + m_baseUrl + setFolder);
                }
                catch (Exception ex)
                {
                    Log.Warning("Update check failed for " + m_baseUrl + setFolder + ": " + ex.Message);
                }
                return null;
            });
        }

        private bool DownloadUpdate(string setFolder, Peru.Uri targetFolder)
        {
            if (m_baseUrl.Length == 0)
            {
                return false;
            }

            string targetPath = Pathes.UriToNativePath(targetFolder);
            string[] fileNames;
            try
            {
                fileNames = DownloadText(m_baseUrl + setFolder + "files.txt")
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Directory.CreateDirectory(targetPath);
            }
            catch (Exception ex)
            {
                Log.Warning("Update file list failed for " + m_baseUrl + setFolder + ": " + ex.Message);
                return false;
            }

            bool bResult = true;
            foreach (string line in fileNames)
            {
                string fileName = line.Trim();
                if (fileName.Length == 0)
                {
                    continue;
                }

                try
                {
                    // Downloaded whole before writing, so a broken transfer leaves no partial file.
                    byte[] data = DownloadData(m_baseUrl + setFolder + System.Uri.EscapeDataString(fileName));
                    File.WriteAllBytes(Path.Combine(targetPath, fileName), data);
                }
                catch (Exception ex)
                {
                    Log.Warning("Update download failed for " + fileName + ": " + ex.Message);
                    bResult = false;
                }
            }
            return bResult;
        }

        private static string DownloadText(string url)
        {
            using (var reader = new StreamReader(new MemoryStream(DownloadData(url))))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// WebRequest, as .NET Framework does it, so App's certificate callback applies to HTTPS.
        /// </summary>
        private static byte[] DownloadData(string url)
        {
#pragma warning disable SYSLIB0014
            WebRequest request = WebRequest.Create(url);
#pragma warning restore SYSLIB0014
            request.Timeout = m_timeoutMs;

            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        #endregion Methods
    }
}

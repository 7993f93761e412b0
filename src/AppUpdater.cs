/*
 * Brings the current directory in line with a server manifest of MD5 sums and relative paths, then
 * builds or removes the AppBar shortcut. Update asks AppConfig whether an update is due, unless
 * forced. It fetches the manifest, then downloads each listed file that is missing locally or has
 * a different hash. Last, it stores the manifest's Last-Modified time in MANIFEST_IAT_FILENAME.
 * Download throws on any HTTP error, so one failed file ends the run before that time is written.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ValtaFen
{
    public class AppUpdater
    {
        /// <summary>
        /// Download the files listed in the server's MANIFEST.txt that are missing or changed in the current directory
        /// </summary>
        /// <param name="force">skip the MANIFEST.txt Last-Modified check</param>
        /// <returns>number of files downloaded</returns>
        public int Update(bool force)
        {
            if (!force && !AppConfig.IsUpdateRequired())
            {
                return 0;
            }

            string folderUrl = AppConfig.GetDownloadUrl() + "/";
            var manifest = Download(folderUrl + AppConfig.MANIFEST_FILE_URL, null);

            int count = 0;
            // Splitting on '\n' leaves a '\r' on CRLF lines, which is trimmed next, and can leave
            // an empty final entry, which the check below drops.
            foreach (string line in manifest.ResponseText.Split('\n'))
            {
                // md5sum line: <md5 hex><space><space or *><path>
                string entry = line.TrimEnd('\r');
                int ndx = entry.IndexOf(' ');
                // Needs a space plus at least two more characters: "ab  x" has ndx 2 and length 5,
                // so it passes, but "ab  " fails.
                if (ndx < 0 || entry.Length < ndx + 3)
                {
                    continue;
                }
                string md5 = entry.Substring(0, ndx);
                // Skips the separator space and the text/binary marker (' ' or '*'), so "ab
                // *dir/f" yields "dir/f".
                string path = entry.Substring(ndx + 2);
                string localPath = path.Replace('/', Path.DirectorySeparatorChar);
                // Case-insensitive because FileMd5 returns uppercase hex, while manifest sums may
                // be lowercase.
                if (File.Exists(localPath) && md5.Equals(FileMd5(localPath), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // GetFullPath is needed because a bare name like "f.txt" would give an empty
                // directory name, which CreateDirectory rejects.
                string folder = Path.GetDirectoryName(Path.GetFullPath(localPath));
                Directory.CreateDirectory(folder);
                Download(folderUrl + path, localPath);
                count++;
            }

            // Format "s" gives yyyy-MM-ddTHH:mm:ss, and the first 16 characters keep it to the
            // minute.
            File.WriteAllText(AppConfig.MANIFEST_IAT_FILENAME, manifest.LastModified.ToString("s").Substring(0, 16), Encoding.ASCII);
            Logger.Log('i', "Update - " + Convert.ToString(count) + " file(s) downloaded");
            return count;
        }

        private static HttpHelper.CurlResponse Download(string url, string responseFilePath)
        {
            Logger.Log('i', "Download " + url);
            var r = HttpHelper.Curl(new HttpHelper.CurlOpts()
            {
                BaseAddress = AppConfig.appbarHostBaseAddress,
                Url = url,
                ResponseFilePath = responseFilePath,
            });
            if (r.Error)
            {
                throw new Exception("Download " + AppConfig.appbarHostBaseAddress + url + " ERROR " + Convert.ToString(r.StatusCode));
            }
            return r;
        }

        private static string FileMd5(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                // The dashes between BitConverter's byte pairs are removed, which leaves 32
                // uppercase hex characters.
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
            }
        }

        /// <summary>
        /// Create the AppBar shortcut to MAIN_APP_NAME.exe in the current directory, in folder
        /// </summary>
        public static void AppShortcutCreate(string folder)
        {
            string appFolder = Directory.GetCurrentDirectory();
            string filename = Path.Combine(folder, AppConfig.APPBAR_SHORTCUT_NAME + ".lnk");
            Logger.Log('i', "AppShortcutCreate " + filename);
            // WScript.Shell is a COM object bound late through dynamic, so member names are only
            // checked at run time.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic shortcut = shell.CreateShortcut(filename);
            shortcut.TargetPath = Path.Combine(appFolder, AppConfig.MAIN_APP_NAME + ".exe");
            shortcut.WorkingDirectory = appFolder;
            shortcut.Description = AppConfig.MAIN_APP_DESCRIPTION;
            shortcut.Save();
        }

        /// <summary>
        /// Delete the AppBar shortcut, new and old name, from folder
        /// </summary>
        public static void AppShortcutDelete(string folder)
        {
            foreach (string name in new[] { AppConfig.APPBAR_SHORTCUT_NAME, AppConfig.APPBAR_SHORTCUT_OLD_NAME })
            {
                string filename = Path.Combine(folder, name + ".lnk");
                if (File.Exists(filename))
                {
                    Logger.Log('i', "File.Delete " + filename);
                    File.Delete(filename);
                }
            }
        }
    }
}

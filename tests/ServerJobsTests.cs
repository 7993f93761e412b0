/*
 * Runs the update and sign-on jobs against the local InteropServer, started for each test on a
 * free loopback port over a private copy of its data folder. The install folder gets a client
 * config that points appbarHostBaseAddress at that server, then AppConfig.Load reads it. Each test
 * sets AppConfig.ssoKey and then calls GetOauth2Token, AppUpdater.Update or HttpHelper.Curl. It
 * checks the results against the files in the copied data, which some tests change or delete to
 * see how the client reacts.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ValtaFen;
using Xunit;

namespace CyneVel.Tests
{
    /// <summary>
    /// the jobs past Sign-On, against the stand-in server (a copy of its data) with an appbar.config that points at it
    /// </summary>
    public class ServerJobsTests : InstallFolderTest
    {
        // clients of stubs/InteropServer/data/clients.txt
        private const string HarbourSsoKey = "6F1C2A3B-4D5E-4F60-8172-93A4B5C6D7E8";
        /// <summary>
        /// The HillTop entry has no download folder. The server therefore answers 404 to its
        /// APPBAR_DOWNLOAD config, and the updater test below expects the files from public-au
        /// instead.
        /// </summary>
        private const string HillTopSsoKey = "0B9E8D7C-6A5B-4C3D-9E2F-1A0B9C8D7E6F";

        private readonly string data;
        private readonly HttpListener server;

        public ServerJobsTests()
        {
            // The data is copied under the temporary root so that tests can rewrite readme.txt or
            // delete harbour-au without touching the build output's data. base.Dispose removes the
            // copy along with the install folder.
            data = Path.Combine(root, "data");
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(data, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // Binding port 0 makes the OS pick a free port. The probe is stopped again so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = InteropServer.Program.Start(port, data);

            // Only the host address is written. The sign-on test relies on Load deriving the
            // OAuth2 address from it, as SettingsTests checks for an empty value.
            File.WriteAllText(AppConfig.CLIENT_CONFIG_FILENAME, "<configuration><appSettings>"
                + "<add key=\"appbarHostBaseAddress\" value=\"http://localhost:" + port + "/\" />"
                + "</appSettings></configuration>");
            AppConfig.Load();
        }

        public override void Dispose()
        {
            // Stopping the listener makes GetContext throw, so the server's background loop
            // returns before the data folder is deleted.
            server.Stop();
            base.Dispose();
        }

        /// <summary>
        /// Same layout the server maps for downloads/ValtaFen/&lt;folder&gt;/..., so tests can
        /// compare against or change what is served.
        /// </summary>
        private string Served(string folder)
        {
            return Path.Combine(data, "downloads", "ValtaFen", folder);
        }

        [Fact]
        public void SettingsCheckShowsClientAndUserOfKnownKeyAndServerErrorForUnknown()
        {
            AppConfig.ssoKey = HarbourSsoKey;
            // With a known key, the token and info calls succeed and the client name and username
            // come from that client's clients.txt entry.
            var known = AppConfig.GetOauth2Token();
            Assert.Null(known.Error);
            Assert.Equal("Harbour Street Clinic", known.ClientName);
            Assert.Equal("sam.reed", known.Username);

            AppConfig.ssoKey = "11111111-2222-3333-4444-555555555555";
            // With an unknown key, the server's error_description surfaces as Error.
            Assert.Equal("Unknown or disabled SSO key", AppConfig.GetOauth2Token().Error);
        }

        [Fact]
        public void UpdateDownloadsMissingOrChangedFilesAndChecksManifestUnlessForced()
        {
            AppConfig.ssoKey = HarbourSsoKey;
            string served = Served("harbour-au");
            var files = Directory.GetFiles(served, "*", SearchOption.AllDirectories);
            var updater = new AppUpdater();

            // A forced run into an empty install folder downloads every served file, so the count
            // equals the number of files.
            Assert.Equal(files.Length, updater.Update(true));
            foreach (string file in files)
            {
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(install, file.Substring(served.Length + 1))));
            }
            // Format "s" cut to 16 characters keeps yyyy-MM-ddTHH:mm, so MANIFEST.iat holds the
            // newest file time to the minute.
            string newest = files.Max(f => File.GetLastWriteTime(f)).ToString("s").Substring(0, 16);
            Assert.Equal(newest, File.ReadAllText(AppConfig.MANIFEST_IAT_FILENAME));
            // Every local file now matches its manifest hash, so nothing is downloaded.
            Assert.Equal(0, updater.Update(true));

            // a newer file on the server: the manifest's Last-Modified changes, only that file comes
            string help = Path.Combine(served, "help", "readme.txt");
            File.WriteAllText(help, "new help");
            // Pushing the time an hour ahead changes the manifest's Last-Modified (the newest file
            // time) even within the same minute.
            File.SetLastWriteTime(help, DateTime.Now.AddHours(1));
            // Unforced, the changed Last-Modified triggers a check, and only the file whose hash
            // differs is fetched.
            Assert.Equal(1, updater.Update(false));
            Assert.Equal("new help", File.ReadAllText(Path.Combine(install, "help", "readme.txt")));

            // MANIFEST.iat matches: no check of the files unless forced
            File.Delete(Path.Combine(install, "ValtaFen.exe"));
            Assert.Equal(0, updater.Update(false));
            Assert.Equal(1, updater.Update(true));
        }

        [Fact]
        public void UpdateServesClientWithoutDownloadFolderFromDefaultFolder()
        {
            AppConfig.ssoKey = HillTopSsoKey;
            string exe = Path.Combine(Served("public-au"), "ValtaFen.exe");
            // public-au serves two files, and both land in the empty install folder.
            Assert.Equal(2, new AppUpdater().Update(true));
            Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(Path.Combine(install, "ValtaFen.exe")));
        }

        [Fact]
        public void UpdateOfFolderTheServerLacksIsSkippedUnlessForcedThenFailsNamingUrl()
        {
            AppConfig.ssoKey = HarbourSsoKey;
            Directory.Delete(Served("harbour-au"), true);
            // Unforced, a missing MANIFEST.txt (404) is skipped without error.
            Assert.Equal(0, new AppUpdater().Update(false));
            // Forced, the same 404 throws, and the message names the manifest URL and the status.
            var ex = Assert.Throws<Exception>(() => new AppUpdater().Update(true));
            Assert.Contains("/downloads/ValtaFen/harbour-au/MANIFEST.txt", ex.Message);
            Assert.Contains("404", ex.Message);
        }

        [Fact]
        public void CurlSendsNothingWithoutItsBodyFileAndKeepsResponseFileOnServerError()
        {
            var sent = HttpHelper.Curl(new HttpHelper.CurlOpts
            {
                BaseAddress = AppConfig.oauth2BaseAddress,
                Url = "xkey",
                Method = "post",
                BodyFilePath = Path.Combine(install, "none.bin"),
            });
            // A missing body file yields status 901 from Curl rather than an HTTP status.
            Assert.Equal(901, sent.StatusCode);

            File.WriteAllText("ValtaFen.exe", "installed");
            var download = HttpHelper.Curl(new HttpHelper.CurlOpts
            {
                BaseAddress = AppConfig.appbarHostBaseAddress,
                Url = "downloads/ValtaFen/harbour-au/none.exe",
                ResponseFilePath = "ValtaFen.exe",
            });
            Assert.Equal(404, download.StatusCode);
            // On a 404 the existing response file keeps its content.
            Assert.Equal("installed", File.ReadAllText("ValtaFen.exe"));
        }
    }
}

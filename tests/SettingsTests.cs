/*
 * Covers three things, each in a fresh install folder: AppConfig's save and load round trip, how
 * Load normalises addresses and keys, and removal of the AppBar shortcuts.
 */
using System.IO;
using ValtaFen;
using Xunit;

namespace CyneVel.Tests
{
    public class SettingsTests : InstallFolderTest
    {
        [Fact]
        public void SaveInEmptyFolderThenLoadKeepsEncodedKeyHintAndChoices()
        {
            const string key = "6F1C2A3B-4D5E-4F60-8172-93A4B5C6D7E8";
            AppConfig.ssoKey = key;
            AppConfig.withoutSHAppBar = true;
            AppConfig.useIExplorer = true;
            AppConfig.Save();

            string saved = File.ReadAllText(AppConfig.CLIENT_CONFIG_FILENAME);
            // The full key is not stored in plain text, yet its first eight characters appear as a
            // separate value.
            Assert.DoesNotContain(key, saved);
            Assert.Contains("value=\"6F1C2A3B\"", saved);

            // The fields are reset first, so the asserts prove that Load restores the values from
            // the file.
            AppConfig.ssoKey = AppConfig.DEFAULT_GUID;
            AppConfig.withoutSHAppBar = false;
            AppConfig.useIExplorer = false;
            AppConfig.Load();
            Assert.Equal(key, AppConfig.ssoKey);
            Assert.True(AppConfig.withoutSHAppBar);
            Assert.True(AppConfig.useIExplorer);
        }

        [Fact]
        public void LoadAddsTrailingSlashDefaultsEmptyOauth2AddressAndKeepsShortSsoKey()
        {
            File.WriteAllText(AppConfig.CLIENT_CONFIG_FILENAME, "<configuration><appSettings>"
                + "<add key=\"appbarHostBaseAddress\" value=\"http://localhost:8088\" />"
                + "<add key=\"oauth2BaseAddress\" value=\"\" />"
                + "<add key=\"ssoKey\" value=\"ABC\" />"
                + "</appSettings></configuration>");
            AppConfig.Load();
            // Load appends the missing trailing slash.
            Assert.Equal("http://localhost:8088/", AppConfig.appbarHostBaseAddress);
            // An empty OAuth2 address defaults to the host address plus api/oauth2/.
            Assert.Equal("http://localhost:8088/api/oauth2/", AppConfig.oauth2BaseAddress);
            // A three-character key is kept as it is.
            Assert.Equal("ABC", AppConfig.ssoKey);
        }

        [Fact]
        public void ShortcutDeleteRemovesNewAndOldAppBarShortcuts()
        {
            // Empty files are enough here, since the shortcuts are only checked and deleted by
            // name in the install folder.
            File.WriteAllText(AppConfig.APPBAR_SHORTCUT_NAME + ".lnk", "");
            File.WriteAllText(AppConfig.APPBAR_SHORTCUT_OLD_NAME + ".lnk", "");
            Assert.True(AppConfig.AppShortcutExists(install));
            AppUpdater.AppShortcutDelete(install);
            Assert.False(AppConfig.AppShortcutExists(install));
        }
    }
}

/*
 * Runs a tabbed setup wizard that signs the user on, picks an install folder, downloads the
 * application and places shortcuts. Loaded chooses the folder and starting tab; ContentRendered
 * then checks any known SSO key; the Next and Back handlers move between Sign-On, Settings,
 * Updating and Complete. The static AppConfig.ssoKey and the oauth2 field are shared by every
 * step: sign-on sets the key, Settings_CheckSSOKey turns it into oauth2, and oauth2.Error decides
 * whether Settings can go on. Long steps (HTTP calls, the update, ACL changes) run on the UI
 * thread, so Render is called first to flush pending drawing and show status text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ValtaFen
{
    public partial class SetupWindow : Window
    {
        /// <summary>
        /// Latest token result. Its Error decides whether Next is enabled on the Settings tab; it
        /// is replaced only by Settings_CheckSSOKey.
        /// </summary>
        public AppConfig.Oauth2TokenResponse oauth2 = new AppConfig.Oauth2TokenResponse();

        /// <summary>
        /// Makes the one-time SSO check in SetupWindow_ContentRendered run only on the window's
        /// first render.
        /// </summary>
        private bool _firstRender = true;

        /// <summary>
        /// No-op callback used by Render, which queues it only to wait on the dispatcher at Render
        /// priority.
        /// </summary>
        private static Action EmptyDelegate = delegate
        {
        };

        /// <summary>
        /// Relative path, so the bootstrapper is resolved against the current directory, which
        /// Loaded and SetupAppBar may change.
        /// </summary>
        private const string WEBVIEW2_BOOTSTRAPPER = ".\\MicrosoftEdgeWebview2Setup.exe";

        public SetupWindow()
        {
            InitializeComponent();
        }

        public void Render()
        {
            // The synchronous Invoke at Render priority returns only after queued work of that
            // priority or higher has run. This lets text set just before a blocking call appear on
            // screen.
            base.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }

        private void TbConsole_Render()
        {
            // Skips scrolling while the window is hidden or minimized. The scroll is queued with
            // BeginInvoke so it runs after the appended text is laid out.
            if (Visibility == Visibility.Visible && base.WindowState != WindowState.Minimized)
            {
                base.Dispatcher.BeginInvoke(new Action(delegate
                {
                    svConsole.ScrollToBottom();
                    // Forces a repaint only while the Updating tab is shown, because the updater
                    // blocks the UI thread there and log lines would not appear otherwise.
                    if (tiUpdating.IsSelected)
                    {
                        Render();
                    }
                }));
            }
        }

        /// <summary>
        /// Logger callback set in Loaded. The level character is ignored; every message goes to the
        /// console box on its own line.
        /// </summary>
        private void OnLoggerLog(char level, string message)
        {
            tbConsole.AppendText(message + "\n");
            TbConsole_Render();
        }

        /// <summary>
        /// Resets both buttons to default wizard labels, then applies overrides for the selected
        /// tab. Called on every tab change and after each step.
        /// </summary>
        private void SetupWindow_EnableDisableButtons()
        {
            buNext.Content = "_Next >";
            buNext.IsEnabled = true;
            buNext.Visibility = Visibility.Visible;
            buBack.Content = "< _Back";
            buBack.IsEnabled = true;
            buBack.Visibility = Visibility.Visible;
            buCancel.IsEnabled = true;
            if (tiSignOn.IsSelected)
            {
                buNext.Content = "_OK - I Agree";
                buBack.Visibility = Visibility.Hidden;
                tbPassKey.Focus();
                tbPassKey.SelectAll();
            }
            if (tiSettings.IsSelected)
            {
                buNext.Content = "_OK";
                // Next stays disabled until a token request has succeeded. Loaded sets Error to
                // "Uninitialized" so this holds before any check.
                buNext.IsEnabled = oauth2.Error == null;
                buBack.Content = "Change/Sign-On";
                buNext.Focus();
            }
            if (tiUpdating.IsSelected)
            {
                buNext.Visibility = Visibility.Hidden;
                buBack.Visibility = Visibility.Hidden;
            }
            if (tiComplete.IsSelected)
            {
                buNext.Content = "_Close";
                buBack.Visibility = Visibility.Hidden;
                buCancel.IsEnabled = false;
                buNext.Focus();
            }
        }

        /// <summary>
        /// Substring(0, 8) needs AppConfig.ssoKey to hold at least 8 characters when this runs.
        /// </summary>
        private void SetupWindow_InitContent()
        {
            laSsoKeyError.Content = "";
            tbSsoKeyNNNN.Text = AppConfig.ssoKey.Substring(0, 8);
            tbClientName.Text = "";
            tbUsername.Text = "";
        }

        /// <summary>
        /// Looks for a key left by a legacy sidebar install in a Settings.dri file. Returns it
        /// uppercased, or "" when none is found or the value has 8 characters or fewer.
        /// </summary>
        private string SetupWindow_TryFindingSsoKey()
        {
            string settingsDriFolder = "";
            DateTime settingsDriLastWriteTime = new DateTime(2000, 1, 1);

            // Depth-first walk. A folder that contains Settings.dri is not searched below. Among
            // all matches, the one written most recently wins.
            void ScanDirectoriesForSettingsDri(string folder)
            {
                string settingDriPath = System.IO.Path.Combine(folder, "Settings.dri");

                if (System.IO.File.Exists(settingDriPath))
                {
                    DateTime writeTime = System.IO.File.GetLastWriteTime(settingDriPath);
                    if (writeTime > settingsDriLastWriteTime)
                    {
                        settingsDriLastWriteTime = writeTime;
                        settingsDriFolder = folder;
                    }
                }
                else
                {
                    string[] subDirs = System.IO.Directory.GetDirectories(folder);
                    foreach (string subDir in subDirs)
                    {
                        ScanDirectoriesForSettingsDri(subDir);
                    }
                }
            }

            string localAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localAppDataFolder))
            {
                string legacyAppBarFolder = System.IO.Path.Combine(localAppDataFolder, "Apps", "2.0");
                if (System.IO.Directory.Exists(legacyAppBarFolder))
                {
                    ScanDirectoriesForSettingsDri(legacyAppBarFolder);
                }
            }

            if (!string.IsNullOrEmpty(settingsDriFolder))
            {
                Logger.Log('i', "Legacy sidebar folder - " + settingsDriFolder);
                try
                {
                    // Takes the first OptionValue that follows an OptionName of USERGUID.
                    // Singleline lets the lazy gap span line breaks between the two tags.
                    Match match = Regex.Match(System.IO.File.ReadAllText(System.IO.Path.Combine(settingsDriFolder, "Settings.dri")), "<OptionName>USERGUID</OptionName>.*?<OptionValue>(.*?)</OptionValue>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    
                    if (match.Success)
                    {
                        string legacyKey = match.Groups[1].Value.Trim().ToUpper();
                        if (legacyKey.Length > 8)
                        {
                            MessageBox.Show("Upgrading Using Legacy sidebar Settings/Key - " + legacyKey.Substring(0, 8), "Application Bar");
                            return legacyKey;
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }

            return "";
        }

        /// <summary>
        /// Hides every tab header so the tabs can only be changed by the wizard buttons. Picks the
        /// install folder and the first tab, then loads or seeds the settings.
        /// </summary>
        private void SetupWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Style style = new Style();
            style.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));

            tcSetup.ItemContainerStyle = style;

            Logger.LogCallBack = OnLoggerLog;
            tbFolder.Text = System.IO.Directory.GetCurrentDirectory();
            Title += " - AU";
            // If ValtaFen.exe is not in the current directory, the candidates are checked in order
            // and each existing one overwrites the last. A C:\ folder under PROGRAM_FOLDER_NAME
            // wins over one under PROGRAM_FOLDER_NAME_ZALSATIA, and both win over Program Files
            // (x86). If none has the exe, the Program Files (x86) path under PROGRAM_FOLDER_NAME
            // is used.
            if (!File.Exists(Path.Combine(tbFolder.Text, "ValtaFen.exe")))
            {
                string programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                tbFolder.Text = Path.Combine(programFilesFolder, AppConfig.PROGRAM_FOLDER_NAME.ToUpper(), "ValtaFen");
                string candidateFolder = Path.Combine(programFilesFolder, AppConfig.PROGRAM_FOLDER_NAME_ZALSATIA.ToUpper(), "ValtaFen");
                if (System.IO.File.Exists(Path.Combine(candidateFolder, "ValtaFen.exe")))
                {
                    tbFolder.Text = candidateFolder;
                }
                candidateFolder = Path.Combine("C:\\" + AppConfig.PROGRAM_FOLDER_NAME_ZALSATIA.ToUpper(), "ValtaFen");
                if (System.IO.File.Exists(Path.Combine(candidateFolder, "ValtaFen.exe")))
                {
                    tbFolder.Text = candidateFolder;
                }
                candidateFolder = Path.Combine("C:\\" + AppConfig.PROGRAM_FOLDER_NAME.ToUpper(), "ValtaFen");
                if (System.IO.File.Exists(Path.Combine(candidateFolder, "ValtaFen.exe")))
                {
                    tbFolder.Text = candidateFolder;
                }
            }
            tbSsoKeyNNNN.Text = "";
            tcSetup.SelectedItem = tiSignOn;
            SetupWindow_InitContent();
            // An existing appbar.config marks an earlier install. The current directory is
            // switched to that folder before AppConfig.Load, and the wizard opens on Settings with
            // the saved options.
            if (System.IO.File.Exists(Path.Combine(tbFolder.Text, "appbar.config")))
            {
                System.IO.Directory.SetCurrentDirectory(tbFolder.Text);
                AppConfig.Load();
                ckWithoutSHAppBar.IsChecked = AppConfig.withoutSHAppBar;
                ckUseIExplorer.IsChecked = AppConfig.useIExplorer;
                ckStartOnStartup.IsChecked = AppConfig.AppShortcutExists(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup));
                tcSetup.SelectedItem = tiSettings;
            }
            else
            {
                // First install: a legacy key, if found, skips sign-on. The checkboxes get their
                // defaults, with start-on-startup turned on.
                AppConfig.ssoKey = SetupWindow_TryFindingSsoKey();
                if (!string.IsNullOrEmpty(AppConfig.ssoKey))
                {
                    tcSetup.SelectedItem = tiSettings;
                }
                ckStartOnStartup.IsChecked = true;
                ckWithoutSHAppBar.IsChecked = false;
                ckUseIExplorer.IsChecked = false;
            }
            Logger.Log('i', "Folder - " + tbFolder.Text);
            oauth2.Error = "Uninitialized";
            SetupWindow_EnableDisableButtons();
        }

        /// <summary>
        /// The SSO check makes a blocking token request, so running it here rather than in Loaded
        /// lets the window appear first.
        /// </summary>
        private void SetupWindow_ContentRendered(object sender, EventArgs e)
        {
            if (_firstRender)
            {
                _firstRender = false;
                if (tcSetup.SelectedItem == tiSettings)
                {
                    Settings_CheckSSOKey();
                    SetupWindow_EnableDisableButtons();
                }
            }
        }

        private void TcSetup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetupWindow_EnableDisableButtons();
        }

        /// <summary>
        /// Validates the typed key and stores an SSO key in AppConfig.ssoKey. It either accepts a
        /// key already in GUID form or exchanges the typed key with the server at the "xkey"
        /// endpoint. Returns false and shows a message on failure.
        /// </summary>
        private bool SignOn_xKeys()
        {
            Cursor cursor = base.Cursor;
            laPassKeyError.Content = "";
            tbPassKey.Text = tbPassKey.Text.Trim();
            // At least 4 characters are required, because the challenge below reads the first four
            // characters.
            if (tbPassKey.Text.Length < 4)
            {
                laPassKeyError.Content = "Please Enter Your Key";
                return false;
            }
            // A key starting with 8 hex digits, a dash and 4 hex digits counts as an SSO key
            // already, so the server call is skipped.
            if (Regex.Match(tbPassKey.Text, "^[0-9,A-F]{8}-[0-9,A-F]{4}", RegexOptions.IgnoreCase).Success)
            {
                AppConfig.ssoKey = tbPassKey.Text.ToUpper();
                return true;
            }
            laPassKeyError.Content = "Checking Key ...";
            Render();
            string passKey = tbPassKey.Text;
            // Packs the low 6 bits of each of the first four characters into a 24-bit value, first
            // character lowest. For example, "AAAA" gives 1 + 64 + 4096 + 262144 = 266305, since
            // 'A' & 0x3F is 1.
            int challenge = (passKey[0] & 0x3F) + ((passKey[1] & 0x3F) << 6) + ((passKey[2] & 0x3F) << 12) + ((passKey[3] & 0x3F) << 18);
            challenge ^= 0x5200;
            Logger.Log('i', "xkey  " + AppConfig.oauth2BaseAddress);

            Dictionary<string, string> passKeyForm = new Dictionary<string, string>{
                { "pass_key", passKey },
                { "pass_challenge", Convert.ToString(challenge) }
            };
            challenge ^= 4456448 ;
            // Replaces the challenge set in the initializer. The value sent is the packed value
            // XORed with 0x5200, 4456448 and 0x49 in turn.
            passKeyForm["pass_challenge"] = Convert.ToString(challenge ^ 0x49);

            Cursor = Cursors.Wait;
            HttpHelper.CurlResponse curlResponse = HttpHelper.Curl(new HttpHelper.CurlOpts
            {
                BaseAddress = AppConfig.oauth2BaseAddress,
                Url = "xkey",
                Method = "post",
                BodyForm = passKeyForm
            });
            Cursor = cursor;
            if (curlResponse.Error)
            {
                if (curlResponse.StatusCode == 401)
                {
                    laPassKeyError.Content = "Invalid/Unknown Key OR sidebar/appbar not enabled";
                }
                else if (curlResponse.StatusCode == 429)
                {
                    laPassKeyError.Content = "ERROR - Your IP Is Blocked, too-many failures, Try again later ..";
                }
                else if (curlResponse.StatusCode == 412)
                {
                    laPassKeyError.Content = "ERROR - Your Key is too simple, Please change your ZalsaTia Key";
                }
                else
                {
                    laPassKeyError.Content = "ERROR " + Convert.ToString(curlResponse.StatusCode) + " - " + curlResponse.ResponseText;
                }
                return false;
            }
            Logger.Log('i', "ZalsaTia_xKeys.xkey,RESPONSE " + Convert.ToString(curlResponse.StatusCode) + " - " + curlResponse.ResponseText);
            laPassKeyError.Content = "";
            // On success the response body itself becomes the SSO key, which Settings_CheckSSOKey
            // then checks.
            AppConfig.ssoKey = curlResponse.ResponseText;
            return true;
        }

        /// <summary>
        /// Requests an OAuth2 token for AppConfig.ssoKey and shows the client and user names, or
        /// "Unknown" with the error. Also replaces oauth2, which sets whether Next is enabled on
        /// Settings.
        /// </summary>
        private bool Settings_CheckSSOKey()
        {
            Cursor cursor = base.Cursor;
            // A key under 8 characters is rejected before the Substring(0, 8) calls below.
            if (AppConfig.ssoKey.Length < 8)
            {
                laSsoKeyError.Content = "Blank SSO Key";
                return false;
            }
            laSsoKeyError.Content = "";
            tbSsoKeyNNNN.Text = AppConfig.ssoKey.Substring(0, 8);
            tbClientName.Text = "";
            tbUsername.Text = "";
            laSsoKeyError.Content = "Checking Sign-On GUID ...";
            Render();
            Cursor = Cursors.Wait;
            oauth2 = AppConfig.GetOauth2Token();
            Cursor = cursor;
            if (!string.IsNullOrEmpty(oauth2.Error))
            {
                laSsoKeyError.Content = "ERROR - \"" + oauth2.Error + "\" - " + AppConfig.ssoKey.Substring(0, 8) + "...";
                tbClientName.Text = "Unknown";
                tbUsername.Text = "Unknown";

                return false;
            }
            laSsoKeyError.Content = "";
            tbSsoKeyNNNN.Text = AppConfig.ssoKey.Substring(0, 8);
            tbClientName.Text = oauth2.ClientName;
            tbUsername.Text = oauth2.Username;
            // Started with /UPDATE as the first argument, a good key moves straight into
            // installing, with no click needed.
            if (AppConfig.args != null && AppConfig.args.Length != 0 && AppConfig.args[0].Equals("/UPDATE"))
            {
                SetupAppBar();
            }
            return true;
        }

        /// <summary>
        /// Both buttons are disabled first so a second click cannot start another step while this
        /// one blocks.
        /// </summary>
        private void BuNext_Click(object sender, RoutedEventArgs e)
        {
            buNext.IsEnabled = false;
            buBack.IsEnabled = false;
            if (tcSetup.SelectedItem == tiSignOn)
            {
                if (!SignOn_xKeys())
                {
                    SetupWindow_EnableDisableButtons();
                    return;
                }
                // The switch to Settings happens even if the check fails. The Settings tab then
                // shows the error and keeps Next disabled.
                Settings_CheckSSOKey();
                tcSetup.SelectedItem = tiSettings;
            }
            else if (tcSetup.SelectedItem == tiSettings)
            {
                SetupAppBar();
            }
            else if (tcSetup.SelectedItem == tiComplete)
            {
                Close();
            }
            else
            {
                tcSetup.SelectedIndex++;
            }
        }

        /// <summary>
        /// Back is visible only on the Settings tab, and it moves one tab left.
        /// </summary>
        private void BuBack_Click(object sender, RoutedEventArgs e)
        {
            tcSetup.SelectedItem = tcSetup.Items[tcSetup.SelectedIndex - 1];
            Render();
            SetupWindow_EnableDisableButtons();
        }

        private void BuCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TbKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            laPassKeyError.Content = "";
        }

        private void TiSignOn_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Walks all top-level windows and sends WM_CLOSE to each Windows Forms window owned by a
        /// process named exactly SIDEBAR.
        /// </summary>
        public void LegacySidebarClose()
        {
            int OnEnumTopWindow(IntPtr hWin, IntPtr lParam)
            {
                StringBuilder className = new StringBuilder(255);
                Interop.GetClassName(hWin, className, className.Capacity);
                // The class name must be longer than the prefix, so a name equal to the bare
                // prefix is skipped.
                if (className.Length > "WindowsForms10.Window".Length && className.ToString().StartsWith("WindowsForms10.Window"))
                {
                    int lpdwProcessId = 0;
                    Interop.GetWindowThreadProcessId(hWin, out lpdwProcessId);
                    if (lpdwProcessId != 0)
                    {
                        // GetProcessById throws if the process has already exited. The exception
                        // is swallowed so enumeration goes on.
                        try
                        {
                            Process process = Process.GetProcessById(lpdwProcessId);
                            if (process != null && process.ProcessName.Equals("SIDEBAR"))
                            {
                                // 16 = #define WM_CLOSE                0x0010
                                Interop.SendMessage(hWin, 16, IntPtr.Zero, null);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                // Returning nonzero tells EnumWindows to keep going through every window.
                return 1;
            }
            Interop.EnumWindows(OnEnumTopWindow, IntPtr.Zero);

        }

        /// <summary>
        /// Deletes Sidebar.lnk from the given folder. If one was there, it also deletes the same
        /// relative shortcut in every profile under the Users folder.
        /// </summary>
        public void LegacySidebarShortcutsDelete(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return;
            }
            Logger.Log('i', "Check Legacy " + folder);
            string shortcutPath = Path.Combine(folder, "Sidebar.lnk");
            if (File.Exists(shortcutPath))
            {
                Logger.Log('i', "File.Delete " + shortcutPath);
                File.Delete(shortcutPath);
                int usersIndex = folder.IndexOf("\\Users\\");
                if (usersIndex > 0)
                {
                    string usersFolder = folder.Substring(0, usersIndex + 6);
                    string profileSubfolder = folder.Substring(usersIndex + 7);
                    int slashIndex = profileSubfolder.IndexOf("\\");
                    if (slashIndex >= 0)
                    {
                        profileSubfolder = profileSubfolder.Substring(slashIndex + 1);
                    }
                    string[] profileFolders = System.IO.Directory.GetDirectories(usersFolder);
                    foreach (string profileFolder in profileFolders)
                    {
                        shortcutPath = Path.Combine(profileFolder, profileSubfolder, "Sidebar.lnk");
                        if (File.Exists(shortcutPath))
                        {
                            Logger.Log('i', "File.Delete (other lnk) " + shortcutPath);
                            File.Delete(shortcutPath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The start-on-startup checkbox decides whether the all-users Startup shortcut is created
        /// or removed. The all-users Desktop shortcut is always created. Legacy per-user shortcuts
        /// are then deleted and any running legacy sidebar is closed.
        /// </summary>
        public void AppShortcutsCreateAll()
        {
            if (ckStartOnStartup.IsChecked == true)
            {
                AppUpdater.AppShortcutCreate(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup));
            }
            else
            {
                AppUpdater.AppShortcutDelete(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup));
            }
            AppUpdater.AppShortcutCreate(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
            LegacySidebarShortcutsDelete(Environment.GetFolderPath(Environment.SpecialFolder.Startup));
            LegacySidebarShortcutsDelete(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            LegacySidebarClose();
        }

        /// <summary>
        /// Grants Authenticated Users read and execute in two rules. The first covers only the
        /// folder itself; the second is inherit-only and applies to subfolders and files. A failure
        /// to apply them is shown as a warning and setup continues.
        /// </summary>
        private void SetReadAndExecuteFolder(string folder)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(folder);
            DirectorySecurity accessControl = directoryInfo.GetAccessControl();
            SecurityIdentifier identity = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            FileSystemAccessRule folderRule = new FileSystemAccessRule(identity, FileSystemRights.ReadAndExecute, InheritanceFlags.None, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
            FileSystemAccessRule inheritedRule = new FileSystemAccessRule(identity, FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);
            accessControl.AddAccessRule(folderRule);
            accessControl.AddAccessRule(inheritedRule);
            try
            {
                directoryInfo.SetAccessControl(accessControl);
            }
            catch (Exception exception)
            {
                MessageBox.Show("WARNING: Cannot Set Permissions for  " + folder + " - " + exception.Message, "Application Bar");
            }
        }

        /// <summary>
        /// Installs into the chosen folder and returns true when it reaches the Complete tab. The
        /// Updating tab is shown first so the console log can be seen. The folder is created,
        /// permissions are set and it becomes the current directory before the checkbox values are
        /// saved with AppConfig.Save.
        /// </summary>
        private bool SetupAppBar()
        {
            laSetupError.Content = "";
            Cursor cursor = base.Cursor;
            tcSetup.SelectedItem = tiUpdating;
            Render();
            System.IO.Directory.CreateDirectory(tbFolder.Text);
            SetReadAndExecuteFolder(tbFolder.Text);
            System.IO.Directory.SetCurrentDirectory(tbFolder.Text);
            AppConfig.withoutSHAppBar = ckWithoutSHAppBar.IsChecked == true;
            AppConfig.useIExplorer = ckUseIExplorer.IsChecked == true;
            AppConfig.Save();
            Cursor = Cursors.Wait;
            try
            {
                Cursor = cursor;
                AppUpdater updater = new AppUpdater();
                // The returned count is treated as the number of files downloaded, so zero means
                // nothing changed.
                int downloadedCount = updater.Update(true);
                Render();
                // Blocks the UI thread for two seconds so the final log lines stay visible before
                // the result is shown.
                Thread.Sleep(2000);
                
                laSetupError.Content = "Application Updated";
                if (downloadedCount == 0)
                {
                    laSetupError.Content = "(Your Application is already up to date)";
                }

                AppShortcutsCreateAll();

            } catch (Exception ex)
            {
                Cursor = cursor;
                laSetupError.Content = ex.Message;
                Logger.Log('e', ex.Message);
                return false;
            }


            tcSetup.SelectedItem = tiComplete;
            SetupWindow_EnableDisableButtons();
            Render();
            return true;


        }


        /// <summary>
        /// Ctrl plus a click on the bottom panel closes any legacy sidebar, shows the tab headers
        /// again and opens the Updating tab with its console.
        /// </summary>
        private void PaBottom_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                LegacySidebarClose();
                Style style = new Style();
                style.Setters.Add(new Setter(Control.VisibilityProperty, Visibility.Visible));
                tcSetup.ItemContainerStyle = style;
                tcSetup.SelectedItem = tiUpdating;
            }
        }

        /// <summary>
        /// Launches the WebView2 bootstrapper through the shell from the current directory. The
        /// button is hidden first, so it is not offered again even if the launch fails.
        /// </summary>
        private void BuInstallWebView2_Click(object sender, RoutedEventArgs e)
        {
            buInstallWebView2.Visibility = Visibility.Hidden;
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo(SetupWindow.WEBVIEW2_BOOTSTRAPPER);
            process.StartInfo.WorkingDirectory = System.IO.Directory.GetCurrentDirectory();
            process.StartInfo.UseShellExecute = true;
            try
            {
                process.Start();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("EXCEPTION When Starting .\\MicrosoftEdgeWebview2Setup.exe " + ex.Message);
            }
        }
    }
}

/*
 * Holds the application bar's settings as public static properties and constants. The static
 * constructor fills them with defaults, Load then overrides them from the appbar.config XML file,
 * and Save writes a small subset back. Load and ConsoleWriteLine find settings by reflecting over
 * the public static properties, so a config key takes effect only when it exactly equals a
 * property name. The ssoKey is kept as a plain GUID string in memory and base64-encoded on disk
 * through GuidEncode and GuidDecode. GetOauth2Token, GetDownloadUrl and IsUpdateRequired call the
 * server through HttpHelper.Curl, using addresses that Load may have replaced.
 */
using System.Net;
using System.Text;
using System.Windows;
using System;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Linq;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Xml;
using Microsoft.Win32;
using System.Net.Http;

namespace ValtaFen
{
    public class AppConfig
    {
        public const string CLIENT_CONFIG_FILENAME = "appbar.config";

        /// <summary>
        /// Shared random source, used to pick the fallback token expiry in GetOauth2Token.
        /// </summary>
        public static Random Rand = new Random();

        /// <summary>
        /// Public static properties like this one are what Load and ConsoleWriteLine reflect over;
        /// the constants and static fields in this class are not properties, so the config file
        /// cannot override them.
        /// </summary>
        public static string[] args { get; set; }

        public static string environment { get; set; }
        /// <summary>
        /// When Load leaves this non-empty, it is copied into HttpHelper.HttpWebProxy.
        /// </summary>
        public static string httpWebProxy { get; set; }

        public static string oauth2BaseAddress { get; set; }

        public static string oauth2ClientId { get; set; }

        public static string ssoKey { get; set; }

        public static string appbarHostBaseAddress { get; set; }

        public static string appbarUrl { get; set; }

        public static bool withoutSHAppBar { get; set; }

        public static bool useIExplorer { get; set; }

        public static string connectionString { get; set; }
        public static string sendKeys { get; set; }

        public const string COUNTRY_CODE = "AU";

        /// <summary>
        /// base address of host - used for auth and downloads
        /// </summary>
        public const string DEFAULT_APPBAR_HOST_BASEADDRESS = "https://interop.example/";

        /// <summary>
        /// folder path relative to host
        /// downloads/ValtaFen/public-au
        /// </summary>
        public const string DEFAULT_APPBAR_DOWNLOADS_URL = "downloads/ValtaFen/public-au";

        /// <summary>
        /// AppBar URL relative to appbarHostBaseAddress
        /// appbar/appbarv3.cshtml?KEY={SsoKey}&UID={UserID}&PID={PatientID}&NHI={PatientNHI}&CNM={ComputerName}&ABV={Version}
        /// </summary>
        public const string DEFAULT_APPBAR_URL = "appbar/appbarv3.cshtml?KEY={SsoKey}&UID={UserID}&PID={PatientID}&NHI={PatientNHI}&CNM={ComputerName}&ABV={Version}";

        /// <summary>
        /// base address of oauth2 auth service
        /// equal to appbarHostBaseAddress + OAUTH2_BASEURL
        /// </summary>
        public const string OAUTH2_BASEURL = "api/oauth2/";

        /// <summary>
        /// static oauth2 client_id
        /// </summary>
        public const string DEFAULT_OAUTH2_CLIENTID = "YOUR_OAUTH2_CLIENT_ID";

        public const string MAIN_APP_NAME = "ValtaFen";

        /// <summary>
        /// AppBar/Setup/Updater major.minor version
        /// </summary>
        public static string MAIN_APP_VERSION = "0.0";

        public const string MAIN_APP_DESCRIPTION = "Application Bar";

        public const string MAIN_APP_CLASS_STARTSWITH = "HwndWrapper[ValtaFen.exe";

        public const string SETUP_APP_NAME = "CyneVel";

        public const string AUTO_UPDATE_APP_NAME = "ValtaFenUpdate";

        /// <summary>
        /// the "professional" folder name - used to be ZalsaTia
        /// </summary>
        public static string PROGRAM_FOLDER_NAME = "GHC";

        /// <summary>
        /// the folder where the MANIFEST.txt is created when files are downloaded
        /// </summary>
        public const string PROGRAM_FOLDER_NAME_ZALSATIA = "ZalsaTia";

        /// <summary>
        /// url of MANIFEST.txt download url - appbarHostBaseAddress + PROGRAM_FOLDER_NAME + MANIFEST_FILE_URL
        /// </summary>
        public const string MANIFEST_FILE_URL = "MANIFEST.txt";

        /// <summary>
        /// url of MANIFEST.iat download url - appbarHostBaseAddress + PROGRAM_FOLDER_NAME + MANIFEST_IAT_FILENAME
        /// </summary>
        public const string MANIFEST_IAT_FILENAME = "MANIFEST.iat";

        /// <summary>
        /// url of error file download url - appbarHostBaseAddress + PROGRAM_FOLDER_NAME + APPBAR.
        /// </summary>
        public const string APPBAR_ERROR_FILE_URL = "appbar-error.html";

        /// <summary>
        /// The default ssoKey DEFAULT_GUID
        /// </summary>
        public const string DEFAULT_GUID = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// Shortcut name for new APPBAR shortcut
        /// </summary>
        public const string APPBAR_SHORTCUT_NAME = "AppBar";

        /// <summary>
        /// Shortcut name for old APPBAR shortcut
        /// </summary>
        public const string APPBAR_SHORTCUT_OLD_NAME = "ZalsaTia - AppBar";

        /// <summary>
        /// XPath of the appSettings element whose add children hold key/value pairs; both Load and
        /// Save look up settings under it.
        /// </summary>
        private const string USER_CONFIG_SETTINGS_PATH = "//configuration/appSettings";


        /// <summary>
        /// A field rather than a property, so the reflection in Load and ConsoleWriteLine does not
        /// see it.
        /// </summary>
        public static Dictionary<string, string> defaults;

        /// <summary>
        /// Runs before the first use of AppConfig and sets the defaults that Load later overrides;
        /// oauth2BaseAddress is built here from the default host and rebuilt in Load.
        /// </summary>
        static AppConfig()
        {
            // MAIN_APP_VERSION : Major.Minor
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            MAIN_APP_VERSION = Convert.ToString(v.Major) + "." + Convert.ToString(v.Minor);

            environment = "production";
            ssoKey = DEFAULT_GUID;
            appbarHostBaseAddress = DEFAULT_APPBAR_HOST_BASEADDRESS;
            appbarUrl = DEFAULT_APPBAR_URL;
            oauth2BaseAddress = appbarHostBaseAddress + OAUTH2_BASEURL;
            oauth2ClientId = DEFAULT_OAUTH2_CLIENTID;
            withoutSHAppBar = false;
            useIExplorer = false;
        }


        /// <summary>
        /// Turns a 36-character GUID string into the 24-character base64 form of its 16 bytes.
        /// Strings shorter than 36 characters or without a hyphen at index 8 come back unchanged,
        /// so an already-encoded value passes through untouched.
        /// </summary>
        public static string GuidEncode(string guid)
        {
            if (guid.Length < 36)
            {
                return guid;
            }
            if (guid[8] != '-')
            {
                return guid;
            }
            try
            {
                Guid p = System.Guid.Parse(guid);
                string base64 = Convert.ToBase64String(p.ToByteArray());
                return base64;
            }
            catch (Exception ex)
            {
                // On parse failure the input is logged and returned as is, so Save still writes a
                // value.
                Logger.Log('e', "AppConfig.GuidEncode Exception " + ex.Message);
                return guid;
            }
        }

        /// <summary>
        /// Inverse of GuidEncode, used by Load on the stored ssoKey. Base64 text contains no
        /// hyphen, so a hyphen at index 8 marks an input that is already a plain GUID.
        /// </summary>
        public static string GuidDecode(string encodedGuid)
        {
            if (encodedGuid.Length > 8 && encodedGuid[8] == '-')
            {
                return encodedGuid;
            }
            try
            {
                // The Guid byte constructor needs exactly 16 bytes; any other decoded length, or
                // invalid base64, lands in the catch block.
                Guid p = new Guid(Convert.FromBase64String(encodedGuid));
                // The result is uppercase, so a GUID that is encoded and then decoded comes back
                // in uppercase whatever its original case.
                return p.ToString().ToUpper();
            }
            catch (Exception ex)
            {
                Logger.Log('i', "AppConfig.GuidDecode Exception " + ex.Message);
                // Undecodable input is cut to 36 characters and uppercased, the length of a plain
                // GUID string.
                if (encodedGuid.Length > 36)
                {
                    encodedGuid = encodedGuid.Substring(0, 36).ToUpper();
                }
                return encodedGuid;
            }
        }

        /// <summary>
        /// Dumps every public static property to the console as name = value. Only Int32 values are
        /// exempt from quoting, so bools appear quoted, e.g. withoutSHAppBar = "False", and nulls
        /// print as null.
        /// </summary>
        public static void ConsoleWriteLine()
        {
            Console.WriteLine("-- ----------------------------------------");
            Console.WriteLine("-- appbar.config");
            Console.WriteLine("-- ----------------------------------------");
            var list = typeof(AppConfig).GetProperties(BindingFlags.Static | BindingFlags.Public);
            foreach (var p in list)
            {
                var val = p.GetValue(typeof(AppConfig));
                if (p.PropertyType != typeof(Int32))
                {
                    if (val != null)
                    {
                        val = "\"" + val.ToString() + "\"";
                    }
                }
                if (val == null)
                {
                    val = "null";
                }
                Console.WriteLine("{0} = {1}", p.Name, val.ToString());
            }
            Console.WriteLine("-- ----------------------------------------");
        }


        /// <summary>
        /// Get values from client config file
        /// </summary>
        public static void Load()
        {
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                // The file name is relative, so it is resolved against the current working
                // directory.
                xmlDoc.Load(CLIENT_CONFIG_FILENAME);
            }
            catch (Exception)
            {
                // A missing or malformed file leaves every value from the static constructor in
                // place, and only the checks after this block run.
                xmlDoc = null;
            }
            if (xmlDoc != null)
            {
                var xmlSettings = xmlDoc.SelectSingleNode(USER_CONFIG_SETTINGS_PATH);
                // Cleared so that, unless the file sets it, the check further down rebuilds it
                // from the appbarHostBaseAddress that the file may have changed.
                oauth2BaseAddress = "";
                var list = typeof(AppConfig).GetProperties(BindingFlags.Static | BindingFlags.Public);
                foreach (var p in list)
                {
                    // Matches an element such as add key="ssoKey"; the key must equal the property
                    // name exactly, including case.
                    var xmlAdd = xmlSettings.SelectSingleNode("add[@key='" + p.Name + "']");
                    if (xmlAdd != null)
                    {
                        string val = xmlAdd.Attributes["value"].Value.ToString();
                        // An empty value attribute is skipped, so the default remains.
                        if (!string.IsNullOrEmpty(val))
                        {
                            if (p.PropertyType == typeof(bool))
                            {
                                // Only the exact lowercase text "true" gives true, which matches
                                // the lowercase form Save writes.
                                p.SetValue(typeof(AppConfig), val.Equals("true"));
                            }
                            else if (p.PropertyType == typeof(Int32))
                            {
                                p.SetValue(typeof(AppConfig), Convert.ToInt32(val));
                            }
                            else
                            {
                                if (p.Name.Equals("ssoKey"))
                                {
                                    // Save stores ssoKey base64-encoded, so it is decoded back to
                                    // GUID form here.
                                    val = GuidDecode(val);
                                }
                                p.SetValue(typeof(AppConfig), val);
                            }
                        }
                    }
                }
            }

            // check ssoKey
            if (string.IsNullOrEmpty(ssoKey))
            {
                // Covers a null or empty ssoKey so that later string use, such as the Substring
                // calls in Save, has a value.
                ssoKey = DEFAULT_GUID;
            }

            // set HttpHelper.WebRequest Proxy
            if (!string.IsNullOrEmpty(httpWebProxy))
            {
                HttpHelper.HttpWebProxy = httpWebProxy;
            }

            // check config

            // make sure appbarHostBaseAddress has a trailing slash
            if (!appbarHostBaseAddress.EndsWith("/"))
            {
                appbarHostBaseAddress += "/";
            }
            // if oauth2BaseAddress is empty default to appbarHostBaseAddress + OAUTH2_BASEURL
            if (string.IsNullOrEmpty(oauth2BaseAddress))
            {
                oauth2BaseAddress = appbarHostBaseAddress + OAUTH2_BASEURL;
            }
            // make sure oauth2BaseAddress has a trailing slash
            if (!oauth2BaseAddress.EndsWith("/"))
            {
                oauth2BaseAddress += "/";
            }
        }

        /// <summary>
        /// Writes only ssoKey, ssoKeyHint, withoutSHAppBar and useIExplorer into the file; any
        /// other add elements already there are kept as loaded.
        /// </summary>
        public static void Save()
        {
            // Load the configuration file.
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(CLIENT_CONFIG_FILENAME);
            }
            catch (Exception)
            {
                // When the file cannot be loaded, an empty configuration skeleton is created and
                // written to disk at once, so the appSettings node exists for the lookups below.
                string xmlText = "<configuration>";
                xmlText += "<appSettings></appSettings>";
                xmlText += "</configuration>";
                Console.WriteLine("xmlText " + xmlText);
                xmlDoc.LoadXml(xmlText);
                // save
                xmlDoc.Save(CLIENT_CONFIG_FILENAME);
            }
            var xmlSettings = xmlDoc.SelectSingleNode(USER_CONFIG_SETTINGS_PATH);

            // save ssoKey
            SaveKeyValue("ssoKey", GuidEncode(ssoKey));
            // save ssoKeyHint
            if (ssoKey.Length >= 8)
            {
                // The hint holds the first 8 characters of the plain GUID. No property has that
                // name, so Load ignores it.
                SaveKeyValue("ssoKeyHint", ssoKey.Substring(0, 8));
            }

            // Convert.ToString gives "True" or "False"; lowercasing yields the "true" that Load
            // checks for.
            SaveKeyValue("withoutSHAppBar", Convert.ToString(withoutSHAppBar).ToLower());
            SaveKeyValue("useIExplorer", Convert.ToString(useIExplorer).ToLower());

            // save
            xmlDoc.Save(CLIENT_CONFIG_FILENAME);
            Logger.Log('i', "AppConfig.Save " + ssoKey.Substring(0, 8));

            // Local function that captures xmlDoc and xmlSettings; it is callable above its
            // declaration. It updates an existing add element, or creates one with key and value
            // attributes when the key is absent.
            void SaveKeyValue(string propKey, string propValue)
            {
                var xmlAdd = xmlSettings.SelectSingleNode("add[@key='" + propKey + "']");
                if (xmlAdd == null)
                {
                    xmlAdd = xmlDoc.CreateElement("add");
                    xmlSettings.AppendChild(xmlAdd);
                    xmlAdd.Attributes.Append(xmlDoc.CreateAttribute("key"));
                    xmlAdd.Attributes.Append(xmlDoc.CreateAttribute("value"));
                    xmlAdd.Attributes["key"].Value = propKey;
                }
                xmlAdd.Attributes["value"].Value = propValue;
            }
        }



        /// <summary>
        /// Result of GetOauth2Token. Error stays null on success; otherwise it holds the message
        /// while the other fields keep the values set so far.
        /// </summary>
        public class Oauth2TokenResponse
        {
            public string Error { get; set; }
            public string ClientCode { get; set; } = "";
            public string Username { get; set; } = "";
            public string Token { get; set; } = "";
            public DateTime ExpiryDT { get; set; } = new DateTime(2000, 1, 1);
            public string ClientName { get; set; } = "";
        }

        /// <summary>
        /// Posts the sso_key grant to the token endpoint, then calls the info endpoint with the
        /// bearer token to fill in client and user details. Each failure returns early with Error
        /// set, so callers must check Error before using Token.
        /// </summary>
        public static Oauth2TokenResponse GetOauth2Token()
        {
            var resp = new Oauth2TokenResponse();
            resp.Token = "";
            resp.Username = "unknown";
            resp.ClientCode = "UNKN";
            resp.ClientName = "Unknown";
            // The fallback expiry is 17 to 33 minutes ahead, because Next(17) yields 0 to 16. It
            // also applies when an error is returned.
            resp.ExpiryDT = DateTime.Now.AddMinutes(17 + AppConfig.Rand.Next(17));
            resp.Error = null;

            Dictionary<string, object> tokenRequest = new Dictionary<string, object>() {
                { "grant_type", "sso_key" },
                { "sso_key", ssoKey },
                { "client_id", oauth2ClientId },
            };
            var r = HttpHelper.Curl(new HttpHelper.CurlOpts()
            {
                BaseAddress = oauth2BaseAddress,
                Url = "token",
                Method = "post",
                BodyJson = tokenRequest,
            });
            if (r.Error)
            {
                resp.Error = "ERROR " + Convert.ToString(r.StatusCode) + " - " + r.ResponseText;
                if (r.ResponseJson != null && r.ResponseJson.ContainsKey("error_description"))
                {
                    // The server's error_description, when present, replaces the generic
                    // status-and-body message.
                    resp.Error = r.ResponseJson["error_description"];
                }
                Logger.Log('e', "oauth2 token ERROR " + resp.Error);
                return resp;
            }

            if (r.ResponseJson.ContainsKey("client_code"))
            {
                resp.ClientCode = r.ResponseJson["client_code"];
            }
            resp.Token = r.ResponseJson["access_token"];
            var expiresIn = Convert.ToInt32(r.ResponseJson["expires_in"]);
            // Expiry is moved 900 seconds earlier than the server's figure, e.g. expires_in 3600
            // gives 2700 seconds (45 minutes); values of 900 or less are used unchanged.
            if (expiresIn > 900)
            {
                expiresIn -= 900;
            }
            resp.ExpiryDT = DateTime.Now.AddSeconds(expiresIn);

            // A failure here returns the token and expiry already set, with the Username,
            // ClientCode and ClientName defaults still in place.
            r = HttpHelper.Curl(new HttpHelper.CurlOpts()
            {
                BaseAddress = oauth2BaseAddress,
                Url = "info",
                Method = "get",
                Authorization = "Bearer " + resp.Token,
            });
            if (r.Error)
            {
                resp.Error = "CLIENT: " + Convert.ToString(r.StatusCode) + " - " + r.ResponseText;
                Logger.Log('e', "oauth2 info ERROR " + resp.Error);
                return resp;
            }

            // extract values from info response
            if (r.ResponseJson.ContainsKey("client_code"))
            {
                // A client_code from the info response overrides the one from the token response.
                resp.ClientCode = r.ResponseJson["client_code"];
            }
            if (r.ResponseJson.ContainsKey("client_name"))
            {
                resp.ClientName = r.ResponseJson["client_name"];
            }
            if (r.ResponseJson.ContainsKey("email"))
            {
                resp.Username = r.ResponseJson["email"];
            }
            // ensure resp.ClientName is not null
            if (resp.ClientName == null)
            {
                resp.ClientName = "";
            }

            // ensure resp.Username is not null
            if (resp.Username == null)
            {
                resp.Username = "";
            }

            // massage Username from email (chop @ and everything after)
            var ndx = resp.Username.IndexOf('@');
            // Keeps the part before '@', e.g. "jo@host" becomes "jo"; ndx must be above 0, so a
            // leading '@' leaves the name unchanged.
            if (ndx > 0)
            {
                resp.Username = resp.Username.Substring(0, ndx);
            }
            return resp;
        }


        /// <summary>
        /// Get download folder from webserver config ssoKey/config/APPBAR_DOWNLOAD
        /// </summary>
        /// <returns></returns>
        public static string GetDownloadUrl()
        {
            // use Client Config API
            string url = "";
            // The request path starts with "../" and is relative to oauth2BaseAddress, and it
            // embeds the plain ssoKey.
            var r = HttpHelper.Curl(new HttpHelper.CurlOpts()
            {
                BaseAddress = oauth2BaseAddress,
                Url = "../client/" + ssoKey + "/config/APPBAR_DOWNLOAD",
                Accept = "text/plain"
            });
            if (r.Error)
            {
                Logger.Log('e', "GetDownloadUrl - ERROR " + Convert.ToString(r.StatusCode));
            }
            else
            {
                url = r.ResponseText;
            }
            // A failed request or an empty body both fall back to the built-in downloads folder.
            if (string.IsNullOrEmpty(url))
            {
                url = DEFAULT_APPBAR_DOWNLOADS_URL;
            }

            Logger.Log('i', "DOWNLOAD URL \"" + url + "\"");
            return url;
        }


        /// <summary>
        /// Get Last-modified from MANIFEST.txt headers and compare to the local MANIFEST.iat
        /// </summary>
        /// <returns></returns>
        public static bool IsUpdateRequired()
        {
            // Sends a HEAD request for MANIFEST.txt under the folder from GetDownloadUrl, so two
            // network calls are made in sequence.
            var curlOpts = new HttpHelper.CurlOpts()
            {
                Method = "head",
                BaseAddress = AppConfig.appbarHostBaseAddress,
                Url = GetDownloadUrl() + "/" + AppConfig.MANIFEST_FILE_URL,
            };
            var r = HttpHelper.Curl(curlOpts);
            if (r.Error)
            {
                Logger.Log('i', "IsUpdateRequired GetNCheckManifest " + curlOpts.BaseAddress + curlOpts.Url + " " + Convert.ToString(r.StatusCode) + " " + r.ResponseText);
                // An unreachable or failing server is reported as no update needed.
                return false;
            }

            // read iat file
            var lmGmt = r.LastModified.ToString("s").Substring(0, 16);
            if (File.Exists(AppConfig.MANIFEST_IAT_FILENAME))
            {
                string iatLastModified = File.ReadAllText(AppConfig.MANIFEST_IAT_FILENAME, Encoding.ASCII);
                // The whole file text must equal that 16-character string exactly; any extra
                // character, such as a trailing newline, counts as a change.
                if (lmGmt.Equals(iatLastModified))
                {
                    Logger.Log('i', "IsUpdateRequired - NOT REQUIRED");
                    return false;
                }
            }
            // A missing MANIFEST.iat file also lands here, so a first run always reports an
            // update.
            Logger.Log('i', "IsUpdateRequired - UPDATE REQUIRED");
            return true;
        }


        /// <summary>
        /// Checks the "pv" registry value, looking under the WOW6432Node key first and then the
        /// plain key. Anything other than a non-empty string counts as not installed.
        /// </summary>
        public static bool IsWebView2Installed()
        {
            // https://docs.microsoft.com/en-us/microsoft-edge/webview2/concepts/distribution?tabs=dotnetcsharp
            // Checking for an installed runtime at the client level
            var pv = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", "pv", null);
            if (pv == null)
            {
                pv = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", "pv", null);
            }
            if (pv == null)
            {
                return false;
            }
            if (!(pv is string))
            {
                return false;
            }
            return ((string)pv).Length > 0;
        }

        /// <summary>
        /// Check if the Shell Shortcut to AppBar exists in folder location requested
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        public static bool AppShortcutExists(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return false;
            }

            // The new shortcut name is checked first, then the old one; either file being present
            // gives true.
            string filename = Path.Combine(folder, APPBAR_SHORTCUT_NAME + ".lnk");
            if (!File.Exists(filename))
            {
                filename = Path.Combine(folder, APPBAR_SHORTCUT_OLD_NAME + ".lnk");
            }
            return File.Exists(filename);
        }
    }
}

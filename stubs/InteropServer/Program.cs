// STAND-IN: not the real interop server (AppConfig.DEFAULT_APPBAR_HOST_BASEADDRESS, https://interop.example/),
// which can't be had here. A small HttpListener server on localhost that answers the calls CyneVel makes:
// the OAuth2 sign-on API (api/oauth2/xkey, token, info), the client configuration API
// (api/client/<ssoKey>/config/APPBAR_DOWNLOAD) and the downloads (downloads/..., MANIFEST.txt computed from the files).
// Every answer is computed from its data folder (clients.txt, downloads/) and the request.
// Usage: InteropServer.exe [port, default 8088] [data folder, default its own data/]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace InteropServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? Convert.ToInt32(args[0]) : 8088;
            string dataFolder = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            Start(port, dataFolder);
            Console.WriteLine("InteropServer (stand-in) on http://localhost:" + port + "/ with data " + dataFolder);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Start serving dataFolder on localhost:port in a background thread; Stop() the listener to end it
        /// </summary>
        public static HttpListener Start(int port, string dataFolder)
        {
            var server = new Server(dataFolder);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            var thread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        server.Handle(listener.GetContext());
                    }
                    catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                    {
                        return;
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }
    }

    public class Server
    {
        private class Client
        {
            public string PassKey, SsoKey, Code, Name, Email, DownloadFolder;
        }

        private class Reply
        {
            public int Status = 200;
            public string ContentType = "text/plain";
            public byte[] Body = new byte[0];
            public DateTime? LastModified;
        }

        private readonly string dataFolder;
        private readonly List<Client> clients = new List<Client>();
        private readonly ConcurrentDictionary<string, Client> tokens = new ConcurrentDictionary<string, Client>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public Server(string dataFolder)
        {
            this.dataFolder = dataFolder;
            foreach (string line in File.ReadAllLines(Path.Combine(dataFolder, "clients.txt")))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] f = line.Split('|');
                clients.Add(new Client { PassKey = f[0], SsoKey = f[1], Code = f[2], Name = f[3], Email = f[4], DownloadFolder = f[5] });
            }
        }

        public void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = Uri.UnescapeDataString(req.Url.AbsolutePath).TrimStart('/');
            Reply reply;
            try
            {
                reply = Route(req, path);
            }
            catch (Exception ex)
            {
                reply = Text(400, ex.Message);
            }
            Console.WriteLine(req.HttpMethod + " /" + path + " " + reply.Status);

            var rsp = ctx.Response;
            rsp.StatusCode = reply.Status;
            rsp.ContentType = reply.ContentType;
            if (reply.LastModified.HasValue)
            {
                rsp.AddHeader("Last-Modified", reply.LastModified.Value.ToString("R"));
            }
            rsp.ContentLength64 = reply.Body.Length;
            if (req.HttpMethod != "HEAD")
            {
                rsp.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            }
            rsp.Close();
        }

        private Reply Route(HttpListenerRequest req, string path)
        {
            string method = req.HttpMethod;
            if (method == "POST" && path == "api/oauth2/xkey")
            {
                return XKey(HttpUtility.ParseQueryString(ReadBody(req)));
            }
            if (method == "POST" && path == "api/oauth2/token")
            {
                return Token(json.Deserialize<Dictionary<string, object>>(ReadBody(req)));
            }
            if (method == "GET" && path == "api/oauth2/info")
            {
                return Info(req.Headers["Authorization"]);
            }
            string[] parts = path.Split('/');
            if (method == "GET" && parts.Length == 5 && parts[0] == "api" && parts[1] == "client" && parts[3] == "config" && parts[4] == "APPBAR_DOWNLOAD")
            {
                var client = clients.FirstOrDefault(c => c.SsoKey.Equals(parts[2], StringComparison.OrdinalIgnoreCase));
                if (client == null || client.DownloadFolder.Length == 0)
                {
                    return Text(404, "no APPBAR_DOWNLOAD for this client");
                }
                return Text(200, client.DownloadFolder);
            }
            if ((method == "GET" || method == "HEAD") && parts[0] == "downloads")
            {
                return Download(path);
            }
            return Text(404, "not found");
        }

        /// <summary>
        /// pass key + challenge (as the setup's SignOn_xKeys computes it) to the client's SSO key
        /// </summary>
        private Reply XKey(System.Collections.Specialized.NameValueCollection form)
        {
            string passKey = form["pass_key"] ?? "";
            var client = clients.FirstOrDefault(c => c.PassKey == passKey);
            if (client == null || passKey.Length < 4)
            {
                return Text(401, "unknown key");
            }
            int num = (passKey[0] & 0x3F) + ((passKey[1] & 0x3F) << 6) + ((passKey[2] & 0x3F) << 12) + ((passKey[3] & 0x3F) << 18);
            num = num ^ 0x5200 ^ 4456448 ^ 0x49;
            if (form["pass_challenge"] != Convert.ToString(num))
            {
                return Text(401, "wrong challenge");
            }
            return Text(200, client.SsoKey);
        }

        private Reply Token(Dictionary<string, object> body)
        {
            string ssoKey = body.ContainsKey("sso_key") ? Convert.ToString(body["sso_key"]) : "";
            var client = clients.FirstOrDefault(c => c.SsoKey.Equals(ssoKey, StringComparison.OrdinalIgnoreCase));
            if (client == null)
            {
                return Json(401, new Dictionary<string, object> { { "error", "invalid_grant" }, { "error_description", "Unknown or disabled SSO key" } });
            }
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            string token = Convert.ToBase64String(bytes);
            tokens[token] = client;
            return Json(200, new Dictionary<string, object> { { "access_token", token }, { "expires_in", 3600 }, { "client_code", client.Code } });
        }

        private Reply Info(string authorization)
        {
            Client client;
            if (authorization == null || !authorization.StartsWith("Bearer ") || !tokens.TryGetValue(authorization.Substring(7), out client))
            {
                return Json(401, new Dictionary<string, object> { { "error", "invalid_token" } });
            }
            return Json(200, new Dictionary<string, object> { { "client_code", client.Code }, { "client_name", client.Name }, { "email", client.Email } });
        }

        /// <summary>
        /// a file under data/downloads, or the MANIFEST.txt of a folder there, computed as md5sum prints it
        /// </summary>
        private Reply Download(string path)
        {
            string local = Path.Combine(dataFolder, path.Replace('/', Path.DirectorySeparatorChar));
            string folder = Path.GetDirectoryName(local);
            if (Path.GetFileName(local) == "MANIFEST.txt" && Directory.Exists(folder))
            {
                var root = new DirectoryInfo(folder);
                var files = root.GetFiles("*", SearchOption.AllDirectories).OrderBy(f => f.FullName, StringComparer.Ordinal).ToList();
                var manifest = new StringBuilder();
                foreach (var file in files)
                {
                    string relative = file.FullName.Substring(root.FullName.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    manifest.Append(Md5(file.FullName) + "  " + relative + "\n");
                }
                var reply = Text(200, manifest.ToString());
                reply.LastModified = files.Select(f => f.LastWriteTimeUtc).DefaultIfEmpty(root.LastWriteTimeUtc).Max();
                return reply;
            }
            if (!File.Exists(local))
            {
                return Text(404, "not found");
            }
            return new Reply { ContentType = "application/octet-stream", Body = File.ReadAllBytes(local), LastModified = File.GetLastWriteTimeUtc(local) };
        }

        private static string Md5(string file)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLower();
            }
        }

        private static string ReadBody(HttpListenerRequest req)
        {
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static Reply Text(int status, string text)
        {
            return new Reply { Status = status, Body = Encoding.UTF8.GetBytes(text) };
        }

        private Reply Json(int status, Dictionary<string, object> value)
        {
            return new Reply { Status = status, ContentType = "application/json", Body = Encoding.UTF8.GetBytes(json.Serialize(value)) };
        }
    }
}

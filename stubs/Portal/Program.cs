// Stand-in for the vendor's portal, which can't be had here: a small HTTP server on 127.0.0.1 that
// answers every call that the app's RemoteEndpointFactory makes, from the account in account.json
// beside it (files/ holds the avatars and update files it names) and the sign-ins it keeps in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace Portal
{
    public class Account
    {
        public string username;
        public string password;
        public string user_id;
        public List<Dictionary<string, object>> profiles;
        public List<Dictionary<string, object>> pause_options;
        public Dictionary<string, object> app_version;
        public string vpn_config;
    }

    public class PortalServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string root;
        readonly string folder = AppDomain.CurrentDomain.BaseDirectory;
        readonly Account account;
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        readonly Dictionary<string, string> signedInProfiles = new Dictionary<string, string>();
        readonly Dictionary<string, long> usage = new Dictionary<string, long>();
        readonly JavaScriptSerializer serializer = new JavaScriptSerializer();

        public PortalServer(int port)
        {
            root = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(root + "/");
            account = serializer.Deserialize<Account>(File.ReadAllText(Path.Combine(folder, "account.json")));
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                using (HttpListenerResponse response = context.Response)
                {
                    try
                    {
                        Answer(context.Request, response);
                    }
                    catch (Exception e)
                    {
                        response.StatusCode = 500;
                        Write(response, new { success = 0, code = 500, message = e.Message });
                    }
                }
            }
        }

        void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "GET")
            {
                string file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(path).TrimStart('/')));
                if (!path.StartsWith("/files/") || !file.StartsWith(Path.Combine(folder, "files")) || !File.Exists(file))
                {
                    response.StatusCode = 404;
                    return;
                }
                byte[] data = File.ReadAllBytes(file);
                response.OutputStream.Write(data, 0, data.Length);
                return;
            }

            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            bool authenticated = tokens.ContainsKey(request.Headers["X-TOKEN"] ?? "") && tokens[request.Headers["X-TOKEN"]] == request.Headers["X-USER-ID"];
            if (path.StartsWith("/api/"))
            {
                Write(response, Api(path.Substring(5), HttpUtility.ParseQueryString(body), authenticated));
            }
            else if (path.StartsWith("/network-manager/dns/device/"))
            {
                Write(response, Device(path.Substring(28), serializer.Deserialize<Dictionary<string, object>>(body), request.Headers["X-DEVICE-ID"], authenticated));
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        object Api(string call, NameValueCollection form, bool authenticated)
        {
            if (call == "login")
            {
                if (form["username"] != account.username || form["password"] != account.password)
                {
                    return Refusal("Invalid username or password.");
                }
                string token = Guid.NewGuid().ToString("N");
                tokens[token] = account.user_id;
                return new { success = 1, token, user_board = new { account.user_id }, profiles = account.profiles.Select(WithAvatarUrl), account.pause_options };
            }
            if (!authenticated)
            {
                return new { success = 0, code = 401, message = "Your session has expired, please sign in again." };
            }

            Dictionary<string, object> profile = account.profiles.FirstOrDefault(p => (string)p["profile_id"] == form["profile_id"]);
            string device = form["device_id"] ?? "";
            switch (call)
            {
                case "passwordCheck":
                    return form["password"] == account.password ? new { success = 1, message = "The password is correct." } : Refusal("Wrong password.");
                case "getAppVersion":
                    return new
                    {
                        success = 1,
                        data = new { version_code = account.app_version["version_code"], force_update = account.app_version["force_update"], description = account.app_version["description"] },
                        path = account.app_version["path"],
                        files = account.app_version["files"]
                    };
                case "uninstallApp":
                    signedInProfiles.Remove(device);
                    return new { success = 1, message = "The device is removed." };
                case "getProfile":
                    if (profile == null)
                    {
                        return Refusal("Profile not found.");
                    }
                    return new { success = 1, profile = WithAvatarUrl(profile), account.pause_options };
                case "signinProfile":
                case "signinProfileRetry":
                    if (profile == null || device == "")
                    {
                        return new { success = 0, code = 404, message = "Profile not found." };
                    }
                    signedInProfiles[device] = form["profile_id"];
                    return new { success = 1, code = 200, message = "The device is signed in to " + profile["title"] + "." };
            }

            bool signedIn = signedInProfiles.ContainsKey(device) && signedInProfiles[device] == form["profile_id"];
            if (!signedIn)
            {
                return Refusal("The device is not signed in to this profile.");
            }
            switch (call)
            {
                case "signoutProfile":
                    signedInProfiles.Remove(device);
                    return new { success = 1, message = "The device is signed out." };
                case "startPauseProtection":
                    if (form["password"] != account.password)
                    {
                        return Refusal("Wrong password.");
                    }
                    return new { success = 1, message = form["minutes"] == null ? "Protection is paused." : "Protection is paused for " + form["minutes"] + " minutes." };
            }
            return Refusal("Unknown call " + call + ".");
        }

        object Device(string call, Dictionary<string, object> json, string deviceHeader, bool authenticated)
        {
            if (call == "endpoint-cfg")
            {
                if (string.IsNullOrEmpty(deviceHeader) || json["did"] == null)
                {
                    return new { code = 400, message = "The device is not identified." };
                }
                return new { code = 200, data = new { content = Convert.ToBase64String(Encoding.UTF8.GetBytes(account.vpn_config)) } };
            }
            if (!authenticated)
            {
                return new { code = 401, message = "Your session has expired, please sign in again." };
            }

            string device = (json["clientId"] ?? "").ToString();
            switch (call)
            {
                case "do-bind":
                    if (!account.profiles.Any(p => p["profile_id"].Equals(json["profileId"])))
                    {
                        return new { code = 404, message = "Profile not found." };
                    }
                    signedInProfiles[device] = (string)json["profileId"];
                    return new { code = 200, message = "The device " + json["name"] + " of " + json["vendor"] + " is bound." };
                case "do-inform":
                    if (!signedInProfiles.ContainsKey(device) || !signedInProfiles[device].Equals(json["appProfileId"]))
                    {
                        return new { code = 403, message = "The device is not signed in to this profile." };
                    }
                    return new { code = 200, message = "Connected as " + json["clientIp"] + " through " + json["serverIp"] + "." };
                case "do-usage-update":
                    usage[device] = (usage.ContainsKey(device) ? usage[device] : 0) + Convert.ToInt64(json["duration"]);
                    return new { code = 200, data = new { total = usage[device] } };
            }
            return new { code = 404, message = "Unknown call " + call + "." };
        }

        Dictionary<string, object> WithAvatarUrl(Dictionary<string, object> profile)
        {
            return new Dictionary<string, object>(profile) { ["avatar"] = root + profile["avatar"] };
        }

        static object Refusal(string message)
        {
            return new { success = 0, message };
        }

        void Write(HttpListenerResponse response, object answer)
        {
            byte[] data = Encoding.UTF8.GetBytes(serializer.Serialize(answer));
            response.ContentType = "application/json";
            response.OutputStream.Write(data, 0, data.Length);
        }
    }

    static class Program
    {
        /// <summary>
        /// Serves on http://127.0.0.1:PORT/ (the argument, 8080 by default) until the process is
        /// stopped.
        /// </summary>
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            new PortalServer(port).Start();
            Console.WriteLine("Portal stand-in on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

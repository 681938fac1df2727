/*
 * Sends the desktop client's requests to a portal whose base address comes from the "portal" app
 * setting, and returns each reply body as a string. Each public method builds a payload and hands
 * it to post, which serializes it as form data or JSON, adds headers, sends a POST and returns the
 * response, which the caller reads as UTF-8. Any exception is logged and turned into a serialized
 * Result instead of being thrown, so callers get a string either way. Calls under the api path
 * send form fields and mark failure with success 0, while calls under the device path send JSON
 * and mark failure with code 101.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace NortaTo
{
    class RemoteEndpointFactory
    {

        /// <summary>
        /// Device-management base address, read once at type initialization, so a later change to
        /// the setting is not seen. If the key is missing, the null setting concatenates as an
        /// empty string and only the path remains.
        /// </summary>
        private static string url = ConfigurationManager.AppSettings["portal"] + "/network-manager/dns/device";
        /// <summary>
        /// Base for the form-encoded api calls; each method appends an action name, so "login"
        /// gives the portal address plus "/api/login".
        /// </summary>
        private static string api_url = ConfigurationManager.AppSettings["portal"] + "/api/";
        /// <summary>
        /// Bare portal address, public, and not read by any method in this class.
        /// </summary>
        public static string update_url = ConfigurationManager.AppSettings["portal"];

        /// <summary>
        /// Passes null headers because login has no token yet; only the two credential fields are
        /// sent.
        /// </summary>
        public static string doLogin(string email, string password)
        {
            try
            {
                NameValueCollection postData = new NameValueCollection();

                postData.Add("username", email);
                postData.Add("password", password);

                // The body is decoded as UTF-8 whatever charset the response declares.
                return new StreamReader(post(api_url + "login", postData, "application/x-www-form-urlencoded", null).GetResponseStream(), Encoding.UTF8).ReadToEnd();
            }
            catch (Exception e)
            {
                // Error path: a Result with success 0 and a message is serialized in place of a
                // reply body, so the caller still gets a string to parse.
                Logger.WriteLog(e);
                Result result = new Result();
                result.success = 0;

                // GetResponse throws WebException for error HTTP statuses as well as for
                // unreachable hosts, so both cases get this connection message.
                if (e is WebException)
                {
                    result.message = "Unable to connect to the remote server, please check your Internet Connection.";
                }
                else
                {
                    result.message = e.Message;
                }

                return new JavaScriptSerializer().Serialize(result);
            }
        }

        /// <summary>
        /// The token travels twice, as a form field and through createHeaders as the X-TOKEN header
        /// next to X-USER-ID; the other api calls below follow the same pattern.
        /// </summary>
        public static string passwordCheck(string token, string user_id, string password)
        {
            try
            {
                NameValueCollection postData = new NameValueCollection();

                postData.Add("token", token);
                postData.Add("password", password);

                return new StreamReader(post(api_url + "passwordCheck", postData, "application/x-www-form-urlencoded", createHeaders(token, user_id)).GetResponseStream(), Encoding.UTF8).ReadToEnd();
            }
            catch (Exception e)
            {
                Logger.WriteLog(e);
                Result result = new Result();
                result.success = 0;

                if (e is WebException)
                {
                    result.message = "Unable to connect to the remote server, please check your Internet Connection.";
                }
                else
                {
                    result.message = e.Message;
                }

                return new JavaScriptSerializer().Serialize(result);
            }
        }

        /// <summary>
        /// app_type is passed through unchanged as a form field; the reply is returned unparsed.
        /// </summary>
        public static string getAppVersion(string token, string user_id, string app_type)
        {
            try
            {
                NameValueCollection postData = new NameValueCollection();

                postData.Add("token", token);
                postData.Add("app_type", app_type);

                return new StreamReader(post(api_url + "getAppVersion", postData, "application/x-www-form-urlencoded", createHeaders(token, user_id)).GetResponseStream(), Encoding.UTF8).ReadToEnd();
            }
            catch (Exception e)
            {
                Logger.WriteLog(e);
                Result result = new Result();
                result.success = 0;

                if (e is WebException)
                {
                    result.message = "Unable to connect to the remote server, please check your Internet Connection.";
                }
                else
                {
                    result.message = e.Message;
                }

                return new JavaScriptSerializer().Serialize(result);
            }
        }

        /// <summary>
        /// Sends the profile and device ids as form fields to uninstallApp; failure handling
        /// matches the other api calls.
        /// </summary>
        public static string uninstallApp(string token, string user_id, string profile_id, string device_id)
        {
            try
            {
                NameValueCollection postData = new NameValueCollection();

                postData.Add("token", token);
                postData.Add("profile_id", profile_id);
                postData.Add("device_id", device_id);

                return new StreamReader(post(api_url + "uninstallApp", postData, "application/x-www-form-urlencoded", createHeaders(token, user_id)).GetResponseStream(), Encoding.UTF8).ReadToEnd();
            }
            catch (Exception e)
            {
                Logger.WriteLog(e);
                Result result = new Result();
                result.success = 0;

                if (e is WebException)
                {
                    result.message = "Unable to connect to the remote server, please check your Internet Connection.";
                }
                else
                {
                    result.message = e.Message;
                }

                return new JavaScriptSerializer().Serialize(result);
            }
        }

        /// <summary>
        /// osVersion is turned into text with ToString, so a null dto or null osVersion throws a
        /// NullReferenceException that the catch turns into a Result carrying that exception's
        /// message.
        /// </summary>
        public static string signInProfile(string token, string user_id, DeviceDto dto)
        {
            try
            {
                NameValueCollection postData = new NameValueCollection();

                postData.Add("token", token);
                postData.Add("profile_id", dto.profileId);
                postData.Add("device_id", dto.clientId);
                postData.Add("name", dto.name);
                postData.Add("vendor", dto.vendor);
                postData.Add("os_version", dto.osVersion.ToString());
                postData.Add("app_version", dto.appVersion);
                postData.Add("type", dto.type);

                return new StreamReader(post(api_url + "signinProfile", postData, "application/x-www-form-urlencoded", createHeaders(token, user_id)).GetResponseStream(), Encoding.UTF8).ReadToEnd();
            }
            catch (Exception e)
            {
                Logger.WriteLog(e);
                Result result = new Result();
                result.success = 0;

                if (e is WebException)
                {
                    result.message = "Unable to connect to the remote server, please check your Internet Connection.";
                }
                else
                {
                    result.message = e.Message;
                }

                return new JavaScriptSerializer().Serialize(result);
            }
        }

        /// <summary>
        /// Builds exactly the same fields as signInProfile and differs only in posting to
        /// signinProfileRetry.
        /// </summary>
        public static string signInProfileRetry(string token, string user_id, DeviceDto dto)
        {
            try
            {
                NameValueCollection postData = new NameValueCollection();

                postData.Add("token", token);
                postData.Add("profile_id", dto.profileId);
                postData.Add("device_id", dto.clientId);
                postData.Add("name", dto.name);
                postData.Add("vendor", dto.vendor);
                postData.Add("os_version", dto.osVersion.ToString());
                postData.Add("app_version", dto.appVersion);
                postData.Add("type", dto.type);

                return new StreamReader(post(api_url + "signinProfileRetry", postData, "application/x-www-form-urlencoded", createHeaders(token, user_id)).GetResponseStream(), Encoding.UTF8).ReadToEnd();
            }
            catch (Exception e)
            {
                Logger.WriteLog(e);
                Result result = new Result();
                result.success = 0;

                if (e is WebException)
                {
                    result.message = "Unable to connect to the remote server, please check your Internet Connection.";
                }
                else
                {
                    result.message = e.Message;
                }

                return new JavaScriptSerializer().Serialize(result);
            }
        }

        /// <summary>
        /// Same three fields as uninstallApp, posted to signoutProfile.
        /// </summary>
        public static string signOutProfile(string token, string user_id, string profile_id, string device_id)
        {
            try
            {
                NameValueCollection postData = new NameValueCollection();

                postData.Add("token", token);
                postData.Add("profile_id", profile_id);
                postData.Add("device_id", device_id);

                return new StreamReader(post(api_url + "signoutProfile", postData, "application/x-www-form-urlencoded", createHeaders(token, user_id)).GetResponseStream(), Encoding.UTF8).ReadToEnd();
            }
            catch (Exception e)
            {
                Logger.WriteLog(e);
                Result result = new Result();
                result.success = 0;
                // Only this method's error path sets isException, marking that the failure arose
                // locally rather than in a reply.
                result.isException = true;
                if (e is WebException)
                {
                    result.message = "Unable to connect to the remote server, please check your Internet Connection.";
                }
                else
                {
                    result.message = e.Message;
                }

                return new JavaScriptSerializer().Serialize(result);
            }
        }

        /// <summary>
        /// The optional fields are added first, so with all present the body order is minutes,
        /// password, token, profile_id, device_id.
        /// </summary>
        public static string startPauseProtection(string token, string user_id, string profile_id, string device_id, int minute, string password)
        {
            try
            {
                NameValueCollection postData = new NameValueCollection();

                // Zero or negative minutes leave the field out; for example minute 0 with password
                // "" sends only token, profile_id and device_id.
                if (minute > 0)
                {
                    postData.Add("minutes", minute.ToString());
                }
                
                // Only the empty string skips the field; a null password is still added.
                if(password != "")
                {
                    postData.Add("password", password);
                }

                postData.Add("token", token);
                postData.Add("profile_id", profile_id);
                postData.Add("device_id", device_id);

                return new StreamReader(post(api_url + "startPauseProtection", postData, "application/x-www-form-urlencoded", createHeaders(token, user_id)).GetResponseStream(), Encoding.UTF8).ReadToEnd();
            }
            catch (Exception e)
            {
                Logger.WriteLog(e);
                Result result = new Result();
                result.success = 0;

                if (e is WebException)
                {
                    result.message = "Unable to connect to the remote server, please check your Internet Connection.";
                }
                else
                {
                    result.message = e.Message;
                }

                return new JavaScriptSerializer().Serialize(result);
            }
        }

        /// <summary>
        /// The profileId argument is sent under the form key profile_id.
        /// </summary>
        public static string getProfile(string token, string user_id, string profileId)
        {

            try
            {
                NameValueCollection postData = new NameValueCollection();

                postData.Add("token", token);
                postData.Add("profile_id", profileId);

                return new StreamReader(post(api_url + "getProfile", postData, "application/x-www-form-urlencoded", createHeaders(token, user_id)).GetResponseStream(), Encoding.UTF8).ReadToEnd();
            }
            catch (Exception e)
            {
                Logger.WriteLog(e);
                Result result = new Result();
                result.success = 0;

                if (e is WebException)
                {
                    result.message = "Unable to connect to the remote server, please check your Internet Connection.";
                }
                else
                {
                    result.message = e.Message;
                }

                return new JavaScriptSerializer().Serialize(result);
            }
        }

        /// <summary>
        /// The whole DeviceDto is serialized to JSON by post, so the body's property names are the
        /// DTO's public member names.
        /// </summary>
        public static string doBind(string token, string user_id, DeviceDto dto)
        {
            try
            {
                return new StreamReader(post(url + "/do-bind", dto, "application/json", createHeaders(token, user_id)).GetResponseStream(), Encoding.UTF8).ReadToEnd();
            }
            catch (Exception e)
            {
                Logger.WriteLog(e);
                Result result = new Result();
                // The JSON endpoints mark a local failure with code 101 rather than success 0.
                result.code = 101;

                if (e is WebException)
                {
                    result.message = "Unable to connect to the remote server, please check your Internet Connection.";
                }
                else
                {
                    result.message = e.Message;
                }

                return new JavaScriptSerializer().Serialize(result);
            }
        }

        public static string doInform(string token, string user_id, string clientId, string clientIp, string profileId, string serverIp)
        {
            try
            {
                // The anonymous object's member names become the JSON property names; profileId is
                // sent empty while the profileId argument goes out as appProfileId.
                return new StreamReader(post(url + "/do-inform", new
                {
                    clientId,
                    clientIp,
                    profileId = "",
                    appProfileId = profileId,
                    serverIp
                }, "application/json", createHeaders(token, user_id)).GetResponseStream(), Encoding.UTF8).ReadToEnd();
            }
            catch (Exception e)
            {
                Logger.WriteLog(e);
                Result result = new Result();
                result.code = 101;

                if (e is WebException)
                {
                    result.message = "Unable to connect to the remote server, please check your Internet Connection.";
                }
                else
                {
                    result.message = e.Message;
                }

                return new JavaScriptSerializer().Serialize(result);
            }
        }

        /// <summary>
        /// Sends no user token: the device is named by the plain clientId in the X-DEVICE-ID header
        /// and by Encryptor.Encrypt's result for it in the did field, with os fixed to "win".
        /// </summary>
        public static string endpointCfg(string clientId)
        {
            try
            {
                return new StreamReader(post(url + "/endpoint-cfg", new
                {
                    did = Encryptor.Encrypt(clientId),
                    os = "win"
                }, "application/json", new NameValueCollection() { { "X-DEVICE-ID", clientId } }).GetResponseStream(), Encoding.UTF8).ReadToEnd();
            }
            catch (Exception e)
            {
                Logger.WriteLog(e);
                Result result = new Result();
                result.code = 101;

                if (e is WebException)
                {
                    result.message = "Unable to connect to the remote server, please check your Internet Connection.";
                }
                else
                {
                    result.message = e.Message;
                }

                return new JavaScriptSerializer().Serialize(result);
            }
        }

        /// <summary>
        /// duration is a long and is written as a JSON number next to clientId.
        /// </summary>
        public static string doUsageUpdate(string token, string user_id, string clientId, long duration)
        {
            try
            {
                return new StreamReader(post(url + "/do-usage-update", new
                {
                    clientId,
                    duration
                }, "application/json", createHeaders(token, user_id)).GetResponseStream(), Encoding.UTF8).ReadToEnd();
            }
            catch (Exception e)
            {
                Logger.WriteLog(e);
                Result result = new Result();
                result.code = 101;

                if (e is WebException)
                {
                    result.message = "Unable to connect to the remote server, please check your Internet Connection.";
                }
                else
                {
                    result.message = e.Message;
                }

                return new JavaScriptSerializer().Serialize(result);
            }
        }

        /// <summary>
        /// Builds the two identity headers that post adds to the request unchanged.
        /// </summary>
        private static NameValueCollection createHeaders(string token, string user_id)
        {
            return new NameValueCollection() { { "X-TOKEN", token }, { "X-USER-ID", user_id } };
        }

        /// <summary>
        /// Joins key=value pairs with '&amp;', URL-encoding only the values and writing keys as
        /// they are; username "a b" and password "x&amp;y" give "username=a+b&amp;password=x%26y".
        /// </summary>
        private static string getUrlEncoded(NameValueCollection data)
        {
            string result = "";

            // Indexes by position; a key added twice would be a single entry whose values
            // NameValueCollection joins with commas.
            for (int i = 0; i < data.Count; i++)
            {
                // The separator goes before every pair but the first, so the result has no leading
                // or trailing '&'.
                if (result != "")
                {
                    result += "&";
                }

                result += String.Join("=", new[] { data.Keys[i], HttpUtility.UrlEncode(data[i]) });
            }

            return result;
        }
        /// <summary>
        /// Sends one POST and returns the response; it throws on network errors and on error
        /// statuses, leaving each caller's catch block to build the fallback Result.
        /// </summary>
        private static HttpWebResponse post(string url, object data, string contentType, NameValueCollection headers)
        {
            string rawData = "";

            // Any content type containing "json" selects JavaScriptSerializer; otherwise a
            // NameValueCollection is form-encoded and any other object falls back to its ToString
            // text.
            if (contentType.Contains("json"))
            {
                rawData = new JavaScriptSerializer().Serialize(data);
            }
            else
            {
                if (data is NameValueCollection)
                {
                    rawData = getUrlEncoded(data as NameValueCollection);
                }
                else
                {
                    rawData = data.ToString();
                }
            }

            // UTF-8 keeps JSON strings whole; form values are already ASCII after UrlEncode.
            byte[] byteData = Encoding.UTF8.GetBytes(rawData);

            // This setting is process-wide and is assigned on every call, limiting later
            // connections from any code in the process to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            // Each request closes its connection afterwards instead of keeping it for reuse.
            request.KeepAlive = false;

            // A null or empty header collection is skipped, which is the case doLogin relies on.
            if (headers != null && headers.Count > 0)
            {
                request.Headers.Add(headers);
            }

            // ContentLength is a byte count and must be set before GetRequestStream, because
            // HttpWebRequest rejects the change once sending has begun; "a=%C3%A9" counts 8 bytes.
            request.ContentLength = byteData.Length;
            Stream dataStream = request.GetRequestStream();
            dataStream.Write(byteData, 0, byteData.Length);
            // Closing the stream completes the body before the response is requested.
            dataStream.Close();

            return (HttpWebResponse)request.GetResponse();
        }
    }
}

/*
 * Runs the sign-in and profile calls of RemoteEndpointFactory against a local PortalServer and
 * decodes each JSON reply into dictionaries. xUnit builds a new instance for each test, so every
 * test starts its own server on port 18765, signs in once in the constructor, and stops the server
 * in Dispose. Nested objects come back as Dictionary<string, object> and arrays as ArrayList, so
 * the tests cast to those types. The asserts compare boxed values, so `success` and `code` must
 * come back as int for them to pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Portal;
using Xunit;

namespace NortaTo.Tests
{
    /// <summary>
    /// Each job's server calls, through RemoteEndpointFactory, against the portal stand-in
    /// (account.json) on the address of App.config.
    /// </summary>
    public class PortalTests : IDisposable
    {
        const string username = "ann@portal.example";
        /// <summary>
        /// The password holds '&amp;', '=' and a space, which all have meaning in form encoding.
        /// Sign-in succeeds only if doLogin encodes them.
        /// </summary>
        const string password = "p&ss= word";
        /// <summary>
        /// The same client id goes into every device-bound call, so the server can match inform,
        /// usage, pause and sign-out to the device that signed in.
        /// </summary>
        const string clientId = "VirtualBox080027ABCDEF";

        readonly PortalServer portal = new PortalServer(18765);
        readonly string token;
        readonly string user_id;

        /// <summary>
        /// The server must be started before doLogin runs. If sign-in fails, the casts below throw,
        /// and every test in the class fails in setup.
        /// </summary>
        public PortalTests()
        {
            portal.Start();
            Dictionary<string, object> login = Read(RemoteEndpointFactory.doLogin(username, password));
            token = (string)login["token"];
            // The user id is nested under user_board instead of sitting at the top level of the
            // reply.
            user_id = (string)((Dictionary<string, object>)login["user_board"])["user_id"];
        }

        public void Dispose()
        {
            portal.Dispose();
        }

        static Dictionary<string, object> Read(string json)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        }

        static Dictionary<string, object> Data(Dictionary<string, object> result)
        {
            return (Dictionary<string, object>)result["data"];
        }

        /// <summary>
        /// Every field is fixed except profileId, so a test can pass a profile the account has,
        /// such as "1", or one it lacks, such as "99".
        /// </summary>
        static DeviceDto Device(string profileId)
        {
            return new DeviceDto { appVersion = "1.0.0.22", clientId = clientId, name = "Win32NT", osVersion = 10, profileId = profileId, vendor = "innotek GmbH", type = "Windows" };
        }

        [Fact]
        public void SignInWithTheFormEncodedPasswordGivesTokenUserAndProfiles()
        {
            Dictionary<string, object> result = Read(RemoteEndpointFactory.doLogin(username, password));
            Assert.Equal(1, result["success"]);
            Assert.NotEmpty((string)result["token"]);
            Assert.Equal("42", user_id);
            ArrayList profiles = (ArrayList)result["profiles"];
            Assert.Equal(3, profiles.Count);
            string avatar = (string)((Dictionary<string, object>)profiles[0])["avatar"];
            // The avatar URL in the reply has to point at something the server actually serves.
            Assert.NotEmpty(new WebClient().DownloadData(avatar));

            // A wrong password gives a normal reply with success 0 and a message, not an
            // exception.
            result = Read(RemoteEndpointFactory.doLogin(username, "wrong"));
            Assert.Equal(0, result["success"]);
            Assert.Equal("Invalid username or password.", result["message"]);
        }

        [Fact]
        public void ChoosingAProfileSignsTheDeviceInAndReportsTheConnection()
        {
            Assert.Equal(200, Read(RemoteEndpointFactory.signInProfile(token, user_id, Device("1")))["code"]);
            Assert.Equal(200, Read(RemoteEndpointFactory.doInform(token, user_id, clientId, "10.8.0.6", "1", "10.8.0.1"))["code"]);

            // Profile "99" is not one of the account's three profiles, so the sign-in is refused.
            Assert.NotEqual(200, Read(RemoteEndpointFactory.signInProfile(token, user_id, Device("99")))["code"]);

            DeviceDto device = Device("1");
            device.vendor = "Müller Computer GmbH";
            // The message repeats the device name and vendor. The non-ASCII vendor checks that
            // UTF-8 text makes the round trip intact.
            Assert.Equal("The device Win32NT of Müller Computer GmbH is bound.", Read(RemoteEndpointFactory.doBind(token, user_id, device))["message"]);
            // This device has not signed in to profile "2" in this test, so reporting a connection
            // for that profile is refused.
            Assert.NotEqual(200, Read(RemoteEndpointFactory.doInform(token, user_id, clientId, "10.8.0.6", "2", "10.8.0.1"))["code"]);
        }

        [Fact]
        public void ReconnectGetsTheProfileThenSignsInAgain()
        {
            Dictionary<string, object> result = Read(RemoteEndpointFactory.getProfile(token, user_id, "2"));
            Assert.Equal(1, result["success"]);
            Assert.Equal("Ben", ((Dictionary<string, object>)result["profile"])["title"]);
            Assert.Equal(2, ((ArrayList)result["pause_options"]).Count);

            // The retry form of sign-in works for profile "2" after it was fetched with
            // getProfile.
            Assert.Equal(200, Read(RemoteEndpointFactory.signInProfileRetry(token, user_id, Device("2")))["code"]);
        }

        [Fact]
        public void EndpointConfigurationDecodesToThePortalsText()
        {
            // The expected text is read from account.json in the test output folder, the same data
            // the server answers from.
            string expected = (string)Read(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "account.json")))["vpn_config"];
            string content = (string)Data(Read(RemoteEndpointFactory.endpointCfg(clientId)))["content"];
            // The content field is base64 of the configuration's UTF-8 bytes.
            Assert.Equal(expected, new UTF8Encoding(true).GetString(Convert.FromBase64String(content)));
        }

        [Fact]
        public void UsageAddsUpAndUpdateCheckNamesFilesThatCanBeFetched()
        {
            // The first call adds 60, so the second call adding 30 reports 90. This assumes the
            // total starts at zero on this test's fresh server.
            RemoteEndpointFactory.doUsageUpdate(token, user_id, clientId, 60);
            Assert.Equal(90, Data(Read(RemoteEndpointFactory.doUsageUpdate(token, user_id, clientId, 30)))["total"]);

            Dictionary<string, object> result = Read(RemoteEndpointFactory.getAppVersion(token, user_id, "windows"));
            Assert.Equal(1, result["success"]);
            Assert.Equal(5, Data(result)["version_code"]);
            string file = (string)((ArrayList)result["files"])[0];
            // The download address is update_url, then the reply's path, then a file name from its
            // list.
            Assert.NotEmpty(new WebClient().DownloadData(RemoteEndpointFactory.update_url + result["path"] + file));

            Assert.Equal(1, Read(RemoteEndpointFactory.uninstallApp(token, user_id, "1", clientId))["success"]);
        }

        [Fact]
        public void PauseNeedsThePasswordAndSignOutEndsTheSignIn()
        {
            // Pausing needs the device signed in to profile "1". The result of this call is not
            // checked.
            RemoteEndpointFactory.signInProfile(token, user_id, Device("1"));
            Dictionary<string, object> result = Read(RemoteEndpointFactory.startPauseProtection(token, user_id, "1", clientId, 15, password));
            Assert.Equal(1, result["success"]);
            Assert.Equal("Protection is paused for 15 minutes.", result["message"]);
            Assert.Equal(0, Read(RemoteEndpointFactory.startPauseProtection(token, user_id, "1", clientId, 15, "wrong"))["success"]);

            Assert.Equal(1, Read(RemoteEndpointFactory.passwordCheck(token, user_id, password))["success"]);
            Assert.Equal(0, Read(RemoteEndpointFactory.passwordCheck(token, user_id, "wrong"))["success"]);
            Assert.Equal(1, Read(RemoteEndpointFactory.signOutProfile(token, user_id, "1", clientId))["success"]);
            // The first sign-out ended the sign-in, so the same sign-out a second time fails.
            Assert.Equal(0, Read(RemoteEndpointFactory.signOutProfile(token, user_id, "1", clientId))["success"]);
        }

        [Fact]
        public void ATokenThePortalNeverIssuedIsRefused()
        {
            // "forged" was never issued by the server. Both the success/message reply and the code
            // reply must reject it.
            Dictionary<string, object> result = Read(RemoteEndpointFactory.getProfile("forged", user_id, "1"));
            Assert.Equal(0, result["success"]);
            Assert.NotEmpty((string)result["message"]);
            Assert.NotEqual(200, Read(RemoteEndpointFactory.doUsageUpdate("forged", user_id, clientId, 60))["code"]);
        }

        [Fact]
        public void WithNothingListeningEachCallGivesTheConnectionResult()
        {
            // Stopping the server early makes every call fail to connect.
            portal.Dispose();
            Dictionary<string, object> result = Read(RemoteEndpointFactory.doLogin(username, password));
            Assert.Equal(0, result["success"]);
            // A connection failure is reported as success 0, carrying the connection error's
            // message.
            Assert.StartsWith("Unable to connect to the remote server", (string)result["message"]);
            // Sign-out reports the same failure through an isException flag instead.
            Assert.Equal(true, Read(RemoteEndpointFactory.signOutProfile(token, user_id, "1", clientId))["isException"]);
        }
    }
}

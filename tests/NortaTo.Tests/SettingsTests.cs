/*
 * Checks that MySettings keeps user settings across Save and Reload, that Delete resets them and
 * removes the stored VPN configuration, and that this configuration is stored only in Encryptor's
 * encrypted form. Both tests use the shared MySettings.Default and its stored files.
 */
using NortaTo;
using SaferNetShared;
using Xunit;

namespace NortaTo.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsComeBackAndDeleteClearsThemWithTheStoredFiles()
        {
            MySettings.Default.username = "ann";
            MySettings.Default.remember = true;
            MySettings.Default.profile_id = "7";
            MySettings.Default.Save();
            MySettings.Default.Reload();
            Assert.Equal("ann", MySettings.Default.username);
            Assert.True(MySettings.Default.remember);
            Assert.Equal("7", MySettings.Default.profile_id);

            // Something is stored first, so the null from LoadVPNConfig afterwards shows that
            // Delete removed it.
            MySettings.SaveVPNConfig(Encryptor.Encrypt("client"));
            MySettings.Delete();
            MySettings.Default.Reload();
            Assert.Equal("", MySettings.Default.username);
            Assert.False(MySettings.Default.remember);
            Assert.Equal("", MySettings.Default.profile_id);
            Assert.Null(MySettings.LoadVPNConfig());
        }

        [Fact]
        public void VpnConfigurationIsStoredEncryptedAndReadBack()
        {
            string config = "client\nremote vpn.portal.example 1194\n";
            MySettings.SaveVPNConfig(Encryptor.Encrypt(config));

            string stored = MySettings.LoadVPNConfig();
            // The stored form must not contain the plain configuration text.
            Assert.DoesNotContain("remote", stored);
            Assert.Equal(config, Encryptor.Decrypt(stored));

            // Decrypt returns null, rather than throwing, for plain text and for valid base64 that
            // Encrypt never produced.
            Assert.Null(Encryptor.Decrypt(config));
            Assert.Null(Encryptor.Decrypt(System.Convert.ToBase64String(new byte[64])));
        }
    }
}

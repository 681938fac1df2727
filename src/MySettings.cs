/*
 * Holds the user's session (token, user id, profile id), login choices and admin flag as
 * user-scoped ApplicationSettingsBase properties; each one falls back to its DefaultSettingValue
 * when no value is stored. Files go under a NortaTo folder in local application data: avatar
 * images saved and loaded by file name, and the VPN configuration text. Delete resets the settings
 * and removes that whole folder.
 */
using System;
using System.Configuration;
using System.IO;
using System.Windows.Media.Imaging;

namespace SaferNetShared
{
    /// <summary>
    /// The per-user settings of the app, and the per-user folder that holds the cached avatars
    /// and the encrypted VPN configuration.
    /// </summary>
    public sealed class MySettings : ApplicationSettingsBase
    {
        /// <summary>
        /// A synchronized wrapper, so the one shared instance can be read from worker threads, such
        /// as the Task.Run calls that read the token.
        /// </summary>
        public static MySettings Default { get; } = (MySettings)Synchronized(new MySettings());

        static readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NortaTo");
        static readonly string vpnConfigFile = Path.Combine(folder, "vpn.cfg");

        [UserScopedSetting, DefaultSettingValue("")]
        public string username { get { return (string)this["username"]; } set { this["username"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool remember { get { return (bool)this["remember"]; } set { this["remember"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string token { get { return (string)this["token"]; } set { this["token"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string user_id { get { return (string)this["user_id"]; } set { this["user_id"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string profile_id { get { return (string)this["profile_id"]; } set { this["profile_id"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int admin { get { return (int)this["admin"]; } set { this["admin"] = value; } }

        /// <summary>
        /// Removes every local setting and stored file.
        /// </summary>
        public static void Delete()
        {
            // Reset returns the stored user settings to their defaults, and the recursive delete
            // then removes the cached avatars and the VPN file.
            Default.Reset();
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Gives the cached image, or null when the file is not cached.
        /// </summary>
        public static BitmapImage LoadImage(string fileName)
        {
            string path = Path.Combine(folder, fileName);
            if (!File.Exists(path))
            {
                return null;
            }
            BitmapImage bmp = new BitmapImage();
            bmp.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file isn't held open and
            // SaveImage or Delete can later replace or remove it.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.UriSource = new Uri(path);
            bmp.EndInit();
            return bmp;
        }

        public static void SaveImage(string fileName, byte[] data)
        {
            // CreateDirectory does nothing when the folder exists, and it recreates the folder for
            // the first save after Delete.
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, fileName), data);
        }

        public static string LoadVPNConfig()
        {
            // Null means that no configuration has been saved yet.
            return File.Exists(vpnConfigFile) ? File.ReadAllText(vpnConfigFile) : null;
        }

        public static void SaveVPNConfig(string data)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(vpnConfigFile, data);
        }
    }
}

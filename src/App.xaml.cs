/*
 * Handles both an uninstall run and a normal launch of the WPF application. With "/u" as the first
 * argument it reads the machine identity, tells a remote endpoint about the uninstall using the
 * stored token and ids, deletes the stored settings when the response deserializes to a non-null
 * Result, and then shuts down. Otherwise it checks for a single running instance, fills the static
 * identity fields and continues normal startup. SetVariables has to run before clientId is read.
 */
using SaferNetShared;
using System;
using System.Windows;

namespace NortaTo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public const string version = "1.0.0.22";
        public const int version_code = 5;

        public static string clientId;
        public static string vendor;
        public static string osName;
        public static int osVersion;
        public static string type;

        protected override void OnStartup(StartupEventArgs e)
        {
            if (e.Args.Length != 0 && e.Args[0] == "/u")
            {
                // The finally block shuts the application down even if the remote call or
                // deserialization throws, and the exception still propagates.
                try
                {
                    SetVariables();
                    string response = RemoteEndpointFactory.uninstallApp(MySettings.Default.token, MySettings.Default.user_id, MySettings.Default.profile_id, clientId);
                    if (new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Result>(response) != null)
                    {
                        MySettings.Delete();
                    }
                }
                finally
                {
                    Application.Current.Shutdown();
                }
                return;
            }

            if (!SingleInstance.Start())
            {
                SingleInstance.ShowFirstInstance();
                Application.Current.Shutdown();
            }
            SetVariables();
            base.OnStartup(e);
        }


        private void SetVariables()
        {
            try
            {

                var dic = WMIReader.Get_Win32_ComputerSystem();

                string clientIdInfo;

                string model = dic["Model"].ToString();
                // For these three virtual machine model names the id is built from the model plus
                // the network adapter's MAC address, and the vendor comes from the computer
                // system's manufacturer.
                switch (model)
                {
                    case "Virtual Machine":
                    case "VMware Virtual Platform":
                    case "VirtualBox":

                        vendor = dic["Manufacturer"].ToString();

                        dic = WMIReader.Get_Win32_NetworkAdapter();

                        clientIdInfo = model + dic["MACAddress"].ToString();
                        break;
                    default:


                        dic = WMIReader.Get_Win32_Processor();
                        string processorId = dic["ProcessorId"].ToString();

                        dic = WMIReader.Get_Win32_Bios();
                        string serialNumber = dic["SerialNumber"].ToString();

                        dic = WMIReader.Get_Win32_BaseBoard();
                        string baseBoard = dic["SerialNumber"].ToString();

                        // Here the vendor is the baseboard manufacturer, not the computer system
                        // one.
                        vendor = dic["Manufacturer"].ToString();

                        clientIdInfo = baseBoard + serialNumber + processorId;
                        break;
                }

                clientId = "";
                // Keeps only ASCII letters and digits, so a MAC such as "00:1A:2B" contributes
                // "001A2B".
                foreach (char c in clientIdInfo)
                {
                    if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                    {
                        clientId += c;
                    }
                }

                type = "Windows";
                osName = Environment.OSVersion.Platform.ToString();
                osVersion = Environment.OSVersion.Version.Major;
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex);
            }
        }


    }
}

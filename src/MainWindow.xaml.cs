using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using LoadingIndicators.WPF;
using System.Windows.Media.Animation;
using WpfPageTransitions;
using System.IO;
using System.Net;
using System.Reflection;
using System.Web.Script.Serialization;
using SaferNetShared;
using System.Windows.Interop;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.IO.Pipes;
using System.Security.Principal;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Threading;

namespace NortaTo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public static string password;
        
        /// <summary>
        /// Holds the width from the XAML, captured in the constructor before any page can resize
        /// the main window (ProfilesPage does so).
        /// </summary>
        public static double windowWidth = 0d;

        /// <summary>
        /// Native entry point that takes a C-style argument count and argument array;
        /// bwConnectToVPN_DoWork is its only caller here.
        /// </summary>
        [DllImport("cli.dll", EntryPoint = "main", CallingConvention = CallingConvention.Cdecl)]
        static extern int main(int argc, string[] argv);
        
        /// <summary>
        /// Runs a loop whose DoWork never returns. It is the only caller of Reconnect, and its
        /// ProgressChanged handler applies each reconnect outcome on the UI thread.
        /// </summary>
        private static BackgroundWorker bwNetworkEnabler;
        /// <summary>
        /// While true, the enabler loop skips all its checks but keeps polling.
        /// DisconnectVPNService(true) sets it, and ProfilesPage clears it before a new connection.
        /// </summary>
        public static bool pauseNetworkEnabler = false;

        /// <summary>
        /// The tray icon is visible only while the window is hidden. ShowWindow reads that
        /// visibility to choose between re-showing the window and bringing it to the front.
        /// </summary>
        private NotifyIcon trayIcon = null;
        /// <summary>
        /// Stays zero until Window_Loaded, because the HWND exists only after the window has
        /// loaded.
        /// </summary>
        private IntPtr windowHandle = IntPtr.Zero;
        
        private static NotifyWindowHelper messageWindow;

        /// <summary>
        /// Counts connected time since the last usage report. Reset on lock or disconnect stops it
        /// and zeroes it, which drops any time not yet reported.
        /// </summary>
        private static Stopwatch usageWatch;
        /// <summary>
        /// Ticks every 60 s while a connection is up. ConnectVPNServiceAsync starts it and
        /// DisconnectVPNService stops it.
        /// </summary>
        private static DispatcherTimer usageTimer;

        /// <summary>
        /// True between a session lock and the following unlock; while it is set, ticks report
        /// nothing.
        /// </summary>
        private bool isSessionLock = false;

        /// <summary>
        /// Holds the pause choices from the last successful reconnect;
        /// bwNetworkEnabler_ProgressChanged replaces the whole list.
        /// </summary>
        public static List<PauseOption> pause_options = null;
        
        /// <summary>
        /// These are static so the static ShowWait and CloseWait can reach the window's grid. The
        /// constructor assigns both, so those methods fail before a window has been built.
        /// </summary>
        private static System.Windows.Controls.Grid containerGrid;
        private static WaitControl waitControl;
        /// <summary>
        /// Set while the wait overlay is shown; Window_Closing refuses to close while it is true.
        /// </summary>
        public static bool isWaiting = false;
        public MainWindow()
        {
            InitializeComponent();
            Loaded += Window_Loaded;
            Closing += Window_Closing;
            Closed += Window_Closed;
            dckTitlebar.MouseDown += new System.Windows.Input.MouseButtonEventHandler(dckTitlebar_MouseDown);
            btnClose.Click += new RoutedEventHandler(btnClose_Click);
            btnMinimize.Click += new RoutedEventHandler(btnMinimize_Click);

            // Taken before any page changes the window width.
            windowWidth = this.Width;

            // WorkerReportsProgress must be true; otherwise the ReportProgress calls in Reconnect
            // throw InvalidOperationException.
            bwNetworkEnabler = new BackgroundWorker();
            bwNetworkEnabler.WorkerReportsProgress = true;
            bwNetworkEnabler.DoWork += new DoWorkEventHandler(bwNetworkEnabler_DoWork);
            bwNetworkEnabler.ProgressChanged += new ProgressChangedEventHandler(bwNetworkEnabler_ProgressChanged);

            trayIcon = new System.Windows.Forms.NotifyIcon();
            trayIcon.Icon = Properties.Resources.icon;
            trayIcon.Click += new EventHandler(trayIcon_Click);

            messageWindow = new NotifyWindowHelper();

            usageWatch = new Stopwatch();
            usageTimer = new DispatcherTimer();
            // Sets a 60-second period, which is also the window length used by the noon update
            // check in usageTimer_Tick.
            usageTimer.Interval = new TimeSpan(0, 0, 60);
            usageTimer.Tick += usageTimer_Tick;

            // Locking and unlocking the session pause and resume usage counting, and resuming from
            // sleep disables the network again through the service.
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

            txtVersion.Text = "Version: " + App.version;

            pause_options = new List<PauseOption>();

            containerGrid = gridArea;
            waitControl = new WaitControl();
        }
        #region PowerMode EventHandlers
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Only a resume from sleep triggers this; suspend and status changes are ignored.
            if (e.Mode == PowerModes.Resume)
            {
                DisableNetwork();
            }
        }
        #endregion
        #region SessionSwitch EventHandlers
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                    isSessionLock = true;
                    // Reset both stops and zeroes the stopwatch, so time from before the lock that
                    // was not yet reported is lost.
                    usageWatch.Reset();
                    break;
                case SessionSwitchReason.SessionUnlock:
                    isSessionLock = false;
                    // Counting restarts only while a profile is signed in; an empty profile_id
                    // means there is no session.
                    if (MySettings.Default.profile_id != "")
                    {
                        usageWatch.Start();
                    }
                    break;

            }
        }
        private async void usageTimer_Tick(object sender, EventArgs e)
        {
            // Seconds are read before the lock check, and integer division drops the partial
            // second: 59 999 ms becomes 59.
            long seconds = usageWatch.ElapsedMilliseconds / 1000;
            if (!isSessionLock)
            {
                // Restart zeroes the stopwatch and keeps it running, so the next tick reports only
                // the new interval.
                usageWatch.Restart();

                // Sends the report on the thread pool and ignores its return value.
                await Task.Run(() =>
                {
                    return RemoteEndpointFactory.doUsageUpdate(MySettings.Default.token, MySettings.Default.user_id, App.clientId, seconds);
                });
            
                DispatcherTimer timer = sender as DispatcherTimer;
                double time = DateTime.Now.TimeOfDay.TotalSeconds;
                double endTime = DateTime.Parse("12:00:00").TimeOfDay.TotalSeconds;
                // Runs the update check on the tick whose next 60-second period crosses 12:00:00
                // (43 200 s). At 11:59:30, time is 43 170; 43 170 + 60 = 43 230 > 43 200 and 43
                // 170 ≤ 43 200, so the check runs. At 12:00:10 the second test fails.
                if ((time + timer.Interval.TotalSeconds) > endTime)
                {
                    if (time <= endTime)
                    {
                        await CheckUpdate();
                    }
                }
            }
        }
        #endregion
        #region Single Instance

        /// <summary>
        /// Hooked into the HWND in Window_Loaded, where the single-instance message brings this
        /// window up. It returns zero and leaves handled false, so every message still gets default
        /// processing.
        /// </summary>
        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == SingleInstance.WM_SHOWFIRSTINSTANCE)
            {
                ShowWindow();
            }
            return IntPtr.Zero;
        }
        public void ShowWindow()
        {
            // A visible tray icon means the window was hidden to the tray. Otherwise the window is
            // only behind others and is brought to the front by its handle.
            if (trayIcon.Visible)
            {
                trayIcon.Visible = false;
                Show();
            }
            else
                WinApi.ShowToFront(windowHandle);

        }
        private void HideWindow()
        {
            // Shows the tray icon before hiding, so the user can always bring the window back.
            trayIcon.Visible = true;
            Hide();
        }
        #endregion

        public static void ShowWait()
        {
            ShowWait("");            
        }
        public static void ShowWait(string message)
        {
            // Requires the constructor to have run, since it uses the static grid and control; the
            // message may be empty.
            waitControl.Show(containerGrid, message);
            isWaiting = true;
        }
        public static void CloseWait()
        {
            waitControl.Close();
            isWaiting = false;
        }
        public static bool? ShowMessage(string message)
        {
            return ShowMessage(message, MessageBoxButton.OK);
        }
        public static bool? ShowMessage(string message, MessageBoxButton button)
        {
            // Because the overlay is closed first, every error path that shows a message also
            // clears the waiting state.
            CloseWait();
            // Places the message window inside the main window: 1 px in from the left, 41 px down
            // from the top, 2 px narrower (1 px per side) and 42 px shorter (41 at the top plus 1
            // at the bottom).
            return messageWindow.ShowMessage(message,
                                              System.Windows.Application.Current.MainWindow,
                                              button,
                                              System.Windows.Application.Current.MainWindow.Left + 1,
                                              System.Windows.Application.Current.MainWindow.Top + 41,
                                              System.Windows.Application.Current.MainWindow.Height - 42,
                                              System.Windows.Application.Current.MainWindow.Width - 2);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            #region Single Instance

            // Starts the adapter-polling loop for the window's whole lifetime.
            bwNetworkEnabler.RunWorkerAsync();

            // The handle is available only once the window has loaded, which is why the hook is
            // added here and not in the constructor.
            windowHandle = new WindowInteropHelper(this).Handle;
            HwndSource source = HwndSource.FromHwnd(windowHandle);
            source.AddHook(WndProc);

            #endregion
            
            #region reconnect
            // With a saved profile, the window goes to the tray behind a "Reconnecting..."
            // overlay. The reconnect itself is left to the enabler loop, whose progress report
            // closes the overlay.
            if (MySettings.Default.profile_id != "")
            {
                ShowWait("Reconnecting...");
                HideWindow();
            }
            else
            {
                pageTransitionControl.TransitionType = PageTransitionType.Fade;
                pageTransitionControl.ShowPage(new LoginPage(pageTransitionControl));
            }
            #endregion
        }

        #region reconnect
        /// <summary>
        /// Runs on the enabler worker thread. It rebuilds the VPN connection and re-signs the
        /// device into the saved profile, and reports exactly one Result through worker progress:
        /// success with the profile, an "Exit" marker that makes the UI sign out, or a failure
        /// message.
        /// </summary>
        private void Reconnect(string token, string user_id, string profileId, object worker)
        {
            Result result;
            BackgroundWorker bw = (BackgroundWorker)worker;
            
            try
            {
                // Passing false keeps the enabler loop running, which matters because this call is
                // made from inside that loop.
                DisconnectVPNService(false);
                string[] IP = ConnectVPNService();
                // Both entries are empty only when the service returned nothing for the connect
                // request and for the server IP.
                if (IP[0] == "" && IP[1] == "")
                {
                    throw new Exception("VPN not connected, please check your Internet Connection.");
                }

                #region get profile
                string response = RemoteEndpointFactory.getProfile(token, user_id, profileId);
                result = new JavaScriptSerializer().Deserialize<Result>(response);
                if (result == null)
                {
                    throw new Exception("error occured to get profile");
                }
                else if (result.success == 0)
                {
                    throw new Exception(result.message);
                }
                else
                {
                    Profile profile = result.profile;

                    try
                    {
                        using (WebClient wc = new WebClient())
                        {
                            // If the avatar download fails, the error is ignored and bitmapBytes
                            // is left unset; the bitmap decode in ProgressChanged then fails
                            // quietly too.
                            profile.bitmapBytes = wc.DownloadData(profile.avatar);
                        }
                    }
                    catch { }

                    // Saved here because result is overwritten by the sign-in response below. This
                    // local shadows the static field of the same name.
                    List<PauseOption> pause_options = result.pause_options;

                    DeviceDto device = new DeviceDto();
                    device.appVersion = App.version;
                    device.clientId = App.clientId;
                    device.name = App.osName;
                    device.osVersion = App.osVersion;
                    device.profileId = profile.profile_id;
                    device.vendor = App.vendor;
                    device.type = App.type;

                    // Sends the same device description that ProfilesPage sends, with the saved
                    // profile id.
                    response = RemoteEndpointFactory.signInProfileRetry(token, user_id, device);
                    result = new JavaScriptSerializer().Deserialize<Result>(response);
                    if (result == null)
                    {
                        throw new Exception("error occured to retry sign in profile");
                    }
                    else if (result.code == 200)
                    {
                        // Reuses the sign-in response as the success report and copies in the
                        // profile and pause options from the profile request.
                        result.pause_options = pause_options;
                        result.profile = profile;
                        result.success = 1;
                        // IsBusy stays true for as long as DoWork runs, and here DoWork never
                        // ends.
                        if (bw.IsBusy)
                        {
                            bw.ReportProgress(100, result);
                        }
                    }
                    else
                    {
                        if (bw.IsBusy)
                        {
                            // Any code other than 200 is marked "Exit", which makes the progress
                            // handler sign out and return to the login page.
                            result.data = "Exit";
                            bw.ReportProgress(100, result);
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                if (bw != null && bw.IsBusy == true)
                {
                    // Any failure in any step becomes success = 0 with the message, which the UI
                    // shows on the completed page.
                    bw.ReportProgress(100, new Result { success = 0, message = ex.Message });
                }
            }
        }
        #endregion

        #region SaferNetService
        public static string[] ConnectVPNService()
        {
            // Blocks on the async version, run on the thread pool. Any failure therefore surfaces
            // wrapped in an AggregateException.
            return Task.Run(() => { return ConnectVPNServiceAsync(); }).Result;
        }
        public static async Task<string[]> ConnectVPNServiceAsync()
        {
            string data = MySettings.LoadVPNConfig();
            // The cached configuration is reused only if it is present and decrypts. Otherwise a
            // fresh copy is fetched and cached.
            if (string.IsNullOrEmpty(data) || Encryptor.Decrypt(data) == null)
            {
                data = RemoteEndpointFactory.endpointCfg(App.clientId);
                Result result = new JavaScriptSerializer().Deserialize<Result>(data);
                if (result == null || result.data == null)
                {
                    throw new Exception("error occured to retrieve endpoint config");
                }
                // result.data must deserialize as a dictionary holding a base64 "content" entry; a
                // missing key throws.
                object content = (result.data as Dictionary<string, object>)["content"];
                if (content == null || content.ToString() == "")
                {
                    throw new Exception("endpoint config not found");
                }
                // Decodes the base64 content to bytes and reads them as UTF-8 text.
                data = new UTF8Encoding(true).GetString(Convert.FromBase64String(content.ToString()));
                // Stores the configuration encrypted so later connects skip the remote fetch.
                MySettings.SaveVPNConfig(Encryptor.Encrypt(data));
            }
            else
            {
                data = Encryptor.Decrypt(data);
            }
            // Gives the configuration a random file name with an .ovpn extension in the temp
            // folder, so concurrent connects do not collide.
            string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),  System.IO.Path.ChangeExtension(System.IO.Path.GetRandomFileName(), "ovpn"));
            File.WriteAllText(tempPath, data);
            string[] IP = new string[2] { "", "" };
            string response;
            try
            {
                // The finally block deletes the plain-text configuration even when the pipe call
                // throws.
                response = await Task.Run(() => { return SendPipeRequest("ConnectVPN " + tempPath); });
            }
            finally
            {
                File.Delete(tempPath);
            }
            IP[0] = response;
            IP[1] = GetServerIp();
            // Usage counting starts if either the connect response or the server IP is non-empty.
            if (IP[0] != "" || IP[1] != "")
            {
                usageWatch.Start();
                usageTimer.Start();
            }

            return IP;
        }

        public static string GetServerIp()
        {
            return SendPipeRequest("ServerIp");
        }

        public static void DisconnectVPNService(bool stopNetworkEnabler)
        {
            // Only the true path pauses the enabler loop, so the loop stops reinstalling,
            // re-enabling or reconnecting after a sign-out or close.
            if (stopNetworkEnabler)
            {
                pauseNetworkEnabler = true;
            }
            SendPipeRequest("DisconnectVPN");
            // Drops any unreported usage and stops the periodic reports.
            usageWatch.Reset();
            usageTimer.Stop();
        }

        public static void EnableNetwork()
        {
            SendPipeRequest("EnableNetwork");
        }
        public static void DisableNetwork()
        {
            SendPipeRequest("DisableNetwork");
        }
        public static void TAP_Install()
        {
            SendPipeRequest("TAP_Install");
        }
        public static void UpdateApp(string url, string[] files)
        {
            // Downloads into a fresh random folder under temp, then hands that folder to the
            // service to install.
            DirectoryInfo di = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName()));
            // Ends the base path with a separator so the prefix test below cannot match a sibling
            // folder. Without it, "C:\T\abc2\x" would pass a test against "C:\T\abc".
            string basePath = di.FullName.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            using (WebClient wc = new WebClient())
            {
                foreach (string file in files)
                {
                    if (file != "." && file != "..")
                    {
                        // Normalizes each name against the folder. For example, base "C:\T\abc\"
                        // with "..\x.dll" becomes "C:\T\x.dll", which fails the prefix test and is
                        // skipped.
                        string targetPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, file));
                        if (!targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Fetches each file from url with the file name appended unchanged.
                        byte[] data = wc.DownloadData(url + file);
                        using (FileStream fs = File.Create(targetPath))
                        {
                            fs.Write(data, 0, data.Length);
                            fs.Close();
                        }
                    }
                }
            }
            // Passes the folder, this executable's path and this process id, separated by '?', in
            // one command.
            SendPipeRequest("UpdateApp " + di.FullName + "?" + Assembly.GetExecutingAssembly().Location + "?" + Process.GetCurrentProcess().Id);
        }
        /// <summary>
        /// Sends one text command to the service and returns its one-line reply. It returns "" when
        /// the first string from the server does not match the expected greeting.
        /// </summary>
        private static string SendPipeRequest(string request)
        {
            string response = "";
            // Makes sure the service is running before the pipe connect, which otherwise waits for
            // a server that never appears.
            StartService();
            // Impersonation level lets the service act with this user's identity for the request.
            using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "S@ferNetP1pe", PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Impersonation))
            {
                // Throws TimeoutException if no pipe server accepts within 10 s.
                pipeClient.Connect(10000);
                StreamString ss = new StreamString(pipeClient);
                if (ss.ReadString() == "S@ferNet5erv1ce")
                {
                    ss.WriteString(request);
                    // Waits until the service has read the request before reading its reply.
                    pipeClient.WaitForPipeDrain();
                    response = ss.ReadString();
                }
            }
            return response;
        }
        private static void StartService()
        {
            // Only the Stopped state triggers a start. Pending states fall through, and the pipe
            // connect's 10-second wait absorbs them.
            ServiceController sController = new ServiceController("SaferNetService");
            if (sController.Status == ServiceControllerStatus.Stopped)
            {
                try
                {
                    sController.Start();
                    // WaitForStatus with no timeout blocks until the service reports Running.
                    sController.WaitForStatus(ServiceControllerStatus.Running);
                }
                catch (InvalidOperationException)
                {
                    throw new Exception("Could not start the service.");
                }
            }
        }
        public static void StopService()
        {
            ServiceController sController = new ServiceController();
            sController.ServiceName = "SaferNetService";
            if (sController.Status == ServiceControllerStatus.Running)
            {
                try
                {
                    sController.Stop();
                    // Blocks until the service reports Stopped; a failure to stop surfaces as a
                    // general exception.
                    sController.WaitForStatus(ServiceControllerStatus.Stopped);
                }
                catch (InvalidOperationException)
                {
                    throw new Exception("Could not stop the service.");
                }
            }
        }
        #endregion

        #region Update
        /// <summary>
        /// Asks the server for the latest version of this app type. When its version_code is higher
        /// than App.version_code, it shows the description and installs, either always
        /// (force_update = 1) or only after the user accepts.
        /// </summary>
        public static async Task CheckUpdate()
        {
            string response = await Task.Run(() => { return RemoteEndpointFactory.getAppVersion(MySettings.Default.token, MySettings.Default.user_id, App.type.ToLower()); });
            Result result = new JavaScriptSerializer().Deserialize<Result>(response);
            if (result != null)
            {
                if (result.success == 1)
                {
                    Dictionary<string, object> data = result.data as Dictionary<string, object>;
                    // Both values go through Convert.ToInt32, so numeric strings and numbers are
                    // both accepted.
                    if (Convert.ToInt32(data["version_code"]) > App.version_code)
                    {
                        if (Convert.ToInt32(data["force_update"]) == 1)
                        {
                            // A forced update shows the description with OK only and proceeds to
                            // install whatever the reply.
                            ShowMessage(Convert.ToString(data["description"]));
                            ShowWait("Please wait a moment while installing new version.");
                            await Task.Run(() =>
                            {
                                UpdateApp(RemoteEndpointFactory.update_url + result.path, result.files);
                            });
                        }
                        else
                        {
                            bool? accepted = ShowMessage(Convert.ToString(data["description"]), MessageBoxButton.OKCancel);
                            // Installs only on an explicit OK; Cancel or a null result skips it.
                            if (accepted == true)
                            {
                                ShowWait("Please wait a moment while installing new version.");
                                await Task.Run(() =>
                                {
                                    UpdateApp(RemoteEndpointFactory.update_url + result.path, result.files);
                                });
                            }
                        }
                    }
                }
                else
                {
                    // Shows the server's message when it reports failure; a null parse result
                    // shows nothing.
                    ShowMessage(result.message);
                }
            }
        }
        #endregion

        #region bwConnectToVPN
        private static void bwConnectToVPN_DoWork(object sender, DoWorkEventArgs e)
        {
            // Passes the argument list to the native entry point as argc and argv.
            List<string> VPNArgs = (List<string>)e.Argument;
            main(VPNArgs.Count, VPNArgs.ToArray());
        }
        #endregion
        #region bwNetworkEnabler
        /// <summary>
        /// Checks the adapter every 5 s for the life of the process. It installs the adapter when
        /// absent, enables it when its error code is not "0", and reconnects a signed-in profile
        /// when NetConnectionStatus reads "7".
        /// </summary>
        private void bwNetworkEnabler_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            while (true)
            {
                try
                {
                    if (!pauseNetworkEnabler)
                    {
                        Dictionary<string, object> networkAdapter = WMIReader.Get_Win32_NetworkAdapter();
                        if (networkAdapter == null)
                        {
                            // Asks the service to install the adapter, then queries again once. If
                            // the adapter is still absent, the indexing below throws and the
                            // iteration is abandoned.
                            TAP_Install();
                            networkAdapter = WMIReader.Get_Win32_NetworkAdapter();
                        }
                        if (networkAdapter["ConfigManagerErrorCode"].ToString() != "0")
                        {
                            EnableNetwork();
                        }
                        if (networkAdapter["NetConnectionStatus"].ToString() == "7")
                        {
                            if (MySettings.Default.profile_id != "")
                            {
                                Reconnect(MySettings.Default.token, MySettings.Default.user_id, MySettings.Default.profile_id, worker);
                            }
                        }
                    }
                }
                catch { }
                Thread.Sleep(5000);
            }
        }
        private void bwNetworkEnabler_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread, because the worker was started from Window_Loaded.
            Result result = (Result)e.UserState;
            if (result != null)
            {
                // Any report ends the "Reconnecting..." overlay.
                CloseWait();
                if (result.success == 1)
                {
                    // Builds a fresh profile for display, with the admin flag taken from the saved
                    // settings and not from the server.
                    Profile profile = new Profile();
                    profile.title = result.profile.title;
                    profile.admin = MySettings.Default.admin;
                    try
                    {
                        using (Stream stream = new MemoryStream(result.profile.bitmapBytes))
                        {
                            var bitmap = new BitmapImage();
                            bitmap.BeginInit();
                            // OnLoad decodes the image at once, so the stream can be disposed when
                            // the using block ends. A decode failure leaves bitmap null.
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.StreamSource = stream;
                            bitmap.EndInit();
                            profile.bitmap = bitmap;
                        }
                    }
                    catch { }
                    pause_options = result.pause_options;

                    pageTransitionControl.TransitionType = PageTransitionType.Fade;

                    pageTransitionControl.ShowPage(new CompletePage(profile, pageTransitionControl));
                }
                else if ("Exit".Equals(result.data))
                {
                    // Clears the saved session before showing the message and returning to the
                    // login page.
                    SignOut();
                    ShowMessage(result.message);
                    pageTransitionControl.TransitionType = PageTransitionType.Fade;
                    pageTransitionControl.ShowPage(new LoginPage(pageTransitionControl));
                }
                else
                {
                    // Other failures are shown only when the completed page is current; otherwise
                    // they are dropped.
                    if (pageTransitionControl.CurrentPage != null && pageTransitionControl.CurrentPage is CompletePage)
                    {
                        (pageTransitionControl.CurrentPage as CompletePage).txtDescr.Text = result.message;
                    }
                }
            }
        }
        /// <summary>
        /// Forgets the signed-in profile and its session, and disconnects the VPN.
        /// </summary>
        public static void SignOut()
        {
            MySettings.Default.profile_id = "";
            MySettings.Default.token = "";
            MySettings.Default.user_id = "";
            MySettings.Default.Save();
            // Passing true pauses the enabler loop until the next sign-in clears the flag.
            DisconnectVPNService(true);
        }
        #endregion
        #region TitleBar EventHandlers

        private void dckTitlebar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press starts a drag of the borderless window.
            if (e.ChangedButton == MouseButton.Left)
            {
                System.Windows.Application.Current.MainWindow.DragMove();
            }
        }
        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // While signed in, the close button only hides the window to the tray.
            if (MySettings.Default.profile_id != "")
            {
                HideWindow();
            }
            else
            {
                Close();
            }
        }
        private void trayIcon_Click(object sender, EventArgs e)
        {
            ShowWindow();
        }
        #endregion
        #region Window EventHandlers
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is refused while waiting or while a profile is signed in, so sign-out must
            // come first.
            if (isWaiting || MySettings.Default.profile_id != "")
            {
                e.Cancel = true;
            }
        }
        private void Window_Closed(object sender, EventArgs e)
        {
            trayIcon.Visible = false;
            // Disconnects and pauses the enabler loop as the window goes away.
            DisconnectVPNService(true);
        }
        #endregion



    }
}

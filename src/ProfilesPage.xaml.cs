/*
 * Lists the account's profiles as four-per-row tiles with a single selection. Continue signs this
 * device into the chosen profile, connects the VPN through MainWindow, reports the resulting
 * addresses, saves the profile and moves to the completed page; ShowMessage clears the wait
 * overlay on each failure path.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WpfPageTransitions;

using System.Web.Script.Serialization;
using System.Windows.Media.Animation;
using SaferNetShared;
using System.Windows.Media;

namespace NortaTo
{
    /// <summary>
    /// Interaction logic for ProfilesPage.xaml
    /// </summary>
    public partial class ProfilesPage : UserControl
    {
        private PageTransition pageTransitionControl;

        private ProfileControl currentProfileControl;
        public ProfilesPage(object objProfiles, PageTransition pageTransitionControl)
        {
            this.pageTransitionControl = pageTransitionControl;
            InitializeComponent();
            // Resizes the main window to the width of the device panel.
            Application.Current.MainWindow.Width = stpDevices.Width;

            stpNewUser.Visibility = Visibility.Hidden;

            // objProfiles must be a sequence of Profile; anything else makes the list constructor
            // throw.
            List<Profile> profiles = new List<Profile>(objProfiles as IEnumerable<Profile>);
            for (int i = 0; i < profiles.Count; i++)
            {
                Double leftMargin = 15;
                Double rightMargin = 15;
                // Gives tiles 15 px gaps, with no outer margin at row edges in a four-column
                // layout. i = 4 (fifth tile) gives 5 % 4 == 1, so the left margin is 0; i = 3
                // gives 4 % 4 == 0, so the right margin is 0.
                if ((i + 1) % 4 == 0)
                {
                    rightMargin = 0;
                }
                else if ((i + 1) % 4 == 1)
                {
                    leftMargin = 0;
                }

                ProfileControl profileControl = new ProfileControl(profiles[i]);
                profileControl.Margin = new Thickness(leftMargin, 0, rightMargin, 15);
                profileControl.Click += profileControl_Click;
                pnlProfiles.Children.Add(profileControl);
            }
        }

        private void profileControl_Click(object sender, RoutedEventArgs e)
        {
            // The sender is the tile's inner button, and its logical parent is taken to be the
            // tile.
            ProfileControl profileControl = (sender as Button).Parent as ProfileControl;
            profileControl.AvatarBorderBrush = Application.Current.Resources["BaseDarkBlueColorBrush"] as Brush;
            profileControl.CheckVisibility = Visibility.Visible;
            profileControl.TitleForeground = Application.Current.Resources["BaseDarkBlueColorBrush"] as Brush;
            // Un-highlights the previous tile, so at most one tile looks selected; clicking the
            // same tile again keeps it selected.
            if (currentProfileControl != null && profileControl != currentProfileControl)
            {
                currentProfileControl.AvatarBorderBrush = new SolidColorBrush(Colors.White);
                currentProfileControl.CheckVisibility = Visibility.Hidden;
                currentProfileControl.TitleForeground = new SolidColorBrush(Colors.White);
            }
            currentProfileControl = profileControl;
        }

        private async void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until a tile has been selected.
            if (currentProfileControl != null)
            {
                Profile profile = currentProfileControl.Profile;

                DeviceDto device = new DeviceDto();
                device.appVersion = App.version;
                device.clientId = App.clientId;
                device.name = App.osName;
                device.osVersion = App.osVersion;
                device.profileId = profile.profile_id;
                device.vendor = App.vendor;
                device.type = App.type;
                try
                {
                    MainWindow.ShowWait("Please wait while SaferNet is loading. It may take a few minutes.");
                    // The network call runs off the UI thread while the overlay is shown.
                    string response = await Task.Run(() => { return RemoteEndpointFactory.signInProfile(MySettings.Default.token, MySettings.Default.user_id, device); });
                    Result result = new JavaScriptSerializer().Deserialize<Result>(response);
                    if (result != null)
                    {
                        if (result.code == 200)
                        {
                            // Resumes the enabler loop that sign-out paused.
                            MainWindow.pauseNetworkEnabler = false;
                            string[] IP = await MainWindow.ConnectVPNServiceAsync();
                            // Stops only when both the connect response and the server IP are
                            // empty.
                            if (IP[0] == "" && IP[1] == "")
                            {
                                MainWindow.ShowMessage("VPN not connected, please try again.");
                            }
                            else
                            {
                                // Reports both addresses to the server for this profile.
                                response = await Task.Run(() => { return RemoteEndpointFactory.doInform(MySettings.Default.token, MySettings.Default.user_id, App.clientId, IP[0], profile.profile_id, IP[1]); });
                                result = new JavaScriptSerializer().Deserialize<Result>(response);
                                if (result != null)
                                {
                                    if (result.code == 200)
                                    {
                                        // The profile is saved only after the server accepts the
                                        // report, so later launches reconnect on their own.
                                        MySettings.Default.profile_id = profile.profile_id;
                                        MySettings.Default.admin = profile.admin;
                                        MySettings.Default.Save();
                                        MainWindow.CloseWait();
                                        pageTransitionControl.TransitionType = PageTransitionType.SlideAndFade;
                                        pageTransitionControl.ShowPage(new CompletePage(profile, pageTransitionControl));
                                    }
                                    else
                                    {
                                        MainWindow.ShowMessage(result.message);
                                    }
                                }
                                else
                                {
                                    // An unparsable response closes the overlay without a message.
                                    MainWindow.CloseWait();
                                }
                            }
                        }
                        else
                        {
                            MainWindow.ShowMessage(result.message);
                        }
                    }
                    else
                    {
                        MainWindow.CloseWait();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including service or pipe errors, is shown, and ShowMessage
                    // closes the overlay.
                    MainWindow.ShowMessage(ex.Message);
                }
            }
        }
    }
}

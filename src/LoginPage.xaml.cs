/*
 * Implements the login screen: it checks the entered credentials, sends them to the remote login
 * call off the UI thread, and turns the JSON reply into a Result. On success it stores the
 * username, remember flag, token and user id in settings, keeps the password and pause options on
 * MainWindow, awaits the update check and avatar loading, then moves to the profiles page. While
 * the page is shown, a timer cycles a three-step image slideshow by alternating between two
 * reusable image containers. The timer starts when the page loads and stops only after a
 * successful sign-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SaferNetShared;
using WpfPageTransitions;

namespace NortaTo
{
    /// <summary>
    /// Interaction logic for LoginPage.xaml
    /// </summary>
    public partial class LoginPage : UserControl
    {
        PageTransition pageTransitionControl;
        /// <summary>
        /// Fires every ten seconds to advance the slideshow, between UserControl_Loaded and a
        /// successful login.
        /// </summary>
        DispatcherTimer imageSlideTimer;
        /// <summary>
        /// Two containers are enough: the slider always moves from the one it shows to the other,
        /// which has just been given the next image.
        /// </summary>
        UserControl[] imageContainers;
        public LoginPage(PageTransition pageTransitionControl)
        {
            this.pageTransitionControl = pageTransitionControl;

            InitializeComponent();

            this.lblNotRegistered.Visibility = Visibility.Hidden;
            this.btnRegister.Visibility = Visibility.Hidden;

            App.Current.MainWindow.Width = MainWindow.windowWidth;

            this.imageSlideTimer = new DispatcherTimer();
            this.imageSlideTimer.Interval = new TimeSpan(0, 0, 10);
            this.imageSlideTimer.Tick += imageSlideTimer_Tick;

            this.imageContainers = new UserControl[] { CreateImageContainer(), CreateImageContainer() };

            (this.imageContainers[0].Content as Image).Source = new BitmapImage(new Uri("../Images/Step 1.png", UriKind.Relative));
            this.imageSlider.CurrentPage = this.imageContainers[0];
            // Tag holds the step number (1 to 3) of the image on screen, matching the Step 1 image
            // loaded just above.
            this.imageSlider.Tag = 1;
        }

        /// <summary>
        /// The image and its wrapper both take the slider's size, and Fill stretches each picture
        /// to cover it.
        /// </summary>
        UserControl CreateImageContainer()
        {
            Image image = new Image();
            image.Height = this.imageSlider.Height;
            image.Width = this.imageSlider.Width;
            image.Stretch = System.Windows.Media.Stretch.Fill;
            return new UserControl
            {
                Height = this.imageSlider.Height,
                Width = this.imageSlider.Width,
                Content = image
            };
        }

        void imageSlideTimer_Tick(object sender, EventArgs e)
        {
            ChangeImage();
        }

        private async void btnSignin_Click(object sender, RoutedEventArgs e)
        {
            // Empty fields stop here with a message, and focus goes to the field that needs input.
            if (this.txtUsername.Text == "")
            {
                MainWindow.ShowMessage("Please insert your username.");
                this.txtUsername.Focus();
                return;
            }

            if (this.pwdPassword.Password == "")
            {
                MainWindow.ShowMessage("Please insert your password.");
                this.pwdPassword.Focus();
                return;
            }

            try
            {
                MainWindow.ShowWait("Please wait while NortaTo is loading. It may take a few minutes.");

                var username = this.txtUsername.Text;
                var password = this.pwdPassword.Password;

                // The fields are read into locals first so the thread-pool task never touches the
                // controls, and the UI stays responsive while the login runs.
                string res = await Task.Run(() => RemoteEndpointFactory.doLogin(username, password));

                var result = new JavaScriptSerializer().Deserialize<Result>(res);

                // A null result only closes the wait indicator, with no message.
                if (result != null)
                {
                    if (result.success == 1)
                    {
                        MySettings.Default.username = this.txtUsername.Text;
                        MySettings.Default.remember = (bool)this.chkRemember.IsChecked;
                        MySettings.Default.token = result.token;
                        MySettings.Default.user_id = result.user_board.user_id;
                        MySettings.Default.Save();

                        MainWindow.password = this.pwdPassword.Password;
                        MainWindow.pause_options = result.pause_options;

                        // The update check and avatar loading finish before the wait closes, so
                        // ProfilesPage receives profiles whose bitmaps are already set.
                        await MainWindow.CheckUpdate();

                        await this.DownloadAvatars(result.profiles);

                        this.imageSlideTimer.Stop();

                        MainWindow.CloseWait();

                        pageTransitionControl.TransitionType = PageTransitionType.Left;
                        // Profiles with parent equal to 1 are left out of the profiles page, just
                        // as DownloadAvatars skips them.
                        pageTransitionControl.ShowPage(new ProfilesPage(result.profiles.Where(p => p.parent != 1), pageTransitionControl));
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
                // Any failure, whether network, deserialization or settings, is reported only as
                // the exception message.
                MainWindow.ShowMessage(ex.Message);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.chkRemember.IsChecked = MySettings.Default.remember;

            // IsChecked is a nullable bool, so it is compared with true explicitly.
            if (this.chkRemember.IsChecked == true)
                this.txtUsername.Text = MySettings.Default.username;

            if (this.txtUsername.Text == "")
            {
                this.txtUsername.Focus();
            }
            else
            {
                this.pwdPassword.Focus();
            }

            this.imageSlideTimer.Start();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://app.vendor.example/resetting/request");
        }

        private void ChangeImage()
        {
            int i = Convert.ToInt32(this.imageSlider.Tag);
            // The step cycles 1→2→3→1, for example (3 % 3) + 1 = 1.
            i = (i % 3) + 1;
            this.imageSlider.Tag = i;

            // With two containers, Length - 1 - i picks the one not on screen: if i is 0 the next
            // image goes into index 1, and if i is 1 it goes into index 0.
            i = Array.IndexOf(this.imageContainers, this.imageSlider.CurrentPage);
            (this.imageContainers[this.imageContainers.Length - 1 - i].Content as Image).Source = new BitmapImage(new Uri("../Images/Step " + this.imageSlider.Tag.ToString() + ".png", UriKind.Relative));
            this.imageSlider.TransitionType = PageTransitionType.Normal;
            this.imageSlider.ShowPage(this.imageContainers[this.imageContainers.Length - 1 - i]);
        }

        /// <summary>
        /// Loads the avatars one after another with a single shared WebClient and stores each
        /// result on profile.bitmap.
        /// </summary>
        async Task DownloadAvatars(List<Profile> profiles)
        {
            using (WebClient client = new WebClient())
            {
                foreach (var profile in profiles)
                {
                    // Each profile has its own try block, so a failed load leaves that profile's
                    // bitmap unset while the others are still processed.
                    try
                    {
                        if (profile.parent != 1)
                        {
                            // The avatar URL's file name is the cache key for both LoadImage and
                            // SaveImage.
                            var fileName = System.IO.Path.GetFileName(profile.avatar);

                            BitmapImage bmp = MySettings.LoadImage(fileName);

                            if (bmp == null)
                            {
                                var data = await client.DownloadDataTaskAsync(profile.avatar);

                                using (var mem = new System.IO.MemoryStream(data))
                                {
                                    bmp = new BitmapImage();
                                    bmp.BeginInit();
                                    // OnLoad decodes the whole image during EndInit, which lets
                                    // the MemoryStream be disposed right afterward.
                                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                                    bmp.StreamSource = mem;
                                    bmp.EndInit();

                                    // The raw downloaded bytes are cached, so a later login finds
                                    // the image through LoadImage and skips the download.
                                    MySettings.SaveImage(fileName, data);
                                }
                            }

                            profile.bitmap = bmp;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}

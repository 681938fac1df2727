/*
 * Shows the signed-in profile, with controls to pause protection or to sign the device out of the
 * profile. Both actions run their portal call on a worker thread through Task.Run, deserialize the
 * JSON reply into Result, and act on success == 1. A success or a null result closes the busy
 * overlay opened by MainWindow.ShowWait, and any other reply goes to MainWindow.ShowMessage.
 * Sign-out is a two-step chain: the typed password is checked first, and only a passing check
 * leads to the sign-out call and a fade back to LoginPage through the shared PageTransition.
 */
using System;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using SaferNetShared;
using WpfPageTransitions;

namespace NortaTo
{
    /// <summary>
    /// Interaction logic for CompletePage.xaml
    /// </summary>
    public partial class CompletePage : UserControl
    {
        /// <summary>
        /// The transition host shared with the other pages; sign-out uses it to replace this page
        /// with a new LoginPage.
        /// </summary>
        private PageTransition pageTransitionControl;

        public CompletePage(Profile profile, PageTransition pageTransitionControl)
        {
            this.pageTransitionControl = pageTransitionControl;
            InitializeComponent();
            ctlProfile.Content = new ProfileControl(profile);

            // Each item carries its PauseOption in Tag, so the pause handler can read the minutes
            // back from the selected item.
            foreach (PauseOption option in MainWindow.pause_options)
            {
                cmbPauseOptions.Items.Add(new ComboBoxItem { Content = option.title, Tag = option });
            }
        }

        private async void btnPause_Click(object sender, RoutedEventArgs e)
        {
            ComboBoxItem item = cmbPauseOptions.SelectedItem as ComboBoxItem;
            // With nothing selected the click does nothing and no request is sent.
            if (item != null)
            {
                PauseOption option = (PauseOption)item.Tag;
                try
                {
                    MainWindow.ShowWait();
                    string response = await Task.Run(() => { return RemoteEndpointFactory.startPauseProtection(MySettings.Default.token, MySettings.Default.user_id, MySettings.Default.profile_id, App.clientId, option.minutes, MainWindow.password); });
                    Result result = new JavaScriptSerializer().Deserialize<Result>(response);
                    // A null result only closes the overlay and shows no text.
                    if (result != null)
                    {
                        if (result.success == 1)
                        {
                            MainWindow.CloseWait();
                            // The portal's confirmation replaces the page description.
                            txtDescr.Text = result.message;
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
                    MainWindow.ShowMessage(ex.Message);
                }
            }
        }

        private async void btnSignout_Click(object sender, RoutedEventArgs e)
        {
            // An empty box stops here before any request and puts focus back on the field.
            if (this.pwdPassword.Password == "")
            {
                MainWindow.ShowMessage("Please insert your password.");
                this.pwdPassword.Focus();
                return;
            }

            try
            {
                MainWindow.ShowWait();
                // Read on the UI thread, because the PasswordBox belongs to that thread and can't
                // be read from inside the Task.Run worker.
                var password = this.pwdPassword.Password;
                string response = await Task.Run(() => { return RemoteEndpointFactory.passwordCheck(MySettings.Default.token, MySettings.Default.user_id, password); });
                Result result = new JavaScriptSerializer().Deserialize<Result>(response);
                // The sign-out call runs only after a passing check. Otherwise result still holds
                // the check's own reply, so a wrong password surfaces through the branches below
                // as that reply's message.
                if (result != null && result.success == 1)
                {
                    response = await Task.Run(() => { return RemoteEndpointFactory.signOutProfile(MySettings.Default.token, MySettings.Default.user_id, MySettings.Default.profile_id, App.clientId); });
                    result = new JavaScriptSerializer().Deserialize<Result>(response);
                }
                if (result == null)
                {
                    MainWindow.CloseWait();
                }
                else if (result.success == 1)
                {
                    // Reached only when the sign-out call itself succeeded; the page is then
                    // swapped for a fresh LoginPage with a fade.
                    MainWindow.SignOut();
                    MainWindow.CloseWait();
                    pageTransitionControl.TransitionType = PageTransitionType.Fade;
                    pageTransitionControl.ShowPage(new LoginPage(pageTransitionControl));
                }
                else
                {
                    MainWindow.ShowMessage(result.message);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from either request or from deserialization end here, and only their
                // message is shown.
                MainWindow.ShowMessage(ex.Message);
            }
        }
    }
}

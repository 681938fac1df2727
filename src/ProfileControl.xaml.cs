/*
 * Shows one profile as an avatar and title tile. Its selection look is exposed through properties
 * for the border, the check mark and the title colour, and clicks on its inner button are passed
 * straight through as its Click event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace NortaTo
{
    public partial class ProfileControl : UserControl
    {
        Profile _profile;
        public ProfileControl(Profile profile)
        {
            InitializeComponent();
            // Starts unselected; ProfilesPage toggles the check mark when the tile is picked.
            imgCheck.Visibility = Visibility.Hidden;
            Profile = profile;
        }
        public Profile Profile
        {
            get { return _profile; }
            set
            {
                _profile = value;
                // Admins get the title, a line break and a small "[Admin]" run. The value must not
                // be null, because its admin field is read here.
                if (value.admin == 1)
                {
                    // Clearing Text before the inlines makes sure no text from an earlier profile
                    // remains.
                    txtTitle.Text = "";
                    txtTitle.Inlines.Clear();
                    txtTitle.Inlines.Add(value.title);
                    txtTitle.Inlines.Add(new LineBreak());
                    txtTitle.Inlines.Add(new Run { Text = "[Admin]", FontSize = 8, FontWeight = FontWeights.Normal });
                }
                else
                {
                    txtTitle.Text = value.title;
                }
                imgAvatar.Source = value.bitmap;
            }
        }
        public Brush AvatarBorderBrush
        {
            get { return bdrAvatar.BorderBrush; }
            set { bdrAvatar.BorderBrush = value; }
        }
        public Visibility CheckVisibility
        {
            get { return imgCheck.Visibility; }
            set { imgCheck.Visibility = value; }
        }
        public Brush TitleForeground
        {
            get { return txtTitle.Foreground; }
            set { txtTitle.Foreground = value; }
        }
        /// <summary>
        /// Subscribers get the inner button as sender, not this control; ProfilesPage relies on
        /// that through the button's Parent.
        /// </summary>
        public event RoutedEventHandler Click
        {
            add { btnFocus.Click += value; }
            remove { btnFocus.Click -= value; }
        }
    }
}

/*
 * Shows a notification window at a screen position the caller gives, sizes its inner grid, and
 * closes with a dialog result.
 */
using System.Windows;
using System.Windows.Controls;

namespace NortaTo
{
    /// <summary>
    /// Interaction logic for NotifyWindow.xaml
    /// </summary>
    public partial class NotifyWindow : Window
    {
        public NotifyWindow(double x, double y, double height, double width)
        {
            InitializeComponent();

            // Manual placement makes WPF use the Left and Top set below instead of its default
            // position.
            WindowStartupLocation = WindowStartupLocation.Manual;

            Left = x;
            Top = y;

            gridArea.Height = height;
            gridArea.Width = width;
        }

        public void CloseWindow(bool result)
        {
            DialogResult = result;
            Close();
        }
    }
}

/*
 * Builds a borderless, non-resizable message box inside a NotifyWindow placed by the caller's
 * coordinates. It fills the window's gridArea with the text and buttons, then blocks in ShowDialog
 * until a button closes the box.
 */
using System.Windows;
using System.Windows.Controls;

namespace NortaTo
{
    public class NotifyWindowHelper
    {
        /// <summary>
        /// Shows the message in a NotifyWindow laid over the given area, as a dialog, and gives
        /// the button that closed it: true for OK, false for Cancel.
        /// </summary>
        public bool? ShowMessage(string message, Window owner, MessageBoxButton button, double left, double top, double height, double width)
        {
            NotifyWindow window = new NotifyWindow(left, top, height, width);
            window.Owner = owner;
            window.WindowStyle = WindowStyle.None;
            window.ResizeMode = ResizeMode.NoResize;
            // The window grows to fit the wrapped text and the buttons.
            window.SizeToContent = SizeToContent.WidthAndHeight;

            StackPanel panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 20, 0, 0) };
            // IsDefault lets the Enter key activate OK.
            Button ok = new Button { Content = "OK", Width = 80, Height = 30, IsDefault = true };
            ok.Click += (sender, e) => window.CloseWindow(true);
            buttons.Children.Add(ok);
            // Any other MessageBoxButton value, YesNo included, shows only the OK button.
            if (button == MessageBoxButton.OKCancel)
            {
                // IsCancel lets the Escape key act as Cancel.
                Button cancel = new Button { Content = "Cancel", Width = 80, Height = 30, IsCancel = true, Margin = new Thickness(10, 0, 0, 0) };
                cancel.Click += (sender, e) => window.CloseWindow(false);
                buttons.Children.Add(cancel);
            }
            panel.Children.Add(buttons);

            window.gridArea.Children.Add(panel);
            // Blocks until the window closes, then hands its dialog result back to the caller.
            return window.ShowDialog();
        }
    }
}

/*
 * A busy overlay that attaches itself to a grid on Show and detaches on Close, so the same
 * instance can be shown and hidden repeatedly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LoadingIndicators.WPF;

namespace NortaTo
{
    /// <summary>
    /// A busy overlay, the indicator and a message, laid over a grid.
    /// </summary>
    public class WaitControl : UserControl
    {
        readonly TextBlock txtMessage = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(20, 10, 20, 0) };

        public WaitControl()
        {
            // Black at alpha 0xCC, about 80% opaque, so the page stays faintly visible underneath.
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0));
            StackPanel panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new LoadingIndicator());
            panel.Children.Add(txtMessage);
            Content = panel;
        }

        public void Show(Grid grid, string message)
        {
            txtMessage.Text = message;
            // Calling Show again while attached only updates the text, because an element that
            // already has a parent can't be added to a second panel.
            if (Parent == null)
            {
                grid.Children.Add(this);
            }
        }

        /// <summary>
        /// Does nothing when the control isn't attached to a panel.
        /// </summary>
        public void Close()
        {
            (Parent as Panel)?.Children.Remove(this);
        }
    }
}

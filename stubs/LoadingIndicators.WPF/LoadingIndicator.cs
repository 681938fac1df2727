// Stand-in for the LoadingIndicators.WPF control library, which no package registry serves.
// A busy indicator: a ring of dots that turns while it is shown.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace LoadingIndicators.WPF
{
    public class LoadingIndicator : Canvas
    {
        public LoadingIndicator()
        {
            Width = 40;
            Height = 40;
            for (int i = 0; i < 8; i++)
            {
                double angle = i * Math.PI / 4;
                Ellipse dot = new Ellipse { Width = 6, Height = 6, Fill = Brushes.White, Opacity = (i + 1) / 8d };
                SetLeft(dot, 17 + 15 * Math.Cos(angle));
                SetTop(dot, 17 + 15 * Math.Sin(angle));
                Children.Add(dot);
            }

            RotateTransform rotation = new RotateTransform(0, 20, 20);
            RenderTransform = rotation;
            rotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1))) { RepeatBehavior = RepeatBehavior.Forever });
        }
    }
}

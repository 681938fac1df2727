// Stand-in for the WpfPageTransitions control library, which no package registry serves.
// It shows one page at a time and brings a new page in with a short animation.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WpfPageTransitions
{
    public enum PageTransitionType
    {
        Normal,
        Fade,
        Left,
        SlideAndFade
    }

    public class PageTransition : UserControl
    {
        public PageTransitionType TransitionType { get; set; }

        public UserControl CurrentPage
        {
            get { return Content as UserControl; }
            set { Content = value; }
        }

        public void ShowPage(UserControl newPage)
        {
            CurrentPage = newPage;
            Duration duration = new Duration(TimeSpan.FromMilliseconds(400));

            if (TransitionType == PageTransitionType.Fade || TransitionType == PageTransitionType.SlideAndFade)
            {
                newPage.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration));
            }
            if (TransitionType == PageTransitionType.Left || TransitionType == PageTransitionType.SlideAndFade)
            {
                TranslateTransform slide = new TranslateTransform();
                newPage.RenderTransform = slide;
                slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(ActualWidth, 0, duration));
            }
        }
    }
}

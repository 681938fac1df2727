using System.Windows.Controls;
using WpfPageTransitions;

namespace NortaTo
{
    /// <summary>
    /// Interaction logic for CompletePage.xaml
    /// </summary>
    public partial class CompletePage : UserControl
    {
        private PageTransition pageTransitionControl;

        public CompletePage(Profile profile, PageTransition pageTransitionControl)
        {
            this.pageTransitionControl = pageTransitionControl;
            InitializeComponent();
            ctlProfile.Content = new ProfileControl(profile);
        }
    }
}

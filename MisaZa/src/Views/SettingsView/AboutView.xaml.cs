/*
 * Code-behind for the About page that sends hyperlink clicks to ShellUtils instead of navigating
 * inside the control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace MisaZa.Views.SettingsView
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Utils.ShellUtils.OpenLink(e.Uri.AbsoluteUri);
            // Marking the event handled stops WPF from also handling the navigation itself.
            e.Handled = true;
        }
    }
}

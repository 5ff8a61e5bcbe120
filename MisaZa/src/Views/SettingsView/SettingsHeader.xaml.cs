/*
 * Header control for settings pages that shows a title and, when help text is set, a help button.
 * The button's visibility follows HelpString: it is set in the constructor and again whenever the
 * property changes. Clicking the button shows the text in a message dialog on the host window.
 */
using MahApps.Metro.Controls.Dialogs;
using System.Windows;
using System.Windows.Controls;

namespace MisaZa.Views.SettingsView
{
    /// <summary>
    /// Interaction logic for SettingsHeader.xaml
    /// </summary>
    public partial class SettingsHeader : UserControl
    {
        /// Dependency property which sets the header text
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(string), typeof(SettingsHeader), new PropertyMetadata(""));

        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        /// <summary>
        /// The change callback keeps the help button in step with the text, and the empty default
        /// means the button starts hidden.
        /// </summary>
        public static readonly DependencyProperty HelpStringProperty = DependencyProperty.Register("HelpString", typeof(string), typeof(SettingsHeader), new PropertyMetadata("", HelpStringChange));

        public string HelpString
        {
            get { return (string)GetValue(HelpStringProperty); }
            set { SetValue(HelpStringProperty, value); }
        }

        private static void HelpStringChange(DependencyObject dpo, DependencyPropertyChangedEventArgs args)
        {
            SettingsHeader settingsHeader = (SettingsHeader)dpo;
            if (string.IsNullOrEmpty((string)args.NewValue))
            {
                // Hidden rather than Collapsed keeps the button's layout space, so the header does
                // not shift when help text appears.
                settingsHeader.HelpButton.Visibility = Visibility.Hidden;
            }
            else
            {
                settingsHeader.HelpButton.Visibility = Visibility.Visible;
            }
        }

        public SettingsHeader()
        {
            InitializeComponent();
            // Bindings without an explicit source then resolve against this control's own
            // properties.
            DataContext = this;
            if (string.IsNullOrEmpty(HelpString))
            {
                HelpButton.Visibility = Visibility.Hidden;
            }
            else
            {
                HelpButton.Visibility = Visibility.Visible;
            }
        }

        private async void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            // The cast requires the hosting window to be a MetroWindow, because the dialog is
            // shown on it.
            await DialogManager.ShowMessageAsync((MahApps.Metro.Controls.MetroWindow)Window.GetWindow(this), "Information", HelpString);
        }
    }
}

/*
 * Code-behind for the save options settings page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace MisaZa.Views.SettingsView
{
    /// <summary>
    /// Interaction logic for SaveOptionsView.xaml
    /// </summary>
    public partial class SaveOptionsView : UserControl
    {
        public SaveOptionsView()
        {
            InitializeComponent();
        }
    }
}

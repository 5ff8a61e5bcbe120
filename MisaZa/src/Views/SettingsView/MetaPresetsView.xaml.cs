/*
 * Code-behind for the presets settings page; the constructor only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;


namespace MisaZa.Views.SettingsView
{
    /// <summary>
    /// Interaction logic for MetaPresetsView.xaml
    /// </summary>
    public partial class MetaPresetsView : UserControl
    {
        public MetaPresetsView()
        {
            InitializeComponent();
        }
    }
}

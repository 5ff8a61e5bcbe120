/*
 * Code-behind for the preset list control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace MisaZa.Views.SettingsView
{
    public partial class MetaPresetsList : UserControl
    {
        public MetaPresetsList()
        {
            InitializeComponent();
        }
    }
}

using MisaZa.Services;
using MisaZa.Utils;
using System.Windows;
using System.Windows.Controls;

namespace MisaZa.Views.SettingsView
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the developer options settings page; it adds nothing beyond loading its XAML
 * layout.
 */
using MisaZa.Services;
using MisaZa.Utils;
using System.Windows;
using System.Windows.Controls;

namespace MisaZa.Views.SettingsView
{
    /// <summary>
    /// Interaction logic for DevOptionsView.xaml
    /// </summary>
    public partial class DevOptionsView : UserControl
    {
        public DevOptionsView()
        {
            InitializeComponent();
        }
    }
}

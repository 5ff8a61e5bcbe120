/*
 * Code-behind for the folder monitor settings page; the constructor only loads its XAML layout.
 */
using MisaZa.Services;
using MisaZa.Utils;
using System.Windows.Controls;

namespace MisaZa.Views.SettingsView
{
    /// <summary>
    /// Interaction logic for FolderMonitorView.xaml
    /// </summary>
    public partial class FolderMonitorView : UserControl
    {
        public FolderMonitorView()
        {
            InitializeComponent();
        }
    }
}

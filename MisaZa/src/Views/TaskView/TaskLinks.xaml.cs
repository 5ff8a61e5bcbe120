/*
 * Code-behind for the task links view. It only loads the XAML layout and keeps no state or event
 * handlers.
 */
using MahApps.Metro.Controls;
using MisaZa.Utils;
using System.Windows;
using System.Windows.Controls;
using DynamicData.Binding;
using System.Reactive.Linq;
using DynamicData;
using PropertyChanged;

namespace MisaZa.Views.TaskView
{
    /// <summary>
    /// Interaction logic for TaskLinks.xaml
    /// </summary>
    public partial class TaskLinks : UserControl
    {
        public TaskLinks()
        {
            InitializeComponent();
        }
    }
}

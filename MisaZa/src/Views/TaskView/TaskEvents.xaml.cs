/*
 * Code-behind for the task events view. It only loads the layout defined in XAML and has no
 * handlers or state of its own.
 */
using MahApps.Metro.Controls;
using MisaZa.Utils;
using System.Windows;
using System.Windows.Controls;
using CutwiseAgentClient;
using DynamicData.Binding;
using System.Reactive.Linq;
using DynamicData;
using PropertyChanged;
using Unity;

namespace MisaZa.Views.TaskView
{
    /// <summary>
    /// Interaction logic for TaskEvents.xaml
    /// </summary>
    public partial class TaskEvents : UserControl
    {
        public TaskEvents()
        {
            InitializeComponent();
        }
    }
}

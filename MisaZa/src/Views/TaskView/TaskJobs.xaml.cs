/*
 * Code-behind for the task jobs view. It only loads the XAML layout and keeps no state or event
 * handlers.
 */
using MisaZa.Utils;
using System.Windows;
using System.Windows.Controls;
using DynamicData.Binding;
using System.Reactive.Linq;
using DynamicData;
using MahApps.Metro.Controls;
using PropertyChanged;
using Unity;

namespace MisaZa.Views.TaskView
{
    /// <summary>
    /// Interaction logic for TaskJobs.xaml
    /// </summary>
    public partial class TaskJobs : UserControl
    {
        public TaskJobs()
        {
            InitializeComponent();

		}
	}
}

/*
 * Code-behind for the tasks table. It loads the XAML layout and subscribes to change notifications
 * from TasksTable's item collection, which fire on additions, removals and on re-sorting or
 * refiltering of the view.
 */
using CutwiseAgentClient;
using MahApps.Metro.Controls.Dialogs;
using MisaZa.Utils;
using MisaZa.Views.TaskView;
using System.Collections.Specialized;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Unity;
using PropertyChanged;

namespace MisaZa.Views.TasksView
{
    /// <summary>
    /// Interaction logic for TasksView.xaml
    /// </summary>
    public partial class TasksView : UserControl
    {
        public TasksView()
        {
            // Must come before the subscription, because TasksTable is assigned only when the XAML
            // loads.
            InitializeComponent();

            ((INotifyCollectionChanged)TasksTable.Items).CollectionChanged += TasksView_CollectionChanged;
        }

        private void TasksView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        private void TasksTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItems is not bindable; the view model keeps the grid's live list.
            ((TasksViewModel)TasksTable.DataContext).SelectedTasks = TasksTable.SelectedItems;
        }
    }
}

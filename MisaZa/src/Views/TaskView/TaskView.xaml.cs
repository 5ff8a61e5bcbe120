/*
 * Code-behind for a single task view. It only loads the XAML layout and adds no behaviour.
 */
using CutwiseAgentClient;
using MisaZa.Utils;
using System.Windows;
using System.Windows.Controls;
using Unity;

namespace MisaZa.Views.TaskView
{
    /// <summary>
    /// Interaction logic for TaskView.xaml
    /// </summary>
    public partial class TaskView : UserControl
    {
        public TaskView()
        {
            InitializeComponent();
        }
    }
}

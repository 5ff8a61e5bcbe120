/*
 * Code-behind for the file events table, which loads its XAML and listens for changes to the rows
 * the table shows.
 */
using System.Collections.Specialized;
using System.Windows.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace MisaZa.Views.FileEventsView 
{
    public partial class FileEventsView : UserControl
    {
        public FileEventsView()
        {
            InitializeComponent();
            
            ((INotifyCollectionChanged)FileEventsTable.Items).CollectionChanged += FileEventsView_CollectionChanged;
        }

        private void FileEventsView_CollectionChanged(
            object sender, NotifyCollectionChangedEventArgs e)
        {

        }
    }
}

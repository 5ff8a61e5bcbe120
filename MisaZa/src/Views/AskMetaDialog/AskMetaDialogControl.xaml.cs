/*
 * Code-behind for AskMetaDialogControl, which only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace MisaZa.Views.AskMetaDialog 
{
    public partial class AskMetaDialogControl : UserControl
    {
        public AskMetaDialogControl()
        {
            InitializeComponent();
        }
    }
}

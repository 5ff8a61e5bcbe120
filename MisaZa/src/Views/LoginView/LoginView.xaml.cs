/*
 * Code-behind for the login view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace MisaZa.Views.LoginView 
{
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }

    }
}

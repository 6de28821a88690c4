/*
 * Code-behind for the help page; it only loads the page's markup and holds no logic or state.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace QuanoNix.Views
{
    /// <summary>
    /// Interaction logic for HelpView.xaml
    /// </summary>
    public partial class HelpView : UserControl
    {
        public HelpView()
        {
            InitializeComponent();
        }
    }
}

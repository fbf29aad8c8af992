/*
 * Code-behind for a user control whose constructor only loads its XAML markup.
 */
using Drivers;
using System.Windows;
using System.Windows.Controls;

namespace DalvaNiaWPF.Views
{
    public partial class PortTabView : UserControl
    {
        public PortTabView()
        {
            InitializeComponent();
        }
    }
}

/*
 * Defines a WPF window whose constructor only loads its markup-declared content.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Talvomex.Views
{
    /// <summary>
    /// Interaction logic for SetWindow.xaml
    /// </summary>
    public partial class SetWindow : Window
    {
        public SetWindow()
        {
            // Named XAML elements stay null until this call builds them.
            InitializeComponent();
        }
    }
}

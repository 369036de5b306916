using System.Windows;

namespace Talvomex.Views
{
    /// <summary>
    /// Interaction logic for HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow
    {
        /// <summary>
        /// Builds the window from HelpWindow.xaml; no other setup happens here.
        /// </summary>
        public HelpWindow()
        {
            InitializeComponent();
        }
    }
}

using System.Windows.Controls;
using Talvomex.ViewModels;

namespace Talvomex.Views
{
    /// <summary>
    /// The room's side bar: its title, the audience and the chat.
    /// </summary>
    public partial class SidebarInfo : UserControl
    {
        public SidebarInfo()
        {
            InitializeComponent();
            DataContext = new SidebarInfoViewModel(this);
        }
    }
}

using System.Windows;
using Talvomex.Infrastructure.GlobalDefines;
using Talvomex.ViewModels;

namespace Talvomex.Views
{
    /// <summary>
    /// The main window: top bar, side menu, the page and the broadcast room.
    /// </summary>
    public partial class Shell : Window
    {
        private readonly ShellViewModel shellViewModel;

        public Shell()
        {
            InitializeComponent();
            // Set before any child loads: the side menu and the views read it from MainWindow.
            shellViewModel = new ShellViewModel { TopbarWindow = Topbar };
            DataContext = shellViewModel;
        }

        private void Shell_OnLoaded(object sender, RoutedEventArgs e)
        {
            Topbar.InitRoomState();
            shellViewModel.LoadingView(ViewType.HomeWindow);
        }
    }
}

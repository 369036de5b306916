/*
 * Shows a menu window that closes itself when it loses activation or when NavigateMenu raises
 * CloseWindowHandler, using isClosed so that Close runs just once.
 */
using System;
using System.Windows;

namespace Talvomex.Views
{
    public partial class NavigationMenuWindow : Window
    {
        private bool isClosed;
        public NavigationMenuWindow()
        {
            InitializeComponent();
            EventHandler handler = null;
            handler = (sender, args) =>
            {
                // The handler removes itself on first use, so one event closes the window once.
                NavigateMenu.CloseWindowHandler -= handler;
                if (!isClosed)
                {
                    isClosed = true;
                    this.Close();
                }
            };
            NavigateMenu.CloseWindowHandler += handler;

        }

        private void NavigationMenuWindow_OnDeactivated(object sender, EventArgs e)
        {
            if (!isClosed)
            {
                isClosed = true;
                this.Close();
            }
        }
    }
}

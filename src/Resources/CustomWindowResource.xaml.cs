/*
 * Handles dragging by the title area and the minimize and close buttons of a window template. Each
 * handler casts the sender's TemplatedParent to Window, so these handlers only work on elements
 * placed inside a Window's control template.
 */
using System.Windows;
using System.Windows.Input;

namespace Talvomex.Resources
{
    public partial class CustomWindowResource
    {
        public CustomWindowResource()
        {
            InitializeComponent();
        }

        private void TitleGrid_OnMouseMove(object sender, MouseEventArgs e)
        {
            var currentWindow = (Window)((FrameworkElement)sender).TemplatedParent;
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                currentWindow.DragMove();
            }
            // Marking the event handled stops the mouse move from bubbling further, whether or not
            // a drag started.
            e.Handled = true;
        }

        private void MinusButton_Click(object sender, RoutedEventArgs e)
        {
            var currentWindow = (Window)((FrameworkElement)sender).TemplatedParent;
            currentWindow.WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            var currentWindow = (Window)((FrameworkElement)sender).TemplatedParent;
            currentWindow.Close();
        }
    }
}

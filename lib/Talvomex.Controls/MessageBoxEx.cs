/*
 * Gives the program one place to show message boxes: each Show overload passes its arguments
 * unchanged to the WPF MessageBox.Show of the same shape and returns the button the user picked.
 */
using System.Windows;

namespace Talvomex.Controls
{
    /// <summary>
    /// The program's message box; shows the system message box with the same arguments.
    /// </summary>
    public static class MessageBoxEx
    {
        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            return MessageBox.Show(messageBoxText, caption);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button,
            MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            return MessageBox.Show(messageBoxText, caption, button, icon, defaultResult);
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button,
            MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            // With an owner the box is modal to that window and opens over it.
            return MessageBox.Show(owner, messageBoxText, caption, button, icon, defaultResult);
        }
    }
}

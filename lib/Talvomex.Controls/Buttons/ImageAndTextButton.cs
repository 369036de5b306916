/*
 * A Button subclass that adds one bool dependency property, IsSelected, for styles and bindings to
 * react to; its default style is looked up under its own type.
 */
using System.Windows;
using System.Windows.Controls;

namespace Talvomex.Controls.Buttons
{
    /// <summary>
    /// A menu-style button whose content is highlighted while IsSelected is set.
    /// </summary>
    public class ImageAndTextButton : Button
    {
        /// <summary>
        /// Registered without metadata, so it defaults to false and has no change callback.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(ImageAndTextButton));

        static ImageAndTextButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageAndTextButton), new FrameworkPropertyMetadata(typeof(ImageAndTextButton)));
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }
    }
}

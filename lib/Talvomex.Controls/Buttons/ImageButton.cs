/*
 * A Button subclass that holds two image sources, an IsAlternative flag and an IsSelected flag as
 * dependency properties, so that a template and data bindings can read and set them. The class
 * only stores these values: no code here picks an image or reacts when a flag changes. Its static
 * constructor points the default style lookup at this type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Talvomex.Controls.Buttons
{
    /// <summary>
    /// A button that shows an image, or its alternative image while IsAlternative is set, under its content.
    /// </summary>
    public class ImageButton : Button
    {
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(ImageButton));

        public static readonly DependencyProperty AlternativeImageSourceProperty =
            DependencyProperty.Register("AlternativeImageSource", typeof(ImageSource), typeof(ImageButton));

        /// <summary>
        /// Defaults to false, like IsSelected, since neither is registered with metadata; the two
        /// image sources default to null.
        /// </summary>
        public static readonly DependencyProperty IsAlternativeProperty =
            DependencyProperty.Register("IsAlternative", typeof(bool), typeof(ImageButton));

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(ImageButton));

        static ImageButton()
        {
            // Without this override the button would take the plain Button style instead of one
            // keyed by ImageButton.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageButton), new FrameworkPropertyMetadata(typeof(ImageButton)));
        }

        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        public ImageSource AlternativeImageSource
        {
            get { return (ImageSource)GetValue(AlternativeImageSourceProperty); }
            set { SetValue(AlternativeImageSourceProperty, value); }
        }

        public bool IsAlternative
        {
            get { return (bool)GetValue(IsAlternativeProperty); }
            set { SetValue(IsAlternativeProperty, value); }
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }
    }
}

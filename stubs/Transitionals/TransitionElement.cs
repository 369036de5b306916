// Stand-in for the Transitionals library (TransitionElement host), which no package registry serves.
using System.Windows;
using System.Windows.Controls;

namespace Transitionals
{
    /// <summary>
    /// Shows its Content and plays Transition each time the Content changes.
    /// </summary>
    public class TransitionElement : ContentControl
    {
        public static readonly DependencyProperty TransitionProperty =
            DependencyProperty.Register("Transition", typeof(Transition), typeof(TransitionElement));

        public Transition Transition
        {
            get { return (Transition)GetValue(TransitionProperty); }
            set { SetValue(TransitionProperty, value); }
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (Transition != null && newContent != null)
            {
                Transition.Begin(this);
            }
        }
    }
}

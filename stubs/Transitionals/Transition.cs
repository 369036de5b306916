// Stand-in for the Transitionals library (Transition base class), which no package registry serves.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Transitionals
{
    /// <summary>
    /// An animation that brings new content into view.
    /// </summary>
    public abstract class Transition
    {
        public Duration Duration { get; set; } = new Duration(TimeSpan.FromMilliseconds(500));

        /// <summary>
        /// Plays the transition on the element that has just received its new content.
        /// </summary>
        public void Begin(FrameworkElement target)
        {
            Apply(target, Math.Max(target.ActualWidth, 1), Math.Max(target.ActualHeight, 1));
        }

        protected abstract void Apply(FrameworkElement target, double width, double height);

        /// <summary>
        /// Animates one double property over Duration; done runs once the animation has finished.
        /// </summary>
        protected void Run(IAnimatable owner, DependencyProperty property, double from, double to, Action done = null)
        {
            var animation = new DoubleAnimation(from, to, Duration)
            {
                EasingFunction = new QuadraticEase()
            };
            if (done != null)
            {
                animation.Completed += (sender, e) => done();
            }
            owner.BeginAnimation(property, animation);
        }

        /// <summary>
        /// Shows the target through a clip whose scale grows from 0 to scaleTo; the clip is removed at the end.
        /// </summary>
        protected void RevealThroughClip(FrameworkElement target, Geometry clip, ScaleTransform scale, double scaleTo)
        {
            target.Clip = clip;
            Run(scale, ScaleTransform.ScaleXProperty, 0, scaleTo);
            Run(scale, ScaleTransform.ScaleYProperty, 0, scaleTo, () => target.Clip = null);
        }

        /// <summary>
        /// A closed polygon through the points, placed by the transform.
        /// </summary>
        protected static Geometry Polygon(IList<Point> points, Transform transform)
        {
            var figure = new PathFigure(points[0], new[] { new PolyLineSegment(points.Skip(1), true) }, true);
            return new PathGeometry(new[] { figure }) { Transform = transform };
        }
    }
}

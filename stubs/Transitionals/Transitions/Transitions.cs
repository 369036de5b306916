// Stand-in for the Transitionals library (its Transitions namespace), which no package registry serves.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Transitionals.Transitions
{
    /// <summary>
    /// Fades the new content in.
    /// </summary>
    public class FadeTransition : Transition
    {
        protected override void Apply(FrameworkElement target, double width, double height)
        {
            Run(target, UIElement.OpacityProperty, 0, 1);
        }
    }

    /// <summary>
    /// Fades the new content in while its blur clears.
    /// </summary>
    public class FadeAndBlurTransition : Transition
    {
        protected override void Apply(FrameworkElement target, double width, double height)
        {
            var blur = new BlurEffect();
            target.Effect = blur;
            Run(target, UIElement.OpacityProperty, 0, 1);
            Run(blur, BlurEffect.RadiusProperty, 30, 0, () => target.Effect = null);
        }
    }

    /// <summary>
    /// Turns the new content in about its centre while it fades in.
    /// </summary>
    public class RotateTransition : Transition
    {
        protected override void Apply(FrameworkElement target, double width, double height)
        {
            var rotate = new RotateTransform(0, width / 2, height / 2);
            target.RenderTransform = rotate;
            Run(target, UIElement.OpacityProperty, 0, 1);
            Run(rotate, RotateTransform.AngleProperty, 180, 0, () => target.RenderTransform = Transform.Identity);
        }
    }

    /// <summary>
    /// Rolls the new content down about its top-left corner.
    /// </summary>
    public class RollTransition : Transition
    {
        protected override void Apply(FrameworkElement target, double width, double height)
        {
            var rotate = new RotateTransform();
            target.RenderTransform = rotate;
            Run(rotate, RotateTransform.AngleProperty, -90, 0, () => target.RenderTransform = Transform.Identity);
        }
    }

    /// <summary>
    /// Uncovers the new content from left to right.
    /// </summary>
    public class HorizontalWipeTransition : Transition
    {
        protected override void Apply(FrameworkElement target, double width, double height)
        {
            var scale = new ScaleTransform(0, 1);
            target.Clip = new RectangleGeometry(new Rect(0, 0, width, height), 0, 0, scale);
            Run(scale, ScaleTransform.ScaleXProperty, 0, 1, () => target.Clip = null);
        }
    }

    /// <summary>
    /// Uncovers the new content from top to bottom.
    /// </summary>
    public class VerticalWipeTransition : Transition
    {
        protected override void Apply(FrameworkElement target, double width, double height)
        {
            var scale = new ScaleTransform(1, 0);
            target.Clip = new RectangleGeometry(new Rect(0, 0, width, height), 0, 0, scale);
            Run(scale, ScaleTransform.ScaleYProperty, 0, 1, () => target.Clip = null);
        }
    }

    /// <summary>
    /// Shows the new content through a five-pointed star growing from the centre.
    /// </summary>
    public class StarTransition : Transition
    {
        private const double InnerRadius = 0.4;

        protected override void Apply(FrameworkElement target, double width, double height)
        {
            var points = new Point[10];
            for (var i = 0; i < points.Length; i++)
            {
                var radius = i % 2 == 0 ? 1 : InnerRadius;
                var angle = Math.PI * i / 5 - Math.PI / 2;
                points[i] = new Point(radius * Math.Cos(angle), radius * Math.Sin(angle));
            }
            var scale = new ScaleTransform(0, 0);
            var place = new TransformGroup();
            place.Children.Add(scale);
            place.Children.Add(new TranslateTransform(width / 2, height / 2));
            // The star is done when its inner corners lie beyond the element's corners.
            var halfDiagonal = Math.Sqrt(width * width + height * height) / 2;
            RevealThroughClip(target, Polygon(points, place), scale, halfDiagonal / InnerRadius);
        }
    }

    /// <summary>
    /// Shows the new content through a grid of diamonds that grow until they meet.
    /// </summary>
    public class DiamondsTransition : Transition
    {
        private const int Cells = 4;

        protected override void Apply(FrameworkElement target, double width, double height)
        {
            double cellWidth = width / Cells, cellHeight = height / Cells;
            var diamond = new[]
            {
                new Point(0, -cellHeight / 2), new Point(cellWidth / 2, 0),
                new Point(0, cellHeight / 2), new Point(-cellWidth / 2, 0)
            };
            // One scale drives every diamond; each is moved to the centre of its cell.
            var scale = new ScaleTransform(0, 0);
            var clip = new GeometryGroup();
            for (var row = 0; row < Cells; row++)
            {
                for (var column = 0; column < Cells; column++)
                {
                    var place = new TransformGroup();
                    place.Children.Add(scale);
                    place.Children.Add(new TranslateTransform((column + 0.5) * cellWidth, (row + 0.5) * cellHeight));
                    clip.Children.Add(Polygon(diamond, place));
                }
            }
            RevealThroughClip(target, clip, scale, 2);
        }
    }
}

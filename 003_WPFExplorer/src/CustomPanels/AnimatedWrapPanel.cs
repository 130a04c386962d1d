namespace WPFExplorer.CustomPanels
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Panel that moves each child from its last drawn rectangle toward a target rectangle supplied
    /// through AnimatedArrange, easing over Duration and fading new children in.
    /// </summary>
    public class AnimatedWrapPanel : VirtualizingPanel
    {
        protected Size _availableSize;
        protected Size _prevAvailableSize;
        protected Size _extent;
        protected double _HorizontalOffset;
        public bool IsAnimating;
        public bool animated = false;
        public TimeSpan Duration
        {
            get { return (TimeSpan)this.GetValue(DurationProperty); }
            set { this.SetValue(DurationProperty, value); }
        }
        public static readonly DependencyProperty DurationProperty = DependencyProperty.Register("Duration", typeof(TimeSpan), typeof(AnimatedWrapPanel), new UIPropertyMetadata(TimeSpan.FromMilliseconds(300)));

        public static int itemWidth = 204;
        public static int itemHeight = 104;

        private Dictionary<UIElement, Rect> startPositions = new Dictionary<UIElement, Rect>();
        private Dictionary<UIElement, Rect> currentPositions = new Dictionary<UIElement, Rect>();
        private Dictionary<UIElement, Rect> finalPositions = new Dictionary<UIElement, Rect>();

        private DateTime lastUpdate = DateTime.Now;
        private DateTime startTime = DateTime.Now;
        private DateTime endTime = DateTime.Now;

        protected override void OnClearChildren()
        {
            animated = false;
            startPositions.Clear();
            currentPositions.Clear();
            finalPositions.Clear();
            base.OnClearChildren();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            animated = false;
            base.OnRenderSizeChanged(sizeInfo);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            DateTime now = DateTime.Now;
            // Sets default locations to all new elements

            Rect defaultPosition = new Rect(0, -10, itemWidth, itemHeight);
            foreach (UIElement child in this.InternalChildren)
            {
                if (!startPositions.ContainsKey(child))
                {
                    child.Opacity = 0;
                    currentPositions[child] = defaultPosition;
                    startPositions[child] = defaultPosition;
                }
            }

            // Check for changed layout
            bool flag = false;
            if (!animated)
            {
                foreach (UIElement child in this.InternalChildren)
                {
                    if (startPositions.ContainsKey(child))
                    {
                        Rect s = startPositions[child];
                        // Throws KeyNotFoundException if a child has no target yet, so
                        // AnimatedArrange must run for every child before arrange.
                        Rect v = finalPositions[child];
                        if (s.Left != v.Left || s.Top != v.Top || s.Width != v.Width || s.Height != v.Height)
                        {
                            flag = true;
                            break;
                        }
                    }
                }
            }

            // start animation if needed
            if (flag)
            {
                animated = true;
                IsAnimating = true;
                lastUpdate = now;
                startTime = now;
                // Fixed length from now; a layout change while already animating is not checked,
                // since the loop above runs only when animated is false.
                endTime = lastUpdate.AddMilliseconds(this.Duration.TotalMilliseconds);
            }

            double d = (endTime - now).TotalMilliseconds;
            double e = (now - startTime).TotalMilliseconds;
            // With time 1 every child lands exactly on its target and opacity becomes 1.
            double time = 1; // no animation default

            if (d > 0)
            {
                // Eased fraction in 0..1, e.g. 150 ms into 300 ms gives 0.5.
                time = getCurrentValue(e, 0, 1, Duration.TotalMilliseconds);
            }

            // calculates positions for each element
            foreach (UIElement child in this.InternalChildren)
            {
                if (flag)
                {
                    // Records the new targets so the next pass sees no change and does not
                    // restart.
                    startPositions[child] = finalPositions[child];
                }
                // calculates intermediate position of child
                Rect f = finalPositions[child];
                Rect w = currentPositions[child];
                // Blends from the current rectangle, not the start, so each frame moves a further
                // share of the remaining gap.
                double cX = ((f.Left - w.Left) * time) + w.Left;
                double cY = ((f.Top - w.Top) * time) + w.Top;
                double cWidth = ((f.Width - w.Width) * time) + w.Width;
                double cHeight = ((f.Height - w.Height) * time) + w.Height;
                Rect cCurrent = new Rect(cX, cY, cWidth, cHeight);
                if (child.Opacity != 1)
                    child.Opacity = time;
                child.Arrange(cCurrent);
                currentPositions[child] = cCurrent;
            }
            lastUpdate = now;

            // Removed first so the handler is attached at most once however often arrange runs.
            CompositionTarget.Rendering -= CompositionTarget_Rendering;
            if (d > 0)
            {
                // Forces another arrange on each rendered frame until the end time passes.
                CompositionTarget.Rendering += CompositionTarget_Rendering;
                MainWindow.isAnimating = true;
            }
            else
            {
                MainWindow.isAnimating = false;
                IsAnimating = false;
            }

            // cleanup unused elements
            clean(ref startPositions);
            clean(ref finalPositions);
            clean(ref currentPositions);
            return base.ArrangeOverride(finalSize);
        }

        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            InvalidateArrange();
        }

        private void clean(ref Dictionary<UIElement, Rect> dictionary)
        {
            // Count is the only test, so a swapped child with equal count keeps a stale entry; any
            // child missing from the dictionary throws.
            if (dictionary.Count != this.Children.Count)
            {
                Dictionary<UIElement, Rect> newDic = new Dictionary<UIElement, Rect>();
                foreach (UIElement child in this.InternalChildren)
                {
                    newDic[child] = dictionary[child];
                }
                dictionary = newDic;
            }
        }

        public void AnimatedArrange(UIElement child, Rect finalSize)
        {
            finalPositions[child] = finalSize;
        }

        /// <summary>
        /// Ease-in-out quadratic: accelerates over the first half, decelerates over the second. For
        /// begin 0, change 1: t = 0.25·d gives 0.125, t = 0.5·d gives 0.5.
        /// </summary>
        public double getCurrentValue(double time, double begin, double change, double duration)
        {
            if ((time /= duration / 2) < 1)
                return change / 2 * time * time + begin;
            return -change / 2 * ((--time) * (time - 2) - 1) + begin;
        }
    }
}

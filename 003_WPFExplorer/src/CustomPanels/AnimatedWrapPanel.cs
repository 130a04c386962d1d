/*
 * Arranges children with a timed, eased transition. Callers record each child's target rect
 * through AnimatedArrange, and ArrangeOverride moves every child from its last arranged rect
 * toward that target. When targets differ from the stored start rects, a run of Duration length
 * begins. The panel then hooks CompositionTarget.Rendering so that each frame invalidates arrange
 * again until the time runs out. Three dictionaries keyed by child hold the start, current and
 * target rects, and are pruned to the current children after each pass.
 */
namespace WPFExplorer.CustomPanels
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public class AnimatedWrapPanel : VirtualizingPanel
    {
        protected Size _availableSize;
        protected Size _prevAvailableSize;
        protected Size _extent;
        protected double _HorizontalOffset;
        public bool IsAnimating;
        /// <summary>
        /// Set once a run starts and cleared only by OnClearChildren or OnRenderSizeChanged; while
        /// it is true, ArrangeOverride does not look for changed targets.
        /// </summary>
        public bool animated = false;
        public TimeSpan Duration
        {
            get { return (TimeSpan)this.GetValue(DurationProperty); }
            set { this.SetValue(DurationProperty, value); }
        }
        public static readonly DependencyProperty DurationProperty = DependencyProperty.Register("Duration", typeof(TimeSpan), typeof(AnimatedWrapPanel), new UIPropertyMetadata(TimeSpan.FromMilliseconds(300)));

        /// <summary>
        /// Size of the placeholder rect that new children start from.
        /// </summary>
        public static int itemWidth = 204;
        public static int itemHeight = 104;

        /// <summary>
        /// Target rects as of the last started run; they are compared with finalPositions to detect
        /// a layout change.
        /// </summary>
        private Dictionary<UIElement, Rect> startPositions = new Dictionary<UIElement, Rect>();
        /// <summary>
        /// Rect each child was last arranged at; the next frame interpolates from here.
        /// </summary>
        private Dictionary<UIElement, Rect> currentPositions = new Dictionary<UIElement, Rect>();
        /// <summary>
        /// Target rects supplied through AnimatedArrange; every child needs an entry before
        /// arrange, since the lookups below index it directly.
        /// </summary>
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
                    // New children start invisible just above the top-left corner and fade in as
                    // currentAnim grows.
                    child.Opacity = 0;
                    currentPositions[child] = defaultPosition;
                    startPositions[child] = defaultPosition;
                }
            }

            // Check for changed layout
            bool updateAnim = false;
            if (!animated)
            {
                foreach (UIElement child in this.InternalChildren)
                {
                    if (startPositions.ContainsKey(child))
                    {
                        Rect start = startPositions[child];
                        Rect final = finalPositions[child];
                        if (start.Left != final.Left || start.Top != final.Top || start.Width != final.Width || start.Height != final.Height)
                        {
                            updateAnim = true;
                            break;
                        }
                    }
                }
            }

            // start animation if needed
            if (updateAnim)
            {
                animated = true;
                IsAnimating = true;
                lastUpdate = now;
                startTime = now;
                // With the default 300 ms, a run started at time t ends at t plus 300 ms.
                endTime = lastUpdate.AddMilliseconds(this.Duration.TotalMilliseconds);
            }

            // currentTime drives the easing curve; remainingTime only decides whether a run is
            // still active.
            double remainingTime = (endTime - now).TotalMilliseconds;
            double currentTime = (now - startTime).TotalMilliseconds;
            // With currentAnim 1 every child lands exactly on its target and opacity becomes 1.
            double currentAnim = 1; // no animation default

            if (remainingTime > 0)
            {
                currentAnim = getCurrentValue(currentTime, 0, 1, Duration.TotalMilliseconds);
            }

            // calculates positions for each element
            foreach (UIElement child in this.InternalChildren)
            {
                if (updateAnim)
                {
                    // Copying targets into startPositions makes the next change check see no
                    // difference until new targets arrive.
                    startPositions[child] = finalPositions[child];
                }
                // calculates intermediate position of child
                Rect final = finalPositions[child];
                Rect last = currentPositions[child];
                // Example: last.Left 0, final.Left 204 and currentAnim 0.125 give cX 25.5.
                double cX = ((final.Left - last.Left) * currentAnim) + last.Left;
                double cY = ((final.Top - last.Top) * currentAnim) + last.Top;
                double cWidth = ((final.Width - last.Width) * currentAnim) + last.Width;
                double cHeight = ((final.Height - last.Height) * currentAnim) + last.Height;
                Rect cCurrent = new Rect(cX, cY, cWidth, cHeight);
                // Opacity follows currentAnim until it reaches 1 and is then left alone.
                if (child.Opacity != 1)
                    child.Opacity = currentAnim;
                child.Arrange(cCurrent);
                currentPositions[child] = cCurrent;
            }
            lastUpdate = now;

            // Detaching first keeps at most one handler attached; it is re-added only while time
            // remains, so frames stop invalidating once the run ends.
            CompositionTarget.Rendering -= CompositionTarget_Rendering;
            if (remainingTime > 0)
            {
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

        /// <summary>
        /// Each rendered frame requests another arrange pass, which advances the animation.
        /// </summary>
        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            InvalidateArrange();
        }

        /// <summary>
        /// Rebuilds the dictionary with only the current children when its size differs, dropping
        /// removed ones; ref lets the field itself be replaced.
        /// </summary>
        private void clean(ref Dictionary<UIElement, Rect> dictionary)
        {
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
        /// Quadratic ease-in-out that accelerates over the first half of duration and decelerates
        /// over the second. With duration 300, time 75 gives 0.125, time 225 gives 0.875 and time
        /// 300 gives 1.
        /// </summary>
        public double getCurrentValue(double time, double begin, double change, double duration)
        {
            if ((time /= duration / 2) < 1)
                return change / 2 * time * time + begin;
            return -change / 2 * ((--time) * (time - 2) - 1) + begin;
        }
    }
}

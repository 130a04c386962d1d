/*
 * A virtualizing panel that slides and fades its children from where they last were to target
 * rectangles. Targets are stored per child through AnimatedArrange, and every child must have one
 * before ArrangeOverride runs, since that method reads finalPositions[child] directly. Each
 * arrange pass decides whether a new animation starts, computes an eased fraction of Duration, and
 * arranges every child part way toward its target. While time remains, it hooks
 * CompositionTarget.Rendering so that each rendered frame calls arrange again. Clearing children
 * or a render size change resets the animated flag so that the next arrange can start a fresh
 * animation.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPFExplorer.CustomPanels
{
	public class AnimatedPanel : VirtualizingPanel
	{
		/// <summary>
		/// Size of the off-screen rectangle that new children start from.
		/// </summary>
		public int itemWidth = 204;
		public int itemHeight = 104;

		protected Size _availableSize;
		protected Size _prevAvailableSize;
		protected Size _extent;
		protected double _HorizontalOffset;
		protected double _VerticalOffset;

		public TimeSpan Duration
		{
			get { return (TimeSpan)GetValue(DurationProperty); }
			set { SetValue(DurationProperty, value); }
		}

		public static readonly DependencyProperty DurationProperty =
			DependencyProperty.Register("Duration", typeof(TimeSpan), typeof(AnimatedPanel),
			new UIPropertyMetadata(TimeSpan.FromMilliseconds(300)));

		public bool IsAnimating;
		public bool animated;
		/// <summary>
		/// Per-child rectangles: the target of the last started animation, the last arranged
		/// position, and the latest target set through AnimatedArrange.
		/// </summary>
		Dictionary<UIElement, Rect> startPositions = new Dictionary<UIElement, Rect>();
		Dictionary<UIElement, Rect> currentPositions = new Dictionary<UIElement, Rect>();
		Dictionary<UIElement, Rect> finalPositions = new Dictionary<UIElement, Rect>();

		DateTime lastUpdate = DateTime.Now;
		DateTime startTime = DateTime.Now;
		DateTime endTime = DateTime.Now;

		/// <summary>
		/// Dropping all tracked rectangles makes the next children enter again from off-screen.
		/// </summary>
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
			// Lets the next arrange start a new animation toward the targets computed for the new
			// size.
			animated = false;			
			base.OnRenderSizeChanged(sizeInfo);
		}

		protected override Size ArrangeOverride(Size finalSize)
		{			
			DateTime now = DateTime.Now;
			Rect off_screen = new Rect(0, -10, itemWidth, itemHeight);

			foreach (UIElement child in InternalChildren)
			{
				// A child arranged for the first time starts invisible, just above the top edge.
				if (!startPositions.ContainsKey(child))
				{
					child.Opacity = 0;
					currentPositions[child] = off_screen;
					startPositions[child] = off_screen;
				}
			}

			bool updateAnim = false;

			// Once an animation has started, later target changes do not restart it until animated
			// is reset.
			if (!animated)
			{
				foreach (UIElement child in InternalChildren)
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

			if(updateAnim)
			{
				animated = true;
				IsAnimating = true;
				lastUpdate = now;
				startTime = now;
				// With the default 300 ms, endTime is now plus 300 ms.
				endTime = lastUpdate.AddMilliseconds(Duration.TotalMilliseconds);
			}

			double remainingTime = (endTime - now).TotalMilliseconds;
			double currentTime = (now - startTime).TotalMilliseconds;

			// With no time left the fraction is 1, so every child snaps onto its target.
			double currentAnim = 1;

			if (remainingTime > 0) currentAnim = getCurrentValue(currentTime, 0, 1, Duration.TotalMilliseconds);

			foreach (UIElement child in InternalChildren)
			{
				if(updateAnim)
				{
					// Recording the target as the start means the next comparison finds no change
					// for this child.
					startPositions[child] = finalPositions[child];
				}

				Rect final = finalPositions[child];
				Rect last = currentPositions[child];

				//interpolation
				double x = (final.Left - last.Left) * currentAnim + last.Left;
				double y = (final.Top - last.Top) * currentAnim + last.Top;
				double w = (final.Width - last.Width) * currentAnim + last.Width;
				double h = (final.Height - last.Height) * currentAnim + last.Height;

				Rect r = new Rect(x, y, w, h);

				// Only children still fading in take the fraction as opacity. Once a child reaches
				// 1, it is left alone.
				if (child.Opacity != 1) child.Opacity = currentAnim;

				child.Arrange(r);
				currentPositions[child] = r;
			}

			lastUpdate = now;
			// Removing the handler first keeps it from being attached more than once across
			// passes.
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
			clean(ref startPositions);
			clean(ref finalPositions);
			clean(ref currentPositions);

			return base.ArrangeOverride(finalSize);
		}

		private void CompositionTarget_Rendering(object sender, EventArgs e)
		{
			this.InvalidateArrange();
		}

		/// <summary>
		/// Rebuilds the dictionary with only the current children when its count differs, which
		/// drops entries for removed children.
		/// </summary>
		private void clean(ref Dictionary<UIElement, Rect> dictionary)
		{
			if (dictionary.Count != Children.Count)
			{
				Dictionary<UIElement, Rect> newDictionary = new Dictionary<UIElement, Rect>();
				foreach (UIElement child in InternalChildren)
				{
					newDictionary[child] = dictionary[child];
				}
				dictionary = newDictionary;
			}
		}

		public void AnimatedArrange(UIElement child, Rect finalSize)
		{			
			finalPositions[child] = finalSize;			
		}

		/// <summary>
		/// Quadratic ease-in-out. With duration 300, time 75 gives 0.125 and time 225 gives 0.875.
		/// </summary>
		public double getCurrentValue(double time, double begin, double change, double duration)
		{
			if ((time = time / (duration/2)) < 1)
			{
				return change/2 * time * time + begin;
			}
			return -change/2 * ((--time) * (time-2) - 1) + begin;
		}
		 
	}
}

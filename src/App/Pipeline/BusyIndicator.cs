/*
 * Draws an animated busy spinner: a ring of short radial lines whose opacity fades in a pattern
 * that a dispatcher timer rotates. The timer, started in the constructor, advances AnimationOffset
 * and invalidates the panel, and OnRender reads that offset to shade each line. Dispose only stops
 * the timer.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using System.Windows.Media;

namespace App.Pipeline
{
	internal partial class BusyIndicator : IDisposable
	{
		internal const int AnimationPeriod = 20;

		private SpinnerPanel spinnerPanel;

		private System.Windows.Threading.DispatcherTimer timer;

		internal int AnimationOffset;

		public BusyIndicator()
		{
			spinnerPanel = new SpinnerPanel(this);

			timer = new System.Windows.Threading.DispatcherTimer();
			// At 25 ms per tick and AnimationPeriod ticks per turn, the pattern goes round once
			// every 500 ms.
			timer.Interval = TimeSpan.FromMilliseconds(25.0);
			timer.Tick += OnTick;
			timer.IsEnabled = true;

			spinnerPanel.Margin = new Thickness(3.0);
		}

		// Moves the fade pattern one tick along the ring, so it goes round in AnimationPeriod
		// ticks, and redraws.
		private void OnTick(object sender, EventArgs e)
		{
			// The step is 60 / 20 = 3, the same as the spacing between lines, so the offset runs
			// 0, 3, ..., 57 and then back to 0.
			AnimationOffset = (AnimationOffset + 60 / AnimationPeriod) % 60;
			spinnerPanel.InvalidateVisual();
		}

		public Panel SpinnerView
		{
			get { return spinnerPanel; }
		}

		public void Dispose()
		{
			timer.IsEnabled = false;
		}

		private class SpinnerPanel : Panel
		{
			private readonly BusyIndicator owner;

			public SpinnerPanel(BusyIndicator owner)
			{
				this.owner = owner;
			}

			protected override void OnRender(DrawingContext dc)
			{
				base.OnRender(dc);

				double radius = Math.Min(ActualWidth, ActualHeight) / 2.0;

				Color colorNear = Color.FromArgb(150, 0, 100, 210);
				Color colorFar = Color.FromArgb(0, 0, 100, 210);

				double fadeLength = 30.0;

				double width = 1.5;

				for (int i = 0; i < 360; i += 3)
				{
					double angle = (i / 180.0) * Math.PI + 0.5;

					// The shade repeats every 60 degrees. With offset 0, i = 0 gives ratio 1
					// (alpha 150), i = 15 gives 0.5 (alpha 75), and i from 30 to 57 gives 0, so
					// six fading arcs show.
					double ratio = 1.0 - Math.Min(1.0, ((i + owner.AnimationOffset) % 60) / fadeLength);

					// Near and far differ only in alpha, so the alpha is blended like the RGB channels.
					Pen pen = new Pen(new SolidColorBrush(Color.FromArgb((byte)(colorNear.A * ratio + colorFar.A * (1.0 - ratio)), (byte)(colorNear.R * ratio + colorFar.R * (1.0 - ratio)), (byte)(colorNear.G * ratio + colorFar.G * (1.0 - ratio)), (byte)(colorNear.B * ratio + colorFar.B * (1.0 - ratio)))), width);
					// Each line runs from 20 to 30 pixels out from the point (radius, radius). Y
					// is subtracted because screen y grows downward.
					dc.DrawLine(pen, new Point(radius + Math.Cos(angle) * 20.0, radius - Math.Sin(angle) * 20.0), new Point(radius + Math.Cos(angle) * 30.0, radius - Math.Sin(angle) * 30.0));
				}
			}
		}
	}
}

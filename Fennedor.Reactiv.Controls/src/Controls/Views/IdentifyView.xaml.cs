using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Fennedor.Reactiv.Controls.Views
{
	/// <summary>
	/// Shows identify numbers e.g. when showing the numbers on the control screens.
	/// </summary>
	public partial class IdentifyView : Window
	{
		/// <summary>
		/// A null label is shown as empty text.
		/// </summary>
		public IdentifyView(string labelText)
		{
			InitializeComponent();

			Loaded += IdentifyViewLoaded;

			SetIdentifierText(labelText ?? string.Empty);
		}

		private void SetIdentifierText(string labelText)
		{
			Identifier.Text = labelText;

			// A newline picks the smallest size whatever the length: "12" gets 400, "1234" gets
			// 220, "1\n2" gets 96.
			if (labelText.IndexOf('\n') >= 0)
			{
				// Multi-line text, shrink font size.
				Identifier.FontSize = 96;
			}
			else if (labelText.Length > 3)
			{
				// Long text, shrink font size.
				Identifier.FontSize = 220;
			}
			else
			{
				Identifier.FontSize = 400;
			}
		}

		/// <summary>
		/// The timer starts on Loaded, so the five seconds count from when the window is shown, not
		/// from construction.
		/// </summary>
		private void IdentifyViewLoaded(object sender, RoutedEventArgs e)
		{
			var timer = new DispatcherTimer
			{
				Interval = TimeSpan.FromSeconds(5)
			};
			timer.Tick += TimerTick;
			timer.Start();
		}

		/// <summary>
		/// Runs once: the timer is stopped and both handlers are detached before the window closes.
		/// </summary>
		private void TimerTick(object sender, EventArgs e)
		{
			var timer = (DispatcherTimer)sender;
			timer.Stop();
			timer.Tick -= TimerTick; // Remove so we don't keep leaking references.

			// Remove event handler so we don't keep leaking references.
			Loaded -= IdentifyViewLoaded;

			Close();
		}
	}
}

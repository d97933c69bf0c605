/*
 * A window that casts one visual at a time into TransitionBox, wrapping it in a new ScreenCastPage
 * so the rotate transition runs, with the rotate direction taken from the cast contract string.
 * The public ChangeActiveVisual works as a toggle: casting the same visual instance, or the same
 * identity, a second time clears the cast, and the return value says whether anything is now
 * shown. The ActiveVisual, CurrentVisual and MirrorVisual dependency properties feed the same
 * page. Changing ActiveVisual builds a fresh page, while changing CurrentVisual or MirrorVisual
 * updates the existing page in place only when that side is active. Closing the window is
 * cancelled and the window hides instead.
 */
using ReactiveUI;
using Splat;
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Media;
using Fennedor.Helpers;
using Fennedor.Reactiv.Infrastructure;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
	/// <summary>
	/// Interaction logic for ScreenCast.xaml
	/// </summary>
	public partial class ScreenCast : Window, IScreenCast
	{
		/// <summary>
		/// Resolved again before each transition: "CastRight" and "CastTopRight" rotate right,
		/// "CastTop" rotates up, and anything else rotates left.
		/// </summary>
		private readonly string castContract;
		/// <summary>
		/// Identity of the last non-mirror cast that was shown; a repeat of it toggles the cast
		/// off, and it is reset to null whenever the cast is cleared or mirrored.
		/// </summary>
		private string? currentCastIdentity;

		/// <summary>
		/// "CastLeft" matches no explicit case in ResolveRotateDirection, so it falls through to
		/// the Left default.
		/// </summary>
		public ScreenCast(ScreenCastViewModel scvm) : this(scvm, "CastLeft") { }

		public ScreenCast(ScreenCastViewModel scvm, string castContract)
		{
			this.castContract = castContract;
			this.DataContext = scvm;
			
			InitializeComponent();

			// Runs after InitializeComponent so that the resources declared in XAML can be found
			// by TryFindResource.
			SetRotateTransitionDirection();

			var settings = Locator.Current.GetService<PlayerSettings>();
			// WhenAnyValue emits the current CastBackground first and then each change, so the
			// view model starts in sync with the settings.
			settings.WhenAnyValue(x => x.CastBackground)
						 .Subscribe(x =>
						 {
							 scvm.CastBackground = x;
						 });

			Loaded += ScreenCast_Loaded;
		}

		private void ScreenCast_Loaded(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Defaults to Current; each change rebuilds the page from whichever side is now selected.
		/// </summary>
		public static readonly DependencyProperty ActiveVisualProperty =
			DependencyProperty.Register("ActiveVisual", typeof(ScreenActive), typeof(ScreenCast),
			new PropertyMetadata(ScreenActive.Current, OnActiveVisualChanged));

		public ScreenActive ActiveVisual
		{
			get { return (ScreenActive)GetValue(ActiveVisualProperty); }
			set { SetValue(ActiveVisualProperty, value); }
		}

		private static void OnActiveVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((ScreenCast)d).ChangeActiveVisual((ScreenActive)e.NewValue);
		}

		public static readonly DependencyProperty CurrentVisualProperty =
			DependencyProperty.Register("CurrentVisual", typeof(Visual), typeof(ScreenCast),
			new PropertyMetadata(OnCurrentVisualChanged));

		public Visual CurrentVisual
		{
			get { return (Visual)GetValue(CurrentVisualProperty); }
			set { SetValue(CurrentVisualProperty, value); }
		}

		private static void OnCurrentVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var screenCast = (ScreenCast)d;
			screenCast.UpdateActiveVisual(ScreenActive.Current, e.NewValue as Visual);
		}

		public static readonly DependencyProperty MirrorVisualProperty =
			DependencyProperty.Register("MirrorVisual", typeof(Visual), typeof(ScreenCast),
			new PropertyMetadata(OnMirrorVisualChanged));

		public Visual MirrorVisual
		{
			get { return (Visual)GetValue(MirrorVisualProperty); }
			set { SetValue(MirrorVisualProperty, value); }
		}

		private static void OnMirrorVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
 			var screenCast = (ScreenCast)d;
			screenCast.UpdateActiveVisual(ScreenActive.Mirror, e.NewValue as Visual);
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
		}

		/// <summary>
		/// A new page is built rather than reusing the old one, so TransitionBox animates from the
		/// previous content.
		/// </summary>
		private void ChangeActiveVisual(ScreenActive active)
		{
			SetRotateTransitionDirection();

			var visualPage = new ScreenCastPage();
			switch (active)
			{
				case ScreenActive.Current:
					visualPage.ScreenCastVisual = CurrentVisual;
					break;
				case ScreenActive.Mirror:
					visualPage.ScreenCastVisual = MirrorVisual;
					break;
			}

			TransitionBox.Content = visualPage;
		}

		public void ClearCast()
		{
			// Setting CurrentVisual to null fires OnCurrentVisualChanged, which blanks the shown
			// page when the Current side is active.
			CurrentVisual = null;
			currentCastIdentity = null;
		}

		/// <summary>
		/// Written only when a new visual is actually cast and a level was supplied; toggling off
		/// leaves it unchanged.
		/// </summary>
		public double LastCastedAudioLevel { get; private set; }

		public Window Window => this;
		/// <summary>
		/// Based on visibility, so a window that is hidden rather than closed counts as inactive.
		/// </summary>
		public bool IsActive => this.Visibility == Visibility.Visible;
		public bool ChangeActiveVisual(Visual visual, bool mirror, double? previousAudioLevel = null)
		{
			return ChangeActiveVisual(visual, mirror, null, previousAudioLevel);
		}

		/// <summary>
		/// Worked example: casting visual V with identity "a" shows V and returns true. A second
		/// call with "a", even with another instance, clears the page and returns false. A blank or
		/// whitespace identity only compares instances.
		/// </summary>
		public bool ChangeActiveVisual(Visual visual, bool mirror, string? castIdentity, double? previousAudioLevel = null)
		{
			SetRotateTransitionDirection();

			var visualPage = new ScreenCastPage();

			if (mirror)
			{
				// When the mirror is the same object as the current visual, nothing is shown
				// instead of showing it twice.
				if (MirrorVisual != CurrentVisual)
				{
					visualPage.ScreenCastVisual = MirrorVisual;
				}
				else
				{
					visualPage.ScreenCastVisual = null;
				}

				// Resetting the identity means the next non-mirror request with an earlier
				// identity shows the visual rather than toggling it off.
				currentCastIdentity = null;
			}
			else
			{
				bool hasIdentity = !string.IsNullOrWhiteSpace(castIdentity);
				bool isSameRequest = hasIdentity && string.Equals(castIdentity, currentCastIdentity, StringComparison.Ordinal);
				bool isSameVisualInstance = ReferenceEquals(visual, CurrentVisual);

				if (isSameRequest || isSameVisualInstance)
				{
					visualPage.ScreenCastVisual = null;
					currentCastIdentity = null;
				}
				else
				{
					// Capture the player's audio volume
					if (previousAudioLevel != null)
					{
						this.LastCastedAudioLevel = (double)previousAudioLevel;
					}

					visualPage.ScreenCastVisual = visual;
					currentCastIdentity = hasIdentity ? castIdentity : null;
				}
			}

			TransitionBox.Content = visualPage;
			// Setting CurrentVisual fires OnCurrentVisualChanged, which, when Current is the
			// active side, writes the same visual into the page that was just installed.
			CurrentVisual = visualPage.ScreenCastVisual;
			return CurrentVisual != null;
		}

		private static Transitionals.Transitions.RotateDirection ResolveRotateDirection(string castContract)
		{
			if (string.Equals(castContract, "CastRight", StringComparison.Ordinal)
				|| string.Equals(castContract, "CastTopRight", StringComparison.Ordinal))
			{
				return Transitionals.Transitions.RotateDirection.Right;
			}

			if (string.Equals(castContract, "CastTop", StringComparison.Ordinal))
			{
				return Transitionals.Transitions.RotateDirection.Up;
			}

			return Transitionals.Transitions.RotateDirection.Left;
		}

		private void SetRotateTransitionDirection()
		{
			// If the resource is missing or of another type, the transition keeps whatever
			// direction it already had.
			if (TryFindResource("RotateTransition") is Transitionals.Transitions.RotateTransition rotateTransition)
			{
				rotateTransition.Direction = ResolveRotateDirection(castContract);
			}
		}

		/// <summary>
		/// Only change the visual if it is different - allow for video loop
		/// </summary>
		private void UpdateActiveVisual(ScreenActive active, Visual visual)
		{
			// Writing into the existing page means no transition runs; if the other side is active
			// or no page is shown yet, nothing changes.
			if (ActiveVisual == active)
			{
				var visualPage = TransitionBox.Content as ScreenCastPage;
				if (null != visualPage)
				{
					visualPage.ScreenCastVisual = visual;
				}
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			MaximizeToSecondaryMonitor(true);
		}

		public void MaximizeToSecondaryMonitor(bool state = false)
		{
			var settings = Splat.Locator.Current.GetService<DisplaySettingsViewModel>();

			MetroWindowHelper.Fullscreen(this);
		}

		private void ScreenCastCloseHanlder(object sender, System.ComponentModel.CancelEventArgs e)
		{
			//possible the screenCast might not hide itself the other way. e.g. Alt+F4
			if (this.Visibility == Visibility.Visible)
			{
				this.Hide();
			}

			// The close is always cancelled, so the window instance survives and can be shown
			// again later.
			e.Cancel = true;
		}
	}
}

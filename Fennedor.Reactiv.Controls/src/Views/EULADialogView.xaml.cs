/*
 * Gives the license dialog drag-to-scroll with inertia and enables the view model's buttons once
 * the text is scrolled to its end. Mouse down stops any running glide and records the pointer
 * position. Mouse move scrolls by the vertical pointer delta and keeps that delta as the velocity.
 * Mouse up hooks a per-frame rendering callback that shrinks the velocity each frame and unhooks
 * itself once it drops below 1. The view model is mirrored into DataContext, and deactivation
 * disposes the whole view.
 */
using Fennedor.Reactiv.ViewModels;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using ReactiveUI;
using System.IO;

namespace Fennedor.Reactiv.Views
{
	public partial class EULADialogView : UserControl, IViewFor<EULADialogViewModel>, IActivatableView, IDisposable
	{
		#region Constructor

		public EULADialogView()
		{
			InitializeComponent();
			this.disposables.Add(this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext));

			this.WhenActivated(waDisposables =>
			{
				this.Scroller.PreviewMouseDown += TextSection_PreviewMouseDown;
				this.Scroller.PreviewMouseMove += TextSection_PreviewMouseMove;
				this.Scroller.PreviewMouseUp += TextSection_PreviewMouseUp;

				// On deactivation the view disposes itself, which also ends the WhenActivated
				// subscription and the DataContext binding held in the same container.
				Disposable.Create(() => this.Dispose()).DisposeWith(waDisposables);
			}).DisposeWith(this.disposables);
		}

		#endregion
		
		private void TextSection_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			this.MDown = false;

			CompositionTarget.Rendering += UpdateVelocity;
		}

		/// <summary>
		/// Runs once per rendered frame, so the glide continues after release. For example, a
		/// release velocity of 10 decays as 10 × 0.98ⁿ and falls below 1 after about 114 frames.
		/// </summary>
		private void UpdateVelocity(object sender, EventArgs e)
		{
			this.velocity *= this.drag;

			if (Math.Abs(this.velocity) < 1)
				CompositionTarget.Rendering -= UpdateVelocity; // This will be called gazillion times so remember to stop it!

			// The frame that unhooks still applies its last small step before the glide stops.
			this.Scroller.ScrollToVerticalOffset(this.Scroller.VerticalOffset - this.velocity);
		}

		private void TextSection_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (this.MDown)
			{
				Point currentPosition = e.GetPosition(this);
				// The offset is reduced by the delta so the content follows the pointer: dragging
				// down by 20 px moves the view up by 20 px.
				Vector actualMove = currentPosition - this.lastMPos;

				// This is used for the bounce effect
				this.velocity = actualMove.Y;

				this.Scroller.ScrollToVerticalOffset(this.Scroller.VerticalOffset - actualMove.Y);

				this.lastMPos = currentPosition;
			}
		}

		private void TextSection_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Grabbing the text cancels any glide still running, so the glide and the drag don't
			// both move the offset.
			CompositionTarget.Rendering -= UpdateVelocity;

			this.velocity = 0;
			this.MDown = true;
			this.lastMPos = e.GetPosition(this);
		}

		public EULADialogViewModel ViewModel
		{
			get { return (EULADialogViewModel)GetValue(ViewModelProperty); }
			set { SetValue(ViewModelProperty, value); }
		}

		object IViewFor.ViewModel
		{
			get { return this.ViewModel; }
			set { this.ViewModel = (EULADialogViewModel)value; }
		}

		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(EULADialogViewModel), typeof(EULADialogView));

		public void Dispose()
		{
			this.disposables.Dispose();
		}

		private readonly CompositeDisposable disposables = new CompositeDisposable();

		private bool MDown;
		private Point lastMPos;
		private double velocity;
		/// <summary>
		/// The fraction of velocity kept on each frame; a value closer to 1 gives a longer glide.
		/// </summary>
		private double drag = 0.98;

		private void ContentPresenter_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			if (e.VerticalChange > 0)
			{
				// The buttons are enabled only when a downward scroll lands with the viewport's
				// bottom exactly at the content's end. For example, offset 700 plus viewport 300
				// equals extent 1000.
				if (e.VerticalOffset + e.ViewportHeight == e.ExtentHeight)
				{
					this.ViewModel.ButtonsEnabled = true;
				}
			}
		}
	}
}

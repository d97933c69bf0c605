/*
 * Code-behind for a calendar settings panel. It mirrors its view model into DataContext, bounds
 * its Viewbox width by the player's UI scale factor, and fades its main grid in on each
 * activation. Both subscriptions sit in one CompositeDisposable that Dispose releases at most
 * once.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace Fennedor.Reactiv.Views
{
    using MahApps.Metro;
    using ReactiveUI;
    using System;
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    using Fennedor.Helpers;
    using Fennedor.Services;
    using Fennedor.Reactiv.Services;
    using Fennedor.Reactiv.Controls;
    using Fennedor.Reactiv.Events;
    using Fennedor.Reactiv.ViewModels;
    
    
    /// <summary>
    /// O365CalendarSettingsView
    /// </summary>
    public partial class O365CalendarSettingsView : System.Windows.Controls.UserControl, ReactiveUI.IViewFor<O365CalendarSettingsViewModel>, ReactiveUI.IViewFor, ReactiveUI.IActivatableView, System.IDisposable, System.Windows.Markup.IComponentConnector {
        
        private bool disposed = false;

		#region Fields and Properties

		private readonly System.Reactive.Disposables.CompositeDisposable disposables = new System.Reactive.Disposables.CompositeDisposable();

		public static readonly System.Windows.DependencyProperty ViewModelProperty = System.Windows.DependencyProperty.Register(nameof(ViewModel), typeof(O365CalendarSettingsViewModel), typeof(O365CalendarSettingsView));

		public O365CalendarSettingsViewModel ViewModel {
			get {
				return (O365CalendarSettingsViewModel)GetValue(ViewModelProperty);
			}set {
				SetValue(ViewModelProperty, value);
			}
		}
		
		object IViewFor.ViewModel {
			get {
				return ViewModel;
			}set {
				// Assigning an object of another type sets ViewModel to null through the as cast.
				ViewModel = value as O365CalendarSettingsViewModel;
			}
		}

		#endregion
		
		#region Constructor

		public O365CalendarSettingsView()
        {
            InitializeComponent();
            
			this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
            
			var playerSettings = Splat.DependencyResolverMixins.GetService<Fennedor.Reactiv.PlayerSettings>(Splat.Locator.Current);
			this.Viewbox.MinWidth = 333D * playerSettings.UIScaleFactor;
			// The limits are fixed at construction; at a scale factor of 1.5 they become 499.5 and
			// 999.
			this.Viewbox.MaxWidth = 666D * playerSettings.UIScaleFactor;
		
			this.WhenActivated(d => {
				UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
				// Opacity is reset before the deferred fade, so every activation animates from
				// fully transparent to 1.
				mainGrid.Opacity = 0;
				// ContextIdle queues the fade behind pending work at higher dispatcher priorities,
				// such as layout and render.
				this.Dispatcher.BeginInvoke((Action)(() => {
					UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
				}), DispatcherPriority.ContextIdle);

				// An empty disposable, because deactivation has no cleanup of its own.
				d(System.Reactive.Disposables.Disposable.Create(()=> { }));
			}).DisposeWith(disposables);
		}
		#region IDisposable Support

		protected virtual void Dispose(bool disposing)
		{
			if(!disposed)
			{
				if (disposing)
				{
					// Ends the DataContext binding and the activation hook; this step is skipped
					// when called from the finalizer.
					disposables.Dispose();
				}
				disposed = true;
			}
		}
		
		~O365CalendarSettingsView()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

		#endregion
	}
}

/*
 * Main menu view that mirrors its view model into DataContext, passes key-up events to the view
 * model, and handles folders dropped onto it. A drop is judged by the first dropped path alone and
 * then branches on the app's IsIwbSku flag. With the flag off, a file, the marketplace tab or a
 * folder without write permission each produce a localized warning box; otherwise the presentation
 * command runs with all dropped paths. With the flag on, drops that don't qualify are ignored
 * silently. Subscriptions are released through a dispose pattern that also has a finalizer.
 */
using Fennedor.Reactiv.ViewModels;
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Services;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Controls.Views.Controls;
using Fennedor.Reactiv.Enums;
using CheckBox = System.Windows.Controls.CheckBox;
using Button = System.Windows.Controls.Button;

namespace Fennedor.Reactiv.Views
{
	public partial class MainMenuView : UserControl, IViewFor<MainMenuViewModel>, IDisposable
	{
		public static readonly double WorkspaceUIListDefaultSize = 300;
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(MainMenuViewModel), typeof(MainMenuView), new PropertyMetadata(null));

		private bool disposed;
		private CompositeDisposable disposables = new CompositeDisposable();

		#region Constructor

		public MainMenuView()
		{
			InitializeComponent();
			this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(this.disposables);

			this.WhenActivated(d =>
			{
				Disposable.Create(() =>
				{
				}).DisposeWith(d);
			}).DisposeWith(this.disposables);
		}
		#endregion

		public MainMenuViewModel ViewModel
		{
			get { return (MainMenuViewModel)GetValue(ViewModelProperty); }
			set { SetValue(ViewModelProperty, value); }
		}

		object IViewFor.ViewModel
		{
			get { return this.ViewModel; }
			set { ViewModel = (MainMenuViewModel)value; }
		}

		/// <summary>
		/// The handler is async void because it is an event handler. The null check covers key
		/// events that arrive before a view model is assigned.
		/// </summary>
		private async void MainMenuGrid_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (this.ViewModel != null)
				await this.ViewModel.HandleKeyboardAsync(e);
		}

		/// <summary>
		/// When disposing is true the subscriptions are released. The finalizer passes false and
		/// skips managed objects. The disposed flag makes any further call a no-op, which also
		/// keeps the nulled field from being touched again.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					this.disposables.Dispose();
					this.disposables = null;
				}
				disposed = true;
			}
		}

		~MainMenuView()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			// Cleanup has already run, so the finalizer would only repeat it.
			GC.SuppressFinalize(this);
		}

		private void OnDrop(object sender, DragEventArgs e)
		{
			// Only file-drop data is handled, and only while a view model is present.
			if (this.ViewModel != null && e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				string[] DroppedFilePaths = e.Data.GetData(DataFormats.FileDrop, true) as string[];
				if (DroppedFilePaths != null && DroppedFilePaths.Length > 0)
				{
					// Only the first path's attributes decide which branch runs, even when several
					// paths are dropped.
					FileAttributes attr = Fennedor.Helpers.IO.File.GetAttributes(DroppedFilePaths[0]);

					if (AppInfo.Instance.IsIwbSku == false)
					{
						if ((attr & FileAttributes.Directory) != FileAttributes.Directory)
						{
							// Warnings are shown through UIThreadHelper.Run, using the message box
							// service resolved from Splat's locator. The text comes from localized
							// resources.
							UIThreadHelper.Run(async () => await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("DragAndDropError"), Fennedor.Services.StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning, true));
						}
						else if (AppInfo.Instance.CurrentWorkspaceTab == WorkspaceTabEnum.Online_MarketPlace)
						{
							UIThreadHelper.Run(async () => await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("Workspace_CantCreateInMarketplaceTab"), Fennedor.Services.StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning, true));
						}
						else if (Fennedor.Helpers.IO.Directory.HasWritePermission(DroppedFilePaths[0]) == false)
						{
							IStandardMessageBoxService messageBox = Locator.Current.GetService<IStandardMessageBoxService>();
							UIThreadHelper.Run(async () => await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(string.Format(LocalizationProviderHelper.GetLocalizedValue<string>("Workspace_YouDontHaveAccess"), DroppedFilePaths[0]), Fennedor.Services.StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning, true));
						}
						else
						{
							if (this.ViewModel != null)
								this.ViewModel.NewPublicPresentation.Execute(DroppedFilePaths).Subscribe(_ => { }, _ => { });
						}
					}
					else
					{
						// The branch for the flag being on shows no messages. The dropped path
						// must be a writable folder, or nothing happens.
						if ((attr & FileAttributes.Directory) == FileAttributes.Directory && Fennedor.Helpers.IO.Directory.HasWritePermission(DroppedFilePaths[0]))
						{
							if (AppInfo.Instance.CurrentWorkspaceTab == WorkspaceTabEnum.Local)
							{
								this.ViewModel.NewPublicPresentation.Execute(DroppedFilePaths).Subscribe(_ => { }, _ => { });
							}
							else if (AppInfo.Instance.CurrentWorkspaceTab == WorkspaceTabEnum.Remote  && AppInfo.Instance.ActiveUser is NetworkUser && DroppedFilePaths[0].StartsWith("\\\\"))
							{
								this.ViewModel.NewPublicPresentation.Execute(DroppedFilePaths).Subscribe(_ => { }, _ => { });
							}
						}
					}
				}
			}
		}
	}
}

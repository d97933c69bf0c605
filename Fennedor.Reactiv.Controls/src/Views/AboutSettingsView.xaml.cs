using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services.Tools;

namespace Fennedor.Reactiv.Views;

public class AboutSettingsView : UserControl, IViewFor<AboutSettingsViewModel>, IViewFor, IActivatableView, IComponentConnector
{
	public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(AboutSettingsViewModel), typeof(AboutSettingsView));

	internal StackPanel mainStackPanel;

	internal Viewbox Viewbox;

	internal Button WhatsNew1;

	internal Button QuickStartGuide;

	internal Button License;

	internal Grid UpdateInfoGrid;

	internal StackPanel NoUpdatePanel;

	internal StackPanel ConnectionErrorPanel;

	internal StackPanel UpdatePanel;

	internal StackPanel UpdateDownloading;

	internal TextBlock DownloadingText;

	internal MetroProgressBar ProgBar;

	internal StackPanel GetUpdatePanel;

	internal ProgressBar WaitSpinner;

	private bool _contentLoaded;

	public AboutSettingsViewModel ViewModel
	{
		get
		{
			return (AboutSettingsViewModel)GetValue(ViewModelProperty);
		}
		set
		{
			SetValue(ViewModelProperty, value);
		}
	}

	object IViewFor.ViewModel
	{
		get
		{
			return ViewModel;
		}
		set
		{
			ViewModel = (AboutSettingsViewModel)value;
		}
	}

	public AboutSettingsView()
	{
		InitializeComponent();
		WhenAnyMixin.WhenAnyValue(this, (AboutSettingsView x) => x.ViewModel).BindTo(this, (AboutSettingsView x) => x.DataContext, null, null);
		WaitSpinner.Visibility = Visibility.Visible;
		UpdatePanel.Visibility = Visibility.Collapsed;
		NoUpdatePanel.Visibility = Visibility.Collapsed;
		DownloadingText.Visibility = Visibility.Collapsed;
		ProgBar.Visibility = Visibility.Collapsed;
		PlayerSettings service = Locator.Current.GetService<PlayerSettings>();
		Viewbox.MinWidth = 290.0 * service.UIScaleFactor;
		Viewbox.MaxWidth = 580.0 * service.UIScaleFactor;
		ViewForMixins.WhenActivated(this, async delegate(CompositeDisposable waDisposable)
		{
			WaitSpinner.Visibility = Visibility.Visible;
			UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);
			mainStackPanel.Opacity = 0.0;
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				UIAnimationHelper.OpacityToAnimator(mainStackPanel, 1.0, UIAnimationHelper.SETTINGS_FADE_TIME, null);
			}, DispatcherPriority.ContextIdle);
			await Task.Delay(1000);
			ObservableExtensions.Subscribe(WhenAnyMixin.WhenAnyValue(ViewModel, (AboutSettingsViewModel x) => x.UpdateDownloadAndReady), delegate(bool x)
			{
				if (x)
				{
					UpdateDownloading.Visibility = Visibility.Collapsed;
					GetUpdatePanel.Visibility = Visibility.Visible;
					WaitSpinner.Visibility = Visibility.Collapsed;
				}
				else
				{
					UpdateDownloading.Visibility = Visibility.Visible;
					GetUpdatePanel.Visibility = Visibility.Collapsed;
				}
			}).DisposeWith(waDisposable);
			ObservableExtensions.Subscribe(WhenAnyMixin.WhenAnyValue(ViewModel, (AboutSettingsViewModel x) => x.AppIsUpToDate), delegate(bool x)
			{
				if (x)
				{
					UpdatePanel.Visibility = Visibility.Collapsed;
					NoUpdatePanel.Visibility = Visibility.Visible;
					ProgBar.Visibility = Visibility.Collapsed;
					WaitSpinner.Visibility = Visibility.Collapsed;
				}
				else
				{
					UpdatePanel.Visibility = Visibility.Visible;
					NoUpdatePanel.Visibility = Visibility.Collapsed;
				}
			}).DisposeWith(waDisposable);
			ObservableExtensions.Subscribe(WhenAnyMixin.WhenAnyValue(ViewModel, (AboutSettingsViewModel x) => x.UpdateConnectionError), delegate(bool x)
			{
				if (x)
				{
					ConnectionErrorPanel.Visibility = Visibility.Visible;
					UpdatePanel.Visibility = Visibility.Collapsed;
					NoUpdatePanel.Visibility = Visibility.Collapsed;
					ProgBar.Visibility = Visibility.Collapsed;
					WaitSpinner.Visibility = Visibility.Collapsed;
				}
				else
				{
					ConnectionErrorPanel.Visibility = Visibility.Collapsed;
				}
			}).DisposeWith(waDisposable);
			ObservableExtensions.Subscribe(WhenAnyMixin.WhenAnyValue(ViewModel, (AboutSettingsViewModel x) => x.ShowUpdateProgress), delegate(bool x)
			{
				if (x)
				{
					DownloadingText.Visibility = Visibility.Visible;
					ProgBar.Visibility = Visibility.Visible;
					WaitSpinner.Visibility = Visibility.Collapsed;
				}
				else
				{
					DownloadingText.Visibility = Visibility.Collapsed;
					ProgBar.Visibility = Visibility.Collapsed;
				}
			}).DisposeWith(waDisposable);
			Disposable.Create(delegate
			{
			}).DisposeWith(waDisposable);
		});
	}

	private void UpdateInfoGrid_SizeChanged(object sender, SizeChangedEventArgs e)
	{
	}

	private async void TabItem_TouchDown(object sender, TouchEventArgs e)
	{
		await ViewModel.ShowEULA();
	}

	private async void WhatsNew_ClickAsync(object sender, RoutedEventArgs e)
	{
		await Locator.Current.GetService<WebHelpLaunchService>().ShowHelp("https://help.example/docs/whats-new/", null, false);
	}

	private void QuickStartGuide_Click(object sender, RoutedEventArgs e)
	{
		Locator.Current.GetService<WebHelpLaunchService>().ShowHelp("https://help.example/docs/faq/getting-started/", null, false);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	public void InitializeComponent()
	{
		if (!_contentLoaded)
		{
			_contentLoaded = true;
			Application.LoadComponent(this, new Uri("/Fennedor.Reactiv.Controls;component/views/settings/aboutsettingsview.xaml", UriKind.Relative));
		}
	}

	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[DebuggerNonUserCode]
	void IComponentConnector.Connect(int connectionId, object target)
	{
		switch (connectionId)
		{
		case 1:
			mainStackPanel = (StackPanel)target;
			break;
		case 2:
			Viewbox = (Viewbox)target;
			break;
		case 3:
			WhatsNew1 = (Button)target;
			WhatsNew1.Click += new RoutedEventHandler(WhatsNew_ClickAsync);
			break;
		case 4:
			QuickStartGuide = (Button)target;
			QuickStartGuide.Click += new RoutedEventHandler(QuickStartGuide_Click);
			break;
		case 5:
			License = (Button)target;
			License.TouchDown += new EventHandler<TouchEventArgs>(TabItem_TouchDown);
			break;
		case 6:
			UpdateInfoGrid = (Grid)target;
			break;
		case 7:
			NoUpdatePanel = (StackPanel)target;
			break;
		case 8:
			ConnectionErrorPanel = (StackPanel)target;
			break;
		case 9:
			UpdatePanel = (StackPanel)target;
			break;
		case 10:
			UpdateDownloading = (StackPanel)target;
			break;
		case 11:
			DownloadingText = (TextBlock)target;
			break;
		case 12:
			ProgBar = (MetroProgressBar)target;
			break;
		case 13:
			GetUpdatePanel = (StackPanel)target;
			break;
		case 14:
			WaitSpinner = (ProgressBar)target;
			break;
		default:
			_contentLoaded = true;
			break;
		}
	}
}

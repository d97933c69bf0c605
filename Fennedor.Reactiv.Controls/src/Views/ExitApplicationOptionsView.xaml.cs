using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Threading;
using ReactiveUI;
using Splat;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views;

public class ExitApplicationOptionsView : UserControl, IViewFor<ExitApplicationOptionsViewModel>, IViewFor, IActivatableView, IDisposable, IComponentConnector, IStyleConnector
{
	public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(ExitApplicationOptionsViewModel), typeof(ExitApplicationOptionsView));

	internal Grid mainGrid;

	internal ListBox OptionsList;

	internal TextBlock SelectText;

	internal ScrollViewer scroller;

	private bool _contentLoaded;

	private CompositeDisposable disposables = new CompositeDisposable();

	private bool disposed;

	public ExitApplicationOptionsViewModel ViewModel
	{
		get
		{
			return (ExitApplicationOptionsViewModel)GetValue(ViewModelProperty);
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
			ViewModel = value as ExitApplicationOptionsViewModel;
		}
	}

	public ExitApplicationOptionsView()
	{
		InitializeComponent();
		WhenAnyMixin.WhenAnyValue(this, (ExitApplicationOptionsView x) => x.ViewModel).BindTo(this, (ExitApplicationOptionsView x) => x.DataContext, null, null).DisposeWith(disposables);
		ViewForMixins.WhenActivated(this, delegate(CompositeDisposable d)
		{
			UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
			mainGrid.Opacity = 0.0;
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				UIAnimationHelper.OpacityToAnimator(mainGrid, 1.0, UIAnimationHelper.SETTINGS_FADE_TIME, null);
			}, DispatcherPriority.ContextIdle);
			PlayerSettings service = Locator.Current.GetService<PlayerSettings>();
			SelectText.FontSize = 40.0 * service.UIScaleFactor;
			Disposable.Create(delegate
			{
			}).DisposeWith(d);
		}).DisposeWith(disposables);
	}

	private void StackPanel_MouseUp(object sender, MouseButtonEventArgs e)
	{
		if ((sender as ListBox).SelectedItem is ExitOptionItem exitOptionItem)
		{
			exitOptionItem?.Select();
		}
	}

	private void PackIcon_Loaded(object sender, RoutedEventArgs e)
	{
		FrameworkElement frameworkElement = (FrameworkElement)(sender as ReactivIcon);
		PlayerSettings service = Locator.Current.GetService<PlayerSettings>();
		frameworkElement.Width = 30.0 * service.UIScaleFactor;
		frameworkElement.Height = 30.0 * service.UIScaleFactor;
	}

	private void PackText_Loaded(object sender, RoutedEventArgs e)
	{
		TextBlock textBlock = sender as TextBlock;
		PlayerSettings service = Locator.Current.GetService<PlayerSettings>();
		textBlock.FontSize = 20.0 * service.UIScaleFactor;
	}

	private void CustomText_Loaded(object sender, RoutedEventArgs e)
	{
		TextBlock textBlock = sender as TextBlock;
		PlayerSettings service = Locator.Current.GetService<PlayerSettings>();
		textBlock.FontSize = 20.0 * service.UIScaleFactor;
	}

	private void CustomIcon_Loaded(object sender, RoutedEventArgs e)
	{
		Rectangle rectangle = sender as Rectangle;
		PlayerSettings service = Locator.Current.GetService<PlayerSettings>();
		rectangle.Width = 30.0 * service.UIScaleFactor;
		rectangle.Height = 30.0 * service.UIScaleFactor;
	}

	private void Root_MouseWheel(object sender, MouseWheelEventArgs e)
	{
		DependencyObject obj = e.OriginalSource as DependencyObject;
		if (obj == null)
		{
			return;
		}
		ScrollViewer scrollViewer = Util.FindParent<ScrollViewer>(obj);
		if (scrollViewer != null && (scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible || scrollViewer.ExtentHeight > scrollViewer.ViewportHeight))
		{
			double verticalOffset = scrollViewer.VerticalOffset - (double)e.Delta / 3.0;
			scrollViewer.ScrollToVerticalOffset(verticalOffset);
			e.Handled = true;
		}
	}

	private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
	{
		e.Handled = true;
	}

	protected virtual void Dispose(bool disposing)
	{
		if (!disposed)
		{
			if (disposing && disposables != null && !disposables.IsDisposed)
			{
				disposables.Dispose();
			}
			disposed = true;
		}
	}

	~ExitApplicationOptionsView()
	{
		Dispose(disposing: false);
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	public void InitializeComponent()
	{
		if (!_contentLoaded)
		{
			_contentLoaded = true;
			Application.LoadComponent(this, new Uri("/Fennedor.Reactiv.Controls;component/views/settings/exitapplicationoptionsview.xaml", UriKind.Relative));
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
			mainGrid = (Grid)target;
			break;
		case 2:
			((ScrollViewer)target).ManipulationBoundaryFeedback += new EventHandler<ManipulationBoundaryFeedbackEventArgs>(ScrollViewer_ManipulationBoundaryFeedback);
			break;
		case 3:
			OptionsList = (ListBox)target;
			OptionsList.MouseUp += new MouseButtonEventHandler(StackPanel_MouseUp);
			break;
		case 5:
			SelectText = (TextBlock)target;
			break;
		case 6:
			scroller = (ScrollViewer)target;
			scroller.ManipulationBoundaryFeedback += new EventHandler<ManipulationBoundaryFeedbackEventArgs>(ScrollViewer_ManipulationBoundaryFeedback);
			break;
		default:
			_contentLoaded = true;
			break;
		}
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	void IStyleConnector.Connect(int connectionId, object target)
	{
		if (connectionId == 4)
		{
			((TextBlock)target).Loaded += new RoutedEventHandler(CustomText_Loaded);
		}
	}
}

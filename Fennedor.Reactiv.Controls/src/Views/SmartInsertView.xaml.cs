using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Input;
using Fennedor.Reactiv.ViewModels;
using ReactiveUI;
using Splat;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// The smart-insert layer of a whiteboard sheet: ScribbleSheet calls SetStart with the canvas
    /// point where a double tap or a lasso touch landed on empty canvas; the horizontal/vertical
    /// selector (SmartInsertViewModel's commands) is shown there until one is chosen or the
    /// toolbar ends smart insert (ToolsViewModel.SmartInsertActivated).
    /// </summary>
    public partial class SmartInsertView : UserControl
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private ToolsViewModel tools;

        public SmartInsertView()
        {
            InitializeComponent();
            DataContext = Locator.Current.GetService<SmartInsertViewModel>();

            Loaded += (s, e) =>
            {
                if (tools != null)
                    return;
                tools = Locator.Current.GetService<ToolsViewModel>();
                tools.WhenAnyValue(x => x.SmartInsertActivated)
                    .Subscribe(active =>
                    {
                        if (!active)
                            SelectorPanel.Visibility = Visibility.Collapsed;
                    })
                    .DisposeWith(disposables);
            };
            Unloaded += (s, e) =>
            {
                disposables.Clear();
                tools = null;
            };
        }

        /// <summary>Start point of the insert, in the sheet's canvas coordinates.</summary>
        public Point StartPoint { get; private set; }

        public void SetStart(Point point, ReactivPointerArgs e)
        {
            StartPoint = point;
            Canvas.SetLeft(SelectorPanel, point.X);
            Canvas.SetTop(SelectorPanel, point.Y);
            SelectorPanel.Visibility = Visibility.Visible;
        }

        private void SelectorButton_Click(object sender, RoutedEventArgs e)
        {
            SelectorPanel.Visibility = Visibility.Collapsed;
            if (tools != null)
                tools.SmartInsertActivated = false;
        }
    }
}

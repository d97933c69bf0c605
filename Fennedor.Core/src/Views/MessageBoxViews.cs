using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Fennedor.ViewModels;

namespace Fennedor.Views
{
    /// <summary>
    /// Layout shared by the message box views, built in code: the title, the message and a row of
    /// buttons (the view model's ButtonList), each closing the dialog with its Result.
    /// </summary>
    public abstract class MessageBoxViewBase : UserControl
    {
        protected MessageBoxViewBase()
        {
            var panel = new StackPanel { Margin = new Thickness(16), MinWidth = 300 };

            var title = new TextBlock { FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            title.SetBinding(TextBlock.TextProperty, new Binding("Title"));
            if (HasTitleVisibility)
            {
                title.SetBinding(VisibilityProperty, new Binding("TitleVisibility"));
            }
            panel.Children.Add(title);

            var content = new TextBlock { TextWrapping = TextWrapping.Wrap };
            content.SetBinding(TextBlock.TextProperty, new Binding("Content"));
            if (HasContentVisibility)
            {
                content.SetBinding(VisibilityProperty, new Binding("ContentVisibility"));
            }
            panel.Children.Add(content);

            var button = new FrameworkElementFactory(typeof(Button));
            button.SetBinding(ContentProperty, new Binding("Text"));
            button.SetBinding(Button.CommandParameterProperty, new Binding("Result"));
            button.SetValue(Button.CommandProperty, DialogHost.CloseDialogCommand);
            button.SetValue(MarginProperty, new Thickness(8, 0, 0, 0));
            button.SetValue(MinWidthProperty, 80.0);

            var rowPanel = new FrameworkElementFactory(typeof(StackPanel));
            rowPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            var buttons = new ItemsControl
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0),
                ItemTemplate = new DataTemplate { VisualTree = button },
                ItemsPanel = new ItemsPanelTemplate(rowPanel),
            };
            buttons.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("ButtonList"));
            panel.Children.Add(buttons);

            Content = panel;
        }

        protected abstract bool HasTitleVisibility { get; }

        protected abstract bool HasContentVisibility { get; }
    }

    public class StandardMessageBoxView : MessageBoxViewBase, IViewFor<StandardMessageBoxViewModel>
    {
        protected override bool HasTitleVisibility => true;

        protected override bool HasContentVisibility => true;

        public StandardMessageBoxViewModel ViewModel
        {
            get => DataContext as StandardMessageBoxViewModel;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (StandardMessageBoxViewModel)value;
        }
    }

    public class CustomMessageBoxView : MessageBoxViewBase, IViewFor<CustomMessageBoxViewModel>
    {
        protected override bool HasTitleVisibility => false;

        protected override bool HasContentVisibility => false;

        public CustomMessageBoxViewModel ViewModel
        {
            get => DataContext as CustomMessageBoxViewModel;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (CustomMessageBoxViewModel)value;
        }
    }
}

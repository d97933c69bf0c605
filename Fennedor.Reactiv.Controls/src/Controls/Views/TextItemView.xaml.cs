/*
 * Shows a TextViewModel in TextBlockEl. Instead of binding once at construction, the view waits
 * for each DataContext change and adopts any TextViewModel it receives as ViewModel. It then binds
 * the text, font, colour, alignment and wrapping one way onto the text block. Width and height are
 * bound only when they are positive at that moment.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls.Views
{
    public partial class TextItemView : UserControl, IViewFor<TextViewModel>
    {
        #region Dependency Properties

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(TextViewModel), typeof(TextItemView));

        #endregion

        public TextItemView()
        {
            InitializeComponent();

            // bind on data context changing
            EventExtensions.Events(this)
                .DataContextChanged.Subscribe(x =>
                {
                    // A new DataContext of another type, or null, leaves ViewModel and the
                    // existing bindings as they were.
                    if (x.NewValue is TextViewModel textViewModel)
                    {
                        // ViewModel is assigned before the OneWayBind calls so that they read from
                        // this text view model.
                        ViewModel = textViewModel;
                        this.OneWayBind(ViewModel, vm => vm.Text, v => v.TextBlockEl.Text);
                        this.OneWayBind(ViewModel, vm => vm.FontFamily, v => v.TextBlockEl.FontFamily);
                        this.OneWayBind(ViewModel, vm => vm.FontSize, v => v.TextBlockEl.FontSize);
                        this.OneWayBind(ViewModel, vm => vm.FontStyle, v => v.TextBlockEl.FontStyle);
                        this.OneWayBind(ViewModel, vm => vm.FontWeight, v => v.TextBlockEl.FontWeight);
                        this.OneWayBind(ViewModel, vm => vm.Color, v => v.TextBlockEl.Foreground);
                        this.OneWayBind(ViewModel, vm => vm.TextAlignment, v => v.TextBlockEl.TextAlignment);
                        this.OneWayBind(ViewModel, vm => vm.TextWrapping, v => v.TextBlockEl.TextWrapping);

                        // A Width of zero or less leaves TextBlockEl to size itself horizontally.
                        // The test runs only when the data context arrives, so a width that later
                        // changes from 0 to 300 is not bound.
                        if (textViewModel.Width > 0)
                        {
                            this.OneWayBind(ViewModel, vm => vm.Width, v => v.TextBlockEl.Width);
                        }

                        // Height follows the same rule: it is bound only if it is positive when
                        // the data context arrives.
                        if (textViewModel.Height > 0)
                        {
                            this.OneWayBind(ViewModel, vm => vm.Height, v => v.TextBlockEl.Height);
                        }
                    }
                });

            this.WhenActivated(waDisposables =>
            {
                Disposable.Create(() => { }).DisposeWith(waDisposables);
            });
        }

        public TextViewModel ViewModel
        {
            get => (TextViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TextViewModel)value;
        }
    }
}

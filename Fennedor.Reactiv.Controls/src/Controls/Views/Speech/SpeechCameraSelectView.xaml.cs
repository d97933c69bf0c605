/*
 * Shows the camera selection view for a SpeechCameraSelectViewModel and keeps the view's
 * DataContext equal to that view model. On each activation it sets the add button's visibility
 * once from the view model's combo count. It then follows the current library's conference tab to
 * its webcam collection and tracks the webcam count. That subscription ends when the view
 * deactivates.
 */
#pragma warning disable CS0612
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Speech;

namespace Fennedor.Reactiv.Controls.Views.Speech
{
    /// <summary>
    /// Interaction logic for SpeechCameraSelectView.xaml
    /// </summary>
    public partial class SpeechCameraSelectView : UserControl, IViewFor<SpeechCameraSelectViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(SpeechCameraSelectViewModel), typeof(SpeechCameraSelectView));

        public SpeechCameraSelectViewModel ViewModel
        {
            get => GetValue(ViewModelProperty) as SpeechCameraSelectViewModel;
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as SpeechCameraSelectViewModel;
        }

        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public SpeechCameraSelectView()
        {
            InitializeComponent();

            // Bind ViewModel to the view's DataContext
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                if (ViewModel != null)
                {
                    // Check for existing combos
                    if (ViewModel.Combos.Count > 0)
                    {
                        AddNewBtn.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        AddNewBtn.Visibility = Visibility.Visible;
                    }
                       
                    var libv = AppInfo.Instance.CurrentLibraryVM;
                    // Any missing link in this chain stops here and leaves the combo-based
                    // visibility in place.
                    if (libv == null) return;

                    var conftab = libv.ConferenceTab;
                    if (conftab == null) return;

                    var webcamCollection = conftab.WebcamCollection;
                    if (webcamCollection == null) return;

                    // Update add button visibility when the webcam count changes
                    webcamCollection.WhenAnyValue(x => x.Count)
                        .Subscribe(count =>
                        {
                            // Show add button when no webcams exist, hide when webcams exist
                            if (count > 0)
                            {
                                AddNewBtn.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                AddNewBtn.Visibility = Visibility.Visible;
                            }
                        })
                        .DisposeWith(d);
                }

                Disposable.Create(() => 
                {
                }).DisposeWith(d);
            });
        }
    }
}

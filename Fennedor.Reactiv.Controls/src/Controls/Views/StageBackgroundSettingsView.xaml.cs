/*
 * Code-behind for the stage background settings view. It copies the ViewModel property into
 * DataContext, puts a BrandingImageAdorner on BrandingImageBorder so the branding image can be
 * moved and resized, and keeps its Rx subscriptions in one CompositeDisposable. On loading it
 * binds again if needed and, when the context is a PickBackgroundImageViewModel, answers that
 * model's freemium popup interaction. On unloading it drops every subscription and, under the view
 * model's conditions, saves a PNG snapshot of BackgroundContent as the background's cached
 * preview.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

using Splat;

using ReactiveUI;
using ReactiveUI.Events;

using Fennedor.Controls;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Helpers;
using Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace;
using Fennedor.Reactiv.ViewModels.Speech;

namespace Fennedor.Reactiv.Controls.Views
{
    /// <summary>
    /// Interaction logic for StageBackgroundSettingsView.xaml
    /// </summary>
    public partial class StageBackgroundSettingsView : UserControl, IViewFor<StageBackgroundSettingsViewModel>
    {
        /// <summary>
        /// Registered with empty metadata, so the default is null and there is no change callback;
        /// DataContext follows it through WhenAnyValue in BindDataContext.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            "ViewModel", 
            typeof(StageBackgroundSettingsViewModel), 
            typeof(StageBackgroundSettingsView),
            new PropertyMetadata()
        );

        /// <summary>
        /// Unloading calls Clear rather than Dispose, so this same collection takes new
        /// subscriptions on the next load, and its Count tells Loaded whether the binding is gone.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        private AdornerLayer adornerLayer;

        public StageBackgroundSettingsView()
        {
            InitializeComponent();

            BindDataContext();

            adornerLayer = AdornerLayer.GetAdornerLayer(BrandingImageBorder);
            // The adorner is added once, in the constructor, so it stays on the border across
            // unloads and reloads.
            adornerLayer.Add(new BrandingImageAdorner(BrandingImageBorder));

            this.Unloaded += StageBackgroundSettingsView_UnloadedAsync;
            this.Loaded += StageBackgroundSettingsView_Loaded;
        }

        private void BindDataContext()
        {
            // The Where skips writing DataContext when it already holds this view model; the
            // subscription lives in disposables and ends on unload.
            this.WhenAnyValue(x => x.ViewModel).Where(x => this.DataContext != x).Do(x =>
            {
                
            }).BindTo(this, x => x.DataContext).DisposeWith(disposables);
        }

        private void StageBackgroundSettingsView_Loaded(object sender, RoutedEventArgs e)
        {
            // Bound again only for a view model of its own: a view shown by a DataTemplate keeps the
            // DataContext it inherits, which the binding would otherwise replace with null.
            if (disposables.Count == 0 && ViewModel != null)
            {
                BindDataContext();
            }

            // The handler is registered on each load whose DataContext has this type, and it is
            // removed with the other subscriptions on unload, so a load after an unload does not
            // stack a second one.
            if (DataContext is PickBackgroundImageViewModel pbivm)
            {
                pbivm.ShowPickBackgroundFreemiumPopup.RegisterHandler(async interaction =>
                {
                    string text;
                    Button button;

                    // The input picks the localized title and the button it concerns; any other
                    // option throws inside the handler.
                    switch (interaction.Input)
                    {
                        case PickBackgroundFreemiumPopupOptions.Background:
                            text = LocalizationProviderHelper.GetLocalizedValue<string>("BackgroundMedia");
                            button = FileExplorerButton;
                            break;
                        case PickBackgroundFreemiumPopupOptions.Branding:
                            text = LocalizationProviderHelper.GetLocalizedValue<string>("System_Branding_Title");
                            button = AddBrandingImageButton;
                            break;
                        default:
                            throw new ArgumentException();
                    }

                    var window = Window.GetWindow(this);

                    var buttonTranslatePoint = button.TranslatePoint(new Point(button.ActualWidth / 2, button.ActualHeight / 2), BackgroundContent);
                    var popupDialog = new FreemiumPopupDialog();
                    popupDialog.Text = text;
                    popupDialog.PlacementTarget = window;
                    popupDialog.Placement = PlacementMode.Center;

                    // The output is set only after ShowAsync completes, so the view model's side
                    // of the interaction waits for the popup's task.
                    await popupDialog.ShowAsync();

                    interaction.SetOutput(Unit.Default);
                }).DisposeWith(disposables);
            }
        }

        private void StageBackgroundSettingsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldvalue = e.NewValue;
            var newvalue = ViewModel;
        }

        public StageBackgroundSettingsViewModel ViewModel
        {
            get { return (StageBackgroundSettingsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        /// <summary>
        /// Setting through the interface casts, so a value of any other type throws
        /// InvalidCastException.
        /// </summary>
        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (StageBackgroundSettingsViewModel)value; }
        }

        private void BrandingImage_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Cursor = AppInfo.Instance.CrossArrowsCursor;
        }

        private void BrandingImage_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = AppInfo.Instance.DefaultCursor;
        }

        private async void StageBackgroundSettingsView_UnloadedAsync(object sender, RoutedEventArgs e)
        {
            // Taken before any await, so the rest of the method uses the view model that was
            // current at unload even if ViewModel changes meanwhile.
            var viewModel = ViewModel;

            // Disposes all subscriptions, so the view does not keep reacting after it is unloaded;
            // they are set up again when the view is loaded. This runs before the snapshot is
            // awaited, so a reload during the save keeps the subscriptions it sets up.
            disposables.Clear();

            // A preview is made only for a view in a pitch that has a background and keeps its
            // changes.
            if (viewModel != null && viewModel.InPitch && viewModel.HasBackground && viewModel.KeepChanges)
            {
                BrandingImagePreview.Visibility = Visibility.Visible;

                var snapshot = await ImageHelper.TakeSnapshot(BackgroundContent);

                if (snapshot != null)
                {
                    try
                    {
                        // The preview is named after the background file: a BackgroundPath of
                        // beach.jpg gives beach_preview, in the cache folder for the view model's
                        // folder.
                        var destPath = System.IO.Path.Combine(ReactivSuite.GetCacheFolderPath(viewModel.Folder.AbsolutePath), System.IO.Path.GetFileNameWithoutExtension(viewModel.BackgroundPath) + "_preview");

                        await ImageHelper.SaveAsPngAsync(snapshot, destPath);

                        // Only the PitchLite app refreshes the speech menu's default and user
                        // background lists, after a 300 ms pause; when no SpeechMenuViewModel is
                        // registered, nothing is refreshed.
                        if (AppInfo.Instance.CurrentApp == AppID.PitchLite)
                        {
                            await Task.Delay(300);
                            SpeechMenuViewModel speechMenuViewModel = Locator.Current.GetService<SpeechMenuViewModel>();
                            if (speechMenuViewModel != null)
                            {
                                speechMenuViewModel.RefreshDefaultBackgrounds();
                                speechMenuViewModel.RefreshUserBackgrounds();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while building the path, saving or refreshing is logged, and
                        // the unload carries on.
                        LogHost.Default.Error(ex, "Could not background preview image", nameof(StageBackgroundSettingsView_UnloadedAsync));
                    }
                }

                // Cleared whether or not a snapshot was saved, and only after the path above has
                // read it.
                viewModel.Folder = null;
            }
        }
    }
}

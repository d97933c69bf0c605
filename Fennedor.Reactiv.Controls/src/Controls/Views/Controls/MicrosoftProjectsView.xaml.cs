/*
 * Code-behind for a presentation list that turns a left press on an item into a presentation
 * start, unless the press becomes a hold or is cancelled. Both handlers use the MainMenuViewModel
 * resolved from the Splat locator. They read its RightMouseDown and CancelHold flags and write
 * TouchDown and LastTouchPos. Each start is wrapped in the shell's busy indicator, which is queued
 * before the start and dequeued after it.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using Splat;

using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Models;
using Fennedor.Helpers;
using ReactiveUI;
using System.Windows;

namespace Fennedor.Reactiv.Controls.Views.Controls
{
    public partial class MicrosoftProjectsView : UserControl, IDisposable
    {
        bool disposed;
        CompositeDisposable Disposables { get; } = new CompositeDisposable();
        readonly MainMenuViewModel mainMenuViewModel = Locator.Current.GetService<MainMenuViewModel>();

        public MicrosoftProjectsView()
        {
            InitializeComponent();
        }

        async void ItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement e1 && mainMenuViewModel != null)
            {
                mainMenuViewModel.TouchDown = true;
                mainMenuViewModel.LastTouchPos = e.GetPosition(this);
                // While RightMouseDown is set, the press only records touch state and nothing is
                // started.
                if (!mainMenuViewModel.RightMouseDown)
                {
                    var presentation = e1.DataContext as PresentationModel;
                    // When TouchHold returns true, neither branch below runs, so an item that is
                    // held is never started here.
                    bool held = await Util.TouchHold(e1, TimeSpan.FromSeconds(1));
                    // A cancel set elsewhere during the wait wins over both outcomes: the flag is
                    // consumed by resetting it to false, and TouchDown is cleared.
                    if (mainMenuViewModel.CancelHold)
                    {
                        mainMenuViewModel.CancelHold = false;
                        mainMenuViewModel.TouchDown = false;
                    }
                    else if (!held)
                    {
                        IShellContentViewModel shell = Locator.Current.GetService<IShellContentViewModel>();
                        shell.IsBusyProgressText = Fennedor.Reactiv.Resources.NonTranslatedStrings.LoadingPresentation;
                        shell.QueueIsBusy(this, bgOpacity: 0.5);
                        // Awaiting on the UI thread gives the dispatcher 100 ms to draw the queued
                        // indicator before the start command runs.
                        await Task.Delay(100);
                        // Starting requires Hold to exist as well as a presentation; if either is
                        // missing the indicator is only dequeued. It is dequeued too when
                        // starting throws.
                        if (presentation != null && mainMenuViewModel?.Hold != null)
                        {
                            try
                            {
                                await mainMenuViewModel?.StartPresentation?.Execute(presentation);
                            }
                            catch
                            {
                            }
                        }
                        shell.DeQueueIsBusy(this);
                    }
                }
            }
        }

        /// <summary>
        /// The disposed flag makes repeat calls do nothing, and the CompositeDisposable is released
        /// only when disposing is true, as it is from Dispose().
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                    Disposables.Dispose();
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void MainGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // ReactiveUI command observables do nothing until subscribed; the empty handlers run
            // the command and absorb any error it reports.
            mainMenuViewModel.CancelPresentationMenu.Execute().Subscribe(_ => { }, _ => { });
        }
    }
}

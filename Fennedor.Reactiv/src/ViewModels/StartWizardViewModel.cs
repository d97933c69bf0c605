/*
 * Drives a start wizard of two pages shown in a window host session. Back and Next move
 * CurrentWizardPage by its index in Pages. They also update ShowBack, ShowNext and ShowDone, so
 * the view offers Back only after the first page and offers Done instead of Next on the last. The
 * camera page receives this instance so it can advance the wizard itself through NextCommand.
 * CloseWizardCommand marks the wizard completed in PlayerSettings and closes the session.
 */
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive;
using Fennedor.Services;
using Splat;

namespace Fennedor.Reactiv.ViewModels
{
    public class StartWizardViewModel : ReactiveObject, IReactiveObject<CustomMessageBoxResult>, IWindowHostSessionRequired, IActivatableViewModel, IDisposable
    {
        private ObservableCollection<WizardViewModelBase> pages;
        public ObservableCollection<WizardViewModelBase> Pages
        {
            get => pages;
            // The setter raises no change notification, so bindings see only the collection
            // assigned in the constructor.
            set => pages = value;
        }

        private WizardViewModelBase currentWizardPage;
        public WizardViewModelBase CurrentWizardPage
        {
            get => currentWizardPage;
            set => this.RaiseAndSetIfChanged(ref currentWizardPage, value);
        }

        private bool showDone;
        public bool ShowDone
        {
            get => showDone;
            set => this.RaiseAndSetIfChanged(ref showDone, value);
        }

        /// <summary>
        /// Next and Back start visible and Done starts hidden; the constructor hides Back for the
        /// first page.
        /// </summary>
        private bool showNext = true;
        public bool ShowNext
        {
            get => showNext;
            set => this.RaiseAndSetIfChanged(ref showNext, value);
        }

        private bool showBack = true;
        public bool ShowBack
        {
            get => showBack;
            set => this.RaiseAndSetIfChanged(ref showBack, value);
        }

        public IWindowHostSession Session { get; set; }
        public ViewModelActivator Activator { get; set; }

        public ReactiveCommand<Unit, Unit> BackCommand { get; }
        public ReactiveCommand<Unit, Unit> NextCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseWizardCommand { get; }

        private CompositeDisposable disposables = new CompositeDisposable();

        public StartWizardViewModel()
        {
            this.Activator = new ViewModelActivator();

            this.Pages = new ObservableCollection<WizardViewModelBase>
            {
                new StartWizard_SelectCameraPageViewModel(this),
                new StartWizard_SelectDevicePageViewModel()
            };

            if (this.Pages != null)
            {
                this.CurrentWizardPage = this.Pages[0];
                this.ShowBack = false;
            }

            this.BackCommand = ReactiveCommand.Create(() =>
            {
                // IndexOf returns -1 when the current page is not in Pages; both that case and
                // index 0 leave the page unchanged.
                int pagesIndex = this.Pages.IndexOf(this.CurrentWizardPage);

                if (this.CurrentWizardPage != null && pagesIndex > 0)
                {
                    this.CurrentWizardPage = this.Pages[pagesIndex - 1];
                    this.ShowNext = true;
                    this.ShowDone = false;

                }
                // This check runs after the move, so stepping back to index 0 hides Back, while
                // stepping back to any later index leaves it shown.
                if (this.Pages.IndexOf(this.CurrentWizardPage) == 0)
                {
                    this.ShowBack = false;
                }
            })
            .DisposeWith(disposables);

            this.NextCommand = ReactiveCommand.Create(() =>
            {
                this.ShowBack = true;

                // Example with two pages: from index 0, 0 + 1 < 2 moves to index 1, and then 1 + 1
                // == 2 hides Next and shows Done. From the last page nothing moves. A current page
                // that is not in Pages gives -1, so Next goes to index 0.
                int pagesIndex = this.Pages.IndexOf(this.CurrentWizardPage);

                if (this.CurrentWizardPage != null && pagesIndex + 1 < this.Pages.Count)
                {
                    this.CurrentWizardPage = this.Pages[pagesIndex + 1];
                }
                if (this.Pages.IndexOf(this.CurrentWizardPage) + 1 == this.Pages.Count)
                {
                    this.ShowNext = false;
                    this.ShowDone = true;
                }
            })
            .DisposeWith(disposables);
            
            this.CloseWizardCommand = ReactiveCommand.Create(() =>
            {
                // The completed flag is set before the session closes, and it is set even when no
                // session is assigned.
                Locator.Current.GetService<PlayerSettings>().IsStartWizardCompleted = true;

                this.Session?.Close();
            });

            this.WhenActivated(waDisposables =>
            {
                Disposable.Create(() =>
                {
                }).DisposeWith(waDisposables);
            });
        }

        public void Dispose()
        {
            disposables.Dispose();
        }
    }
}

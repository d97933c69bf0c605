using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Fennedor.Events;
using Fennedor.Helpers;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Resources;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// A menu entry that may also hold child entries in Views; the selected child is
    /// CurrentSettingsView, and ViewSelected tracks whether there is one.
    /// </summary>
    public class SettingsSelectionBase : ReactiveObject, IActivatableViewModel, IDisposable
    {
        private bool disposed = false;
        private CompositeDisposable disposables = new CompositeDisposable();

        private PlayerSettings playerSettings;

        public ViewModelActivator Activator { get; private set; }

        public ObservableCollection<SettingsSelectionBase> Views { get; set; }

        private string icon;

        private bool isCustomIcon;
        private string name;
        private bool hasSubMenu;
        private bool collapsed;
        private bool viewSelected = false;
        private bool disabled;
        /// <summary>
        /// Used until SetLanguageSize measures the child names, which only happens for entries with
        /// HasSubMenu on their first activation.
        /// </summary>
        private double languageSize = 150;

        private double opacity;
        private SettingsSelectionBase currentSettingsView;
        private SettingsSelectionBase previousSettingsView;
        private bool _IsBusy = false;

        public SettingsSelectionBase(PlayerSettings playerSettings, string nameKey, string iconKey, bool customIcon = false)
        {
            Activator = new ViewModelActivator();

            PlayerSettings = playerSettings;
            Icon = iconKey;
            IsCustomIcon = customIcon;
            HasSubMenu = false;
            Collapsed = false;
            ViewSelected = false;
            Opacity = 1;
            Name = GetTranslationSafely(nameKey);

            // Captured by the activation block so the width is measured once; later culture
            // changes update Name but do not re-measure LanguageSize.
            bool firstFire = true;

            LocalizationProviderHelper.Instance.CurrentCultureObservable
           .SubscribeOn(RxApp.MainThreadScheduler)
           .Subscribe(x =>
           {
               Name = GetTranslationSafely(nameKey);
           }).DisposeWith(disposables);

            // WhenAnyValue also fires once on subscribe, so ViewSelected is set here at
            // construction. PreviousSettingsView is only changed by SetPreviousSettingsView or its
            // setter, so it must hold the outgoing entry before CurrentSettingsView is assigned.
            this.WhenAnyValue(x => x.CurrentSettingsView).Subscribe(x =>
            {
                // Select the right previous view anytime the selected settings menu changes
                if (PreviousSettingsView != null)
                {
                    if (PreviousSettingsView.HasSubMenu && PreviousSettingsView.Views != null)
                    {
                        // Deselect the views and uncollapse our menu
                        foreach (SettingsSelectionBase setting in PreviousSettingsView.Views)
                        {
                            setting.Collapsed = false;
                            // Clearing a child's selection fires that child's own handler, so
                            // deselection cascades one more level down.
                            setting.CurrentSettingsView = null; // This will deselect a './Subview/etc' menu option when switching between menus
                        }
                    }
                    // Deselect the views
                    PreviousSettingsView.CurrentSettingsView = null;
                }

                ViewSelected = CurrentSettingsView != null;
            }).DisposeWith(disposables);

            this.WhenActivated(async (CompositeDisposable waDisposable) =>
            {
                // When reactivated with a submenu still selected, the sibling entries stay
                // collapsed so the submenu keeps the space.
                if (CurrentSettingsView != null && CurrentSettingsView.HasSubMenu)
                {
                    // If our currently selected view is a sub-menu, we need to set our view as collapsed.
                    foreach (var view in Views)
                    {
                        view.Collapsed = true;
                    }
                }
                if (firstFire && HasSubMenu)
                {
                    await SetLanguageSize();
                }

                firstFire = false;

                // Runs when the view deactivates, so leaving the menu clears the selection and
                // expands every entry again.
                void RemoveSubmenu()
                {
                    CurrentSettingsView = null; ViewSelected = false;
                    // Need to expand the views.
                    if (Views != null)
                    {
                        foreach (var view in Views)
                        {
                            view.Collapsed = false;
                        }
                    }
                }

                Disposable.Create(RemoveSubmenu).DisposeWith(waDisposable);
            });
        }

        /// <summary>
        /// Fallback order: localized value, then NonTranslatedStrings, then the key itself. An
        /// empty localized string counts as missing.
        /// </summary>
        public static string GetTranslationSafely(string nameKey)
        {
            // Try to get a valid translation, falling back to the app language if we can't
            string name = LocalizationProviderHelper.GetLocalizedValue<string>(nameKey);

            if (string.IsNullOrEmpty(name))
            {
                string appLanguageTranslation;
                if (NonTranslatedStrings.Lookup.TryGetValue(nameKey, out appLanguageTranslation))
                {
                    name = appLanguageTranslation;
                }
                else
                {
                    name = nameKey; // Nothing found in the library. Fallback to the passed nameKey.
                }
            }
            return name;
        }

        protected async Task SetLanguageSize()
        {
            // With no children, nothing is measured and LanguageSize keeps its current value.
            if (Views != null)
            {
                // There appears to be a race condition that says 'Views' is valid, but returns a null.
                // A small delay has been put here to try work around it

                await Task.Delay(10);

                // Find the widest menu item name
                double maxWidth = 0;
                // Views is read after the delay, so entries added during it are measured too.
                foreach (SettingsSelectionBase view in Views)
                {
                    double width = AnimationHelper.MeasureStringMenu(view.Name).Width;
                    if (width > maxWidth)
                    {
                        maxWidth = width;
                    }
                }

                // For example, a widest name of 120 at a UIScaleFactor of 1.5 passes 180 to
                // CalculateFinalMenuWidth.
                LanguageSize = AnimationHelper.CalculateFinalMenuWidth(maxWidth * playerSettings.UIScaleFactor);
            }
        }

        public PlayerSettings PlayerSettings
        {
            get { return playerSettings; }
            private set { this.RaiseAndSetIfChanged(ref playerSettings, value); }
        }

        public bool Disabled
        {
            get { return disabled; }
            set { this.RaiseAndSetIfChanged(ref disabled, value); }
        }

        public bool IsCustomIcon
        {
            get { return isCustomIcon; }
            private set { this.RaiseAndSetIfChanged(ref isCustomIcon, value); }
        }

        public bool ViewSelected
        {
            get { return viewSelected; }
            set { this.RaiseAndSetIfChanged(ref viewSelected, value); }
        }

        public string Icon
        {
            get { return icon; }
            private set { this.RaiseAndSetIfChanged(ref icon, value); }
        }

        public string Name
        {
            get { return name; }
            set { this.RaiseAndSetIfChanged(ref name, value); }
        }

        public SettingsSelectionBase CurrentSettingsView
        {
            get { return currentSettingsView; }
            set { this.RaiseAndSetIfChanged(ref currentSettingsView, value); }
        }

        public SettingsSelectionBase PreviousSettingsView
        {
            get { return previousSettingsView; }
            set { this.RaiseAndSetIfChanged(ref previousSettingsView, value); }
        }

        public bool HasSubMenu
        {
            get { return hasSubMenu; }
            set { this.RaiseAndSetIfChanged(ref hasSubMenu, value); }
        }

        public bool Collapsed
        {
            get { return collapsed; }
            set { this.RaiseAndSetIfChanged(ref collapsed, value); }
        }

        public double Opacity
        {
            get { return opacity; }
            set { this.RaiseAndSetIfChanged(ref opacity, value); }
        }

        public double LanguageSize
        {
            get { return languageSize; }
            set { this.RaiseAndSetIfChanged(ref languageSize, value); }
        }

        public bool IsBusy
        {
            get { return _IsBusy; }
            set { this.RaiseAndSetIfChanged(ref _IsBusy, value); }
        }

        public void SetPreviousSettingsView()
        {
            // Keep track of where we were before this selection
            PreviousSettingsView = CurrentSettingsView;
        }

        /// <summary>
        /// Re-picking the same entry expands the root entries, picking a submenu collapses them,
        /// and clearing the selection expands them. The breadcrumb event is sent in every case.
        /// </summary>
        public void UpdateMenuLayout()
        {
            if (CurrentSettingsView != null)
            {
                // This is a reference comparison. It is true when the selection has not changed
                // since SetPreviousSettingsView, meaning the same entry was picked again.
                if (PreviousSettingsView == CurrentSettingsView)
                {
                    SetViewsCollapsed(false); // Sets our root menu items to be selected instead.
                }
                else
                {
                    SetViewsCollapsed(CurrentSettingsView.HasSubMenu); // Only collapse our menu's if we have subviews
                }
            }
            else
            {
                SetViewsCollapsed(false);
            }

            MessageBus.Current.SendMessage(new SettingsBreadcrumbChangedEvent());
        }

        private void SetViewsCollapsed(bool collapsed)
        {
            if (Views != null)
            {
                foreach (SettingsSelectionBase setting in Views)
                {
                    setting.Collapsed = collapsed;
                }
            }
        }

        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.
        ~SettingsSelectionBase()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        /// <summary>
        /// Only the subscriptions are released, and only when disposing is true; the finalizer
        /// passes false and releases nothing. The disposed flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // If you need thread safety, use a lock around these  
            // operations, as well as in your methods that use the resource. 
            if (!disposed)
            {
                if (disposing)
                {
                    // Dispose all other disposables
                    if (disposables != null && !disposables.IsDisposed)
                        disposables.Dispose();
                    // Cleared so a later call finds nothing to dispose.
                    disposables = null;
                }

                disposed = true;
            }
        }

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {
            Dispose(disposing: true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SuppressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }
    }
}

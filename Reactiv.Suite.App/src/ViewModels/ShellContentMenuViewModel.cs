/*
 * Drives the shell's side menu from the shell content's state. For each normal state it sets the
 * side-nav, collapsed and pinned flags and derives the radio-group visibility and back-button
 * icon, while the commands are passed straight through from the shell content. Collapsed and
 * pinned changes are written back to the player settings only while the shell is in a workspace
 * and the running app is not Huddle. All constructor subscriptions are held in one
 * CompositeDisposable that Dispose releases.
 */
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using Fennedor.Controls;

namespace Fennedor.Reactiv.ViewModels
{
   public class ShellContentMenuViewModel : ReactiveObject, IDisposable
   {
      #region Fields

      private bool disposed;
      /// <summary>
      /// Holds every subscription made in the constructor; Dispose(true) disposes it and sets it to
      /// null.
      /// </summary>
      private CompositeDisposable disposables = new CompositeDisposable();

      /// <summary>
      /// Source of state, settings and the forwarded commands; cleared on Dispose(true).
      /// </summary>
      private ShellContentViewModel shellContent;

      /// <summary>
      /// Local value only; the settings-write checks in the constructor read
      /// AppInfo.Instance.CurrentApp, not this field.
      /// </summary>
      private AppID currentApp = AppID.Window;

      private ObservableAsPropertyHelper<Visibility> radioGroupVisibility;
      private ObservableAsPropertyHelper<Visibility> huddleButtonVisibility;
      private ObservableAsPropertyHelper<ReactivIconKind> backCommandIcon;

      private double gridAnimationMin;
      private double gridAnimationMax = 90;

      private bool collapsed;
      private bool pinned = true;
      private bool showSideNav = true;

      #endregion

      #region Ctors

      public ShellContentMenuViewModel(ShellContentViewModel vm)
      {
         var settings = vm.PlayerSettings;

         shellContent = vm;

         // Only normal states (100 up to below 1000, per ShellStateHelper) pass, so parent and
         // transition states leave the menu as it was.
         var stateChanges = shellContent.WhenAnyValue(x => x.CurrentState)
                                        .Where(state => state.IsNormalState());

         // Besides mapping to a visibility, each state sets ShowSideNav, Collapsed and Pinned as a
         // side effect. The lobby states and the listed launcher and workspace-speech states force
         // an expanded, pinned menu and hide the radio group, while any other normal state
         // restores the saved sidebar settings.
         stateChanges.Select((state) =>
                      {                                                                                 
                         switch (state)
                         {
                            case ShellState.LobbyMain:
                            case ShellState.LobbySpeech:
                               ShowSideNav = false;
                               Collapsed = false;
                               Pinned = true;
                               return Visibility.Collapsed;

                            case ShellState.LauncherBrowser:
                            case ShellState.LauncherHuddle:
                            case ShellState.WorkspaceSpeech:
                               ShowSideNav = true;
                               Collapsed = false;
                               Pinned = true;
                               return Visibility.Collapsed;
                               
                            default:
                               ShowSideNav = true;
                               // Assigning the saved values here also triggers the Pinned and
                               // Collapsed subscriptions, which write the same values back when in
                               // a workspace.
                               Collapsed = settings.SidebarCollapsed;
                               Pinned = settings.SidebarPinned;
                               return Visibility.Visible;
                         }
                      }).ObserveOn(RxApp.MainThreadScheduler)
                      .ToProperty(this, x => x.RadioGroupVisibility, out radioGroupVisibility)
                      .DisposeWith(disposables);

         //hide huddle button in app that does not support it
         Observable.Return(AppInfo.Instance.UseHuddle)
              .Select(supported =>
                      {
                         // Observable.Return emits once, so the huddle button visibility is fixed
                         // at construction from AppInfo.Instance.UseHuddle.
                         return supported ? Visibility.Visible : Visibility.Collapsed;
                      }).ObserveOn(RxApp.MainThreadScheduler)
                      .ToProperty(this, x => x.HuddleButtonVisibility, out huddleButtonVisibility)
                      .DisposeWith(disposables);


         stateChanges.Select(state =>
                             {
                                // Filtered states are at least 100, so only values 100 through 104
                                // show a back arrow; per ShellStateHelper these are the launcher
                                // and lobby normal ranges plus 102. For example, state 105 shows
                                // Close.
                                return (uint)state <= 104U ? ReactivIconKind.ArrowBack : ReactivIconKind.Close;
                             }).ObserveOn(RxApp.MainThreadScheduler)
                      .ToProperty(this, x => x.BackCommandIcon, out backCommandIcon)
                      .DisposeWith(disposables);


         // WhenAnyValue also emits the current value on subscription, so the initial true is saved
         // if the shell is already in a workspace.
         this.WhenAnyValue(x => x.Pinned).Subscribe(x =>
         {
            // Changes made outside a workspace or while the Huddle app runs stay in this view
            // model and are not saved to SidebarPinned.
            if (shellContent.InWorkspace && AppInfo.Instance.CurrentApp != AppID.Huddle)
            {
               settings.SidebarPinned = x;
            }
         }).DisposeWith(disposables);

         // Same rule as for Pinned, applied to SidebarCollapsed.
         this.WhenAnyValue(x => x.Collapsed).Subscribe(x =>
         {
            if (shellContent.InWorkspace && AppInfo.Instance.CurrentApp != AppID.Huddle)
            {
               settings.SidebarCollapsed = x;
            }
         }).DisposeWith(disposables);
      }
      #endregion

      #region Properties

      public bool ShowSideNav
      {
         get { return showSideNav; }
         set { this.RaiseAndSetIfChanged(ref showSideNav, value); }
      }

      public Visibility RadioGroupVisibility
      {
         // Backed by the ToProperty helpers from the constructor; until their source first emits,
         // the default value is returned.
         get { return radioGroupVisibility.Value; }
      }

      public Visibility HuddleButtonVisibility
      {
         get { return huddleButtonVisibility.Value; }
      }

      public ReactivIconKind BackCommandIcon
      {
         get { return backCommandIcon.Value; }
      }

      public AppID CurrentApp
      {
         get { return currentApp; }
         set { this.RaiseAndSetIfChanged(ref currentApp, value); }
      }

      public double GridAnimationMin
      {
         get { return gridAnimationMin; }
         set { this.RaiseAndSetIfChanged(ref gridAnimationMin, value); }
      }

      public double GridAnimationMax
      {
         get { return gridAnimationMax; }
         set { this.RaiseAndSetIfChanged(ref gridAnimationMax, value); }
      }

      public bool Collapsed
      {
         get { return collapsed; }
         set { this.RaiseAndSetIfChanged(ref collapsed, value); }
      }

      public bool Pinned
      {
         get { return pinned; }
         set { this.RaiseAndSetIfChanged(ref pinned, value); }
      }
      #endregion

      #region Commands

      /// <summary>
      /// Forwards the shell content's command; no separate command is created here.
      /// </summary>
      public ReactiveCommand<Unit, Unit> BackCommand
      {
         get { return shellContent.BackCommand; }
      }

      public ReactiveCommand<Unit, Unit> StageCommand
      {
         get { return shellContent.StageCommand; }
      }

      public ReactiveCommand<Unit, Unit> ScribbleCommand
      {
         get { return shellContent.ScribbleCommand; }
      }

      public ReactiveCommand<Unit, Unit> HuddleCommand
      {
         get { return shellContent.HuddleCommand; }
      }

      #endregion

      #region Methods

      /// <summary>
      /// The disposing path releases the subscriptions and the shell content reference. The
      /// finalizer path only marks the instance disposed, since the managed objects it would touch
      /// may already have been finalized.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
         if (!disposed)
         {
            if (disposing)
            {
               disposables.Dispose();
               disposables = null;

               shellContent = null;
            }

            disposed = true;
         }
      }

      ~ShellContentMenuViewModel()
      {
         Dispose(disposing: false);
      }

      public void Dispose()
      {
         // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
         Dispose(disposing: true);
         // Finalization is not needed once resources have been released explicitly.
         GC.SuppressFinalize(this);
      }
      #endregion
   }
}

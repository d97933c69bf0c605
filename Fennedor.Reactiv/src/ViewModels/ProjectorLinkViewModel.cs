/*
 * Projectors that speak the PJLink protocol are shown as a list. The user can select one, switch
 * its input, power it on or off, rename it, delete it and set a default input. Three collections
 * are kept in step by IP address: Projectors is the list the view binds to;
 * projectorService.Projectors holds the live projector objects; projectorService.ProjectorInfoList
 * holds the cache entries that CacheProjectorsAsync saves. The constructor loads the cache and
 * wires the service events. Setting ProjectorSelectedIndex rebuilds InputNames for the chosen
 * entry. A refresh opens a TCP connection, and FindAllCompletedHandler reads the reply, fetches
 * the inputs and adds or removes the live projector.
 */
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Fennedor.Helpers;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Projectors;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Settings page view model whose commands and properties drive the projector page; the
    /// constructor wires everything and activation starts or stops the service.
    /// </summary>
    public class ProjectorLinkViewModel : SettingsSelectionBase
    {
        /// <summary>
        /// Guards Dispose so its body runs only on the first call.
        /// </summary>
        bool disposed;
        /// <summary>
        /// Static, so every instance shares it; it guards InputNames and is handed to WPF so that
        /// bindings take the same lock while other threads change the collection.
        /// </summary>
        static object _syncLock = new object();
        /// <summary>
        /// Holds every command built in the constructor and is disposed once in Dispose.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        private double marginLeft;
        /// <summary>
        /// The view's list; ProjectorSelectedIndex indexes into it and entries are matched to
        /// service objects only by IpAddress.
        /// </summary>
        public ObservableCollection<ProjectorInfo> Projectors { get; set; } = new ObservableCollection<ProjectorInfo>();
        private string statusInfo;
        private string status;
        private int inputSelectedIndex;
        private bool projectorsBusy;
        private bool showConnectionProgress;
        private bool inputsEnabled;
        private int projectorSelectedIndex;
        private int progress;
        private bool showStatus;
        private bool showOnOffSettings;
        private bool showProgress;
        private bool serviceAvailable;
        private bool showProjectors;
        private bool getProjectorsBtnEnabled = true;
        private bool powerOnEnabled;
        private bool showOneRefreshProgress;
        /// <summary>
        /// Stays true until the first "service available" event has refreshed every cached
        /// projector once.
        /// </summary>
        private bool initialCheck = true;
        private bool powerOffEnabled;
        private bool cancelBtnEnabled;  
        /// <summary>
        /// Cleared and rebuilt on each selection change; exactly the entry matching the projector's
        /// selected input name has IsCurrent set.
        /// </summary>
        public ObservableCollection<Inputs> InputNames { get; set; } = new ObservableCollection<Inputs>();
        /// <summary>
        /// Created in the constructor, set up on each activation and closed when that activation
        /// ends.
        /// </summary>
        ProjectorPJLinkService projectorService = null;
        private string currentInput;
        /// <summary>
        /// Holds "None" when the cache entry for the selected projector has an empty default.
        /// </summary>
        private string defaultInput;

        /// <summary>
        /// Design-time constructor that runs the real constructor with fresh settings.
        /// </summary>
        [Obsolete("Only use for design mode support")]
        public ProjectorLinkViewModel() : this(new PlayerSettings())
        {

        }
        /// <summary>
        /// Loads cached projectors, subscribes to three service events, builds the commands and
        /// registers activation handling, in that order.
        /// </summary>
        public ProjectorLinkViewModel(PlayerSettings playerSettings) : base(playerSettings, "Projectors", "ProjectorSettingsIcon", true)
        {
            
            // Stays true until the first ServiceAvailability event clears it.
            ProjectorsBusy = true;
            projectorService = new ProjectorPJLinkService();
            // Fills StoredProjectors; when it stays null the page starts with an empty list.
            projectorService.GetCachedProjectors();
            if (projectorService.StoredProjectors != null)
            {
                try
                {
                    foreach (CacheInfo info in projectorService.StoredProjectors)
                    {
                        // Cached entries start without inputs, which arrive only after a refresh
                        // of that address.
                        ProjectorInfo myInfo = new ProjectorInfo(info.IpAddress, info.Name);
                        Projectors.Add(myInfo);
                        // Copies each entry into the service's cache list, replacing an empty
                        // default with "None"; for example "" becomes "None" while "HDMI1" stays
                        // "HDMI1".
                        projectorService.ProjectorInfoList.Add(new CacheInfo(info.IpAddress, info.Name, info.DefaultInput != "" ? info.DefaultInput : "None"));
                    }
                    if (Projectors.Count > 0)
                    {
                        ShowProjectors = true;
                    }
                    // Runs the full ProjectorSelectedIndex setter, which clears InputNames and
                    // rebuilds them only if the service already holds live projectors.
                    ProjectorSelectedIndex = 0;
                    
                }
                catch { }
            }

            // Mirrors discovery progress; the connection progress indicator hides only when the
            // value is exactly 100.
            projectorService.FindProjectorProgress += (object o, ProjectorProgress e) =>
            {
                Progress = e.Progress;

                if (Progress == 100)
                {
                    ShowConnectionProgress = false;
                }
            };
            // Async handler that updates availability, the status text and the list visibility on
            // every availability report.
            projectorService.ServiceAvailability += async (object o, ServiceAvailableArgs e) =>
            {
                ServiceAvailable = e.IsAvailable;
                GetProjectorsBtnEnabled = e.IsAvailable;
                if (!e.IsAvailable)
                {
                    ShowStatus = true;
                    // Text comes from the localized "NetworkError" resource with an ellipsis
                    // appended.
                    StatusInfo = LocalizationProviderHelper.GetLocalizedValue<string>("NetworkError") + "...";
                }
                else
                {
                    
                    ShowStatus = false;
                    StatusInfo = string.Empty;

                    // Only on the first available report: each cached projector is refreshed in
                    // turn, and awaiting each call waits only until its connection attempt has
                    // started, since results arrive later in FindAllCompletedHandler.
                    if (InitialCheck)
                    {
                        for (int i = 0; i < Projectors.Count; i++)
                        {
                            await ProcessRefreshOneProjector(i);
                        }

                        InitialCheck = false;
                    }


                    
                }

                // Runs whether or not the service is available, so the busy state always ends
                // after the first report.
                ProjectorsBusy = false;
                if (Projectors.Count > 0)
                {
                    ShowProjectors = true;
                    // Reselecting index 0 rebuilds InputNames for the first entry.
                    ProjectorSelectedIndex = 0;
                }
                else
                {
                    showProjectors = false;
                }

                Status = "";
                ShowProgress = false;
            };

            // Runs on any change to the service's live list, additions and removals alike, and
            // adds live projectors whose address is not yet on the page.
            projectorService.Projectors.CollectionChanged += async (object o, NotifyCollectionChangedEventArgs e) =>
            {

                // Power buttons stay off until the setter at the end of this handler re-enables
                // them for a projector that has inputs.
                PowerOffEnabled = false;
                PowerOnEnabled = false;

                ObservableCollection<Fennedor.Reactiv.Services.Projectors.Projector> projectorsList = projectorService.Projectors;

                for (int i = 0; i < projectorsList.Count; i++)
                {
                    Fennedor.Reactiv.Services.Projectors.Projector ProjectorToAdd = projectorsList[i];

                    foreach(ProjectorInfo projector in Projectors)
                    {
                        if (projector.IpAddress == projectorsList[i].IpAddress)
                        {
                            ProjectorToAdd = null;
                            break;
                        }
                        else
                        {
                            ProjectorToAdd = projectorsList[i];
                        }
                    }
                    
                    if (ProjectorToAdd != null)
                    {
                        InputsInfo Inputs = new InputsInfo(ProjectorToAdd.IpAddress, ProjectorToAdd.InputNames, ProjectorToAdd.InputCommands, ProjectorToAdd.SelectedInputIndex);
                        // The new page entry carries the live projector's input names, commands
                        // and selected index.
                        Projectors.Add(new ProjectorInfo(ProjectorToAdd.IpAddress, ProjectorToAdd.Name, Inputs, true));
                        // Only renames a cache entry that already has this address; no new cache
                        // entry is created here.
                        foreach(CacheInfo cacheInfo in projectorService.ProjectorInfoList)
                        {
                            if (cacheInfo.IpAddress == ProjectorToAdd.IpAddress)
                            {
                                cacheInfo.Name = ProjectorToAdd.Name;
                            }
                        }
                        // Saves the cache after each addition, one awaited save per new projector.
                        await projectorService.CacheProjectorsAsync();
                    }
                }

                // When both the live list and the cache are empty, the service's finalize step is
                // called.
                if (projectorService.Projectors.Count == 0 && projectorService.ProjectorInfoList.Count == 0)
                {
                    projectorService.FinalizeProjectorsMethod();
                }
                // Clears the input selection first. Reselecting index 0 then rebuilds InputNames
                // and sets InputSelectedIndex again.
                InputSelectedIndex = -1;
                ProjectorSelectedIndex = 0;
            };

            // Built with Create around an async lambda, so the command's output is the Task itself
            // and the command finishes once discovery has been queued on the thread pool, not when
            // it ends.
            this.ConnectToCachedProjectors = ReactiveCommand.Create(async () =>
            {
                ShowConnectionProgress = true;
                await Task.Run(() =>
                {
                    this.projectorService.IdentifyProjectorsOnNetwork();

                });
            }).DisposeWith(this.disposables);

            // On an empty list the exception surfaces through the command's ThrownExceptions
            // instead of reaching the service.
            this.PowerOnCommand = ReactiveCommand.Create(() =>
            {
                if (Projectors.Count == 0)
                {
                    throw (new Exception("Projectors List in ProjectorLinkViewModel.cs was Empty!"));
                }
                else
                {
                    inputsEnabled = false;
                    // Passes no address. The setter's SelectProjector call is the only place this
                    // view model tells the service which projector is chosen.
                    this.projectorService.PowerOn();
                }
            }).DisposeWith(this.disposables);

            this.PowerOffCommand = ReactiveCommand.Create(() =>
            {
                if (Projectors.Count == 0)
                {
                    throw (new Exception("Projectors List in ProjectorLinkViewModel.cs was Empty!"));
                }
                else
                {
                    inputsEnabled = false;
                    this.projectorService.PowerOff();
                }
            }).DisposeWith(this.disposables);

            // The bool parameter is the power state sent to every live projector, not just the
            // selected one.
            this.PowerAllProjectorsCommand = ReactiveCommand.CreateFromTask((bool x) =>
            {
                return ProcessPowerAllProjectorsCommand(x);
            }).DisposeWith(this.disposables);

            this.EditProjectorFocus = ReactiveCommand.CreateFromTask(() =>
            {
                return ProcessEditProjectorFocus();
            }).DisposeWith(this.disposables);

            this.DeleteProjector = ReactiveCommand.CreateFromTask(() =>
            {
                return ProcessDeleteProjector();
            }).DisposeWith(this.disposables);

            // Refreshes the entry at the current selection, using the same path as the initial
            // check.
            this.RefreshOneProjector = ReactiveCommand.CreateFromTask(() =>
            {
                return ProcessRefreshOneProjector(ProjectorSelectedIndex);
            }).DisposeWith(this.disposables);


            // Switching and defaulting inputs both run on the thread pool and read
            // InputSelectedIndex and ProjectorSelectedIndex at run time.
            this.InputChanged = ReactiveCommand.CreateFromTask(() =>
            {
                return ProcessInputChanged();
            }).DisposeWith(this.disposables);

            this.SetDefaultInput = ReactiveCommand.CreateFromTask(() =>
            {
                return ProcessSetDefaultInput();
            }).DisposeWith(this.disposables);

            // Subscribe to KeyUp events on all windows
            EventManager.RegisterClassHandler(typeof(Window), Keyboard.KeyUpEvent, new KeyEventHandler(HandleKeyUp), true);


            // Each activation starts service setup without awaiting it and schedules Close for
            // when that activation is disposed.
            this.WhenActivated(waDisposables =>
            {
                ShowConnectionProgress = false;

                projectorService.Setup().Forget();

                Disposable.Create(() =>
                {
                    projectorService.Close();
                }).DisposeWith(waDisposables);
                    
            });
        }

        /// <summary>
        /// Forwards a rename to the service, keyed by the projector's address; changes to other
        /// properties are ignored.
        /// </summary>
        private void ProjectorsPropertyChanged(object sender, PropertyChangedEventArgs ev)
        {
            ProjectorInfo projector = sender as ProjectorInfo;
            if (ev.PropertyName == "Name")
            {
                projectorService.ChangeProjectorName(projector.IpAddress, projector.Name);

            }

        }

        /// <summary>
        /// Called for key releases in every Window, because the class handler is registered on the
        /// Window type with handled events included. Releasing Enter commits name edits.
        /// </summary>
        private void HandleKeyUp(object sender, KeyEventArgs e)
        {
            // Check if the Enter key was released
            if (e.Key == Key.Return)
            {
                HandleProjectorLostFocus();
            }
        }

        /// <summary>
        /// Switches the selected projector to the input at InputSelectedIndex, records it on the
        /// page entry, then refreshes CurrentInput and the IsCurrent flags; any exception is
        /// swallowed.
        /// </summary>
        private async Task ProcessInputChanged()
        {
            await Task.Run(() =>
            {
                if (InputSelectedIndex >= 0)
                {
                    try
                    {
                        // Both indexes are checked again because this runs on another thread and
                        // either value may have changed since the command started.
                        if (Projectors.Count > 0 && ProjectorSelectedIndex < Projectors.Count && ProjectorSelectedIndex >= 0 && InputSelectedIndex >= 0)
                        {
                            projectorService.SwitchInput(InputSelectedIndex, Projectors[ProjectorSelectedIndex].IpAddress);

                            Projectors[ProjectorSelectedIndex].Inputs.SelectedIndex = InputSelectedIndex;
                            // CurrentInput is read back through the stored SelectedIndex, so it
                            // names the input that was just switched to.
                            CurrentInput = Projectors[ProjectorSelectedIndex].Inputs.InputNames[Projectors[ProjectorSelectedIndex].Inputs.SelectedIndex];
                            MarkCurrentInput();
                        }
                    }
                    catch (Exception) { }
                }
            });
            
        }

        /// <summary>
        /// Marks the selected projector's selected input as current in InputNames.
        /// </summary>
        private void MarkCurrentInput()
        {
            // Same lock that WPF uses for InputNames, since this runs on a thread-pool thread.
            lock (_syncLock)
            {
                for (int i = 0; i < InputNames.Count; i++)
                {
                    // Each item is replaced with a new Inputs object rather than changed in place,
                    // so the collection raises a replace notification and bound rows redraw. For
                    // example, with [HDMI1, HDMI2] and selected index 1, only HDMI2 gets IsCurrent
                    // set.
                    Inputs input = new Inputs();
                    input.InputName = InputNames[i].InputName;
                    if (Projectors[ProjectorSelectedIndex].Inputs.InputNames[Projectors[ProjectorSelectedIndex].Inputs.SelectedIndex] == InputNames[i].InputName)
                    {
                        input.IsCurrent = true;
                    }
                    else
                    {
                        input.IsCurrent = false;
                    }
                    InputNames[InputNames.IndexOf(InputNames[i])] = input;
                }
            }
        }

        /// <summary>
        /// Switches to the input whose name equals DefaultInput; when no name matches, such as
        /// "None", the index stays 0 and the first input is chosen.
        /// </summary>
        private async Task ProcessSetDefaultInput()
        {
            await Task.Run(() =>
            {
                // A valid InputSelectedIndex is still required, although the target index comes
                // from DefaultInput.
                if (InputSelectedIndex >= 0)
                {
                    try
                    {
                        if (Projectors.Count > 0 && ProjectorSelectedIndex < Projectors.Count && ProjectorSelectedIndex >= 0 && InputSelectedIndex >= 0)
                        {
                            int projectorNamesIndex = 0;
                            foreach (Inputs input in InputNames)
                            {
                                if (input.InputName == this.DefaultInput)
                                {
                                    projectorNamesIndex = InputNames.IndexOf(input);
                                    break;
                                }
                            }

                            projectorService.SwitchInput(projectorNamesIndex, Projectors[ProjectorSelectedIndex].IpAddress);

                            Projectors[ProjectorSelectedIndex].Inputs.SelectedIndex = projectorNamesIndex;
                            CurrentInput = Projectors[ProjectorSelectedIndex].Inputs.InputNames[Projectors[ProjectorSelectedIndex].Inputs.SelectedIndex];
                            MarkCurrentInput();
                        }
                    }
                    catch (Exception) { }
                }
            });

        }

        /// <summary>
        /// Ends name editing on every entry, copies each page name into the cache entry with the
        /// same address, then starts a save without awaiting it; nothing happens without a valid
        /// selection.
        /// </summary>
        public void HandleProjectorLostFocus()
        {
            if (Projectors.Count > 0 && ProjectorSelectedIndex >= 0 && ProjectorSelectedIndex < Projectors.Count)
            {
                foreach (ProjectorInfo projector in Projectors)
                {
                    projector.EditingName = false;
                }

                foreach(CacheInfo cacheInfo in projectorService.ProjectorInfoList)
                {
                    foreach(ProjectorInfo projector in Projectors)
                    {
                        if (cacheInfo.IpAddress == projector.IpAddress)
                        {
                            cacheInfo.Name = projector.Name;
                        }
                    }
                }

                projectorService.CacheProjectorsAsync().Forget();
            }
        }

        /// <summary>
        /// Set only by the selection setter as 40 + index × 300, so index 2 gives 640.
        /// </summary>
        public double MarginLeft
        {
            get => marginLeft;
            set => this.RaiseAndSetIfChanged(ref marginLeft, value);
        }

        public string StatusInfo
        {
            get => statusInfo;
            set => this.RaiseAndSetIfChanged(ref this.statusInfo, value);
        }

        public string Status
        {
            get => status;
            set => this.RaiseAndSetIfChanged(ref this.status, value);
        }
         

        public int InputSelectedIndex
        {
            get => inputSelectedIndex;
            set => this.RaiseAndSetIfChanged(ref this.inputSelectedIndex, value);
        }

        public ReactiveCommand<Unit, Unit> GetProjectorsCommand { get; private set; }

        public bool ProjectorsBusy
        {
            get => projectorsBusy;
            set => this.RaiseAndSetIfChanged(ref this.projectorsBusy, value);
        }

        public bool ShowConnectionProgress
        {
            get => showConnectionProgress;
            set => this.RaiseAndSetIfChanged(ref this.showConnectionProgress, value);
        }

        public bool InputsEnabled
        {
            get => inputsEnabled;
            set => this.RaiseAndSetIfChanged(ref this.inputsEnabled, value);
        }

        /// <summary>
        /// The setter does its work in this order: it clears the inputs, unmarks the old entry,
        /// stores the new index, moves the margin and then rebuilds the inputs. Exceptions are
        /// swallowed.
        /// </summary>
        public int ProjectorSelectedIndex
        {
            get => projectorSelectedIndex;
            set
            {
                try
                {
                    // Registered on every set. It pairs InputNames with _syncLock so that changes
                    // made under the lock on other threads are safe for the bound view.
                    BindingOperations.EnableCollectionSynchronization(InputNames, _syncLock);
                    lock (_syncLock)
                    {
                        InputNames.Clear();
                    }
                    InputsEnabled = false;

                    // Check if the current index is within bounds
                    if (projectorSelectedIndex >= 0 && projectorSelectedIndex < Projectors.Count)
                    {
                        Projectors[projectorSelectedIndex].IsSelected = false; // Reset the previously selected item
                    }

                    // Notifies only when the value differs, but the rest of the setter runs
                    // anyway, so setting the same index again still rebuilds InputNames.
                    this.RaiseAndSetIfChanged(ref projectorSelectedIndex, value);
                    MarginLeft = 40 + ProjectorSelectedIndex * 300;
                    // The check is on the service's live list, not on the chosen entry. A cached
                    // entry that has not been refreshed has no Inputs, so the access below throws
                    // and the catch hides the on/off settings.
                    if (ProjectorSelectedIndex >= 0 && this.projectorService.Projectors.Count > 0)
                    {
                        Projectors[ProjectorSelectedIndex].EditingName = false;
                        Projectors[ProjectorSelectedIndex].IsSelected = true;
                        // Tells the service which address later power commands target.
                        projectorService.SelectProjector(Projectors[ProjectorSelectedIndex].IpAddress);
                        try
                        {
                            // One Inputs row per name in the list, flagged current when it equals
                            // the name at the stored SelectedIndex.
                            Projectors[ProjectorSelectedIndex].Inputs.InputNames.ForEach(input =>
                            {
                                lock (_syncLock)
                                {
                                    Inputs inputs = new Inputs();
                                    inputs.InputName = input;
                                    if (Projectors[ProjectorSelectedIndex].Inputs.InputNames[Projectors[ProjectorSelectedIndex].Inputs.SelectedIndex] == input)
                                    {
                                        inputs.IsCurrent = true;
                                    }
                                    else
                                    {
                                        inputs.IsCurrent = false;
                                    }
                                    InputNames.Add(inputs);
                                }
                            });
                            // Reads the default from the cache entry with this address; without a
                            // matching entry DefaultInput keeps its previous value.
                            foreach(CacheInfo info in projectorService.ProjectorInfoList)
                            {
                                if (info.IpAddress == Projectors[ProjectorSelectedIndex].IpAddress)
                                {
                                    if (info.DefaultInput == "")
                                    {
                                        DefaultInput = "None";
                                    }
                                    else
                                    {
                                        DefaultInput = info.DefaultInput;
                                    }
                                      
                                }
                            }
                            

                            // Restores the input selection recorded for this projector, which the
                            // view then shows as selected.
                            InputSelectedIndex = Projectors[ProjectorSelectedIndex].Inputs.SelectedIndex;
                            CurrentInput = Projectors[ProjectorSelectedIndex].Inputs.InputNames[Projectors[ProjectorSelectedIndex].Inputs.SelectedIndex];
                            // Reached only when the inputs were built without error, so power
                            // controls appear only for projectors with known inputs.
                            ShowOnOffSettings = true;
                            PowerOffEnabled = true;
                            PowerOnEnabled = true;
                        }
                        catch
                        {
                            ShowOnOffSettings = false;
                        }
                    }
                }
                catch { }
                                             
                
            }
        }

        

        /// <summary>
        /// Progress reported by discovery; the value 100 hides the connection indicator.
        /// </summary>
        public int Progress
        {
            get => progress;
            set => this.RaiseAndSetIfChanged(ref this.progress, value);
        }

        public bool ShowStatus
        {
            get => showStatus;
            set => this.RaiseAndSetIfChanged(ref this.showStatus, value);
        }

        public bool ShowOnOffSettings
        {
            get => showOnOffSettings;
            set => this.RaiseAndSetIfChanged(ref this.showOnOffSettings, value);
        }

        public bool ShowProgress
        {
            get => showProgress;
            set => this.RaiseAndSetIfChanged(ref this.showProgress, value);
        }

        public bool ServiceAvailable
        {
            get => serviceAvailable;
            set => this.RaiseAndSetIfChanged(ref this.serviceAvailable, value);
        }

        public bool ShowProjectors
        {
            get => showProjectors;
            set => this.RaiseAndSetIfChanged(ref this.showProjectors, value);
        }

        public bool GetProjectorsBtnEnabled
        {
            get => getProjectorsBtnEnabled;
            set => this.RaiseAndSetIfChanged(ref this.getProjectorsBtnEnabled, value);
        }

        public bool PowerOnEnabled
        {
            get => powerOnEnabled;
            set => this.RaiseAndSetIfChanged(ref this.powerOnEnabled, value);
        }

        public bool ShowOneRefreshProgress
        {
            get => showOneRefreshProgress;
            set => this.RaiseAndSetIfChanged(ref this.showOneRefreshProgress, value);
        }

        /// <summary>
        /// Cleared after the first full refresh pass in the availability handler.
        /// </summary>
        public bool InitialCheck
        {
            get => initialCheck;
            set => this.RaiseAndSetIfChanged(ref this.initialCheck, value);
        }

        public bool PowerOffEnabled
        {
            get => powerOffEnabled;
            set => this.RaiseAndSetIfChanged(ref this.powerOffEnabled, value);
        }

        public bool CancelBtnEnabled
        {
            get => cancelBtnEnabled;
            set => this.RaiseAndSetIfChanged(ref this.cancelBtnEnabled, value);
        }

        public string CurrentInput
        {
            get => currentInput;
            set => this.RaiseAndSetIfChanged(ref this.currentInput, value);
        }

        public string DefaultInput
        {
            get => defaultInput;
            set => this.RaiseAndSetIfChanged(ref this.defaultInput, value);
        }


        public ReactiveCommand<Unit, Unit> PowerOnCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> PowerOffCommand { get; private set; }
        public ReactiveCommand<bool, Unit> PowerAllProjectorsCommand { get; private set; }
        /// <summary>
        /// Output type is Task because the command is built with Create around an async lambda.
        /// </summary>
        public ReactiveCommand<Unit, Task> ConnectToCachedProjectors { get; private set; }
        public ReactiveCommand<Unit, Unit> EditProjectorFocus { get; private set; }
        public ReactiveCommand<Unit, Unit> DeleteProjector { get; private set; }
        public ReactiveCommand<Unit, Unit> RefreshOneProjector { get; private set; }
        public ReactiveCommand<Unit, Unit> InputChanged { get; private set; }

        public ReactiveCommand<Unit, Unit> SetDefaultInput { get; private set; }

        /// <summary>
        /// Runs through UIThreadHelper and calls SetPower on every live projector without awaiting
        /// anything per projector.
        /// </summary>
        private async Task ProcessPowerAllProjectorsCommand(bool powerState)
        {
            await UIThreadHelper.RunAsync(() =>
            {
                foreach(Fennedor.Reactiv.Services.Projectors.Projector projector in projectorService.Projectors)
                {
                    projector.SetPower(powerState);
                }
            });
        }

        /// <summary>
        /// Marks the entry whose address matches the selection as selected and editable, and clears
        /// the selection flag on the others.
        /// </summary>
        private async Task ProcessEditProjectorFocus()
        {
            await UIThreadHelper.RunAsync(() =>
            {
                if (Projectors.Count > 0 && ProjectorSelectedIndex >= 0 && ProjectorSelectedIndex < Projectors.Count)
                {
                    foreach (ProjectorInfo info in Projectors)
                    {
                        if (info.IpAddress == Projectors[ProjectorSelectedIndex].IpAddress)
                        {
                            info.IsSelected = true;
                            info.EditingName = true;
                        }
                        else
                        {
                            info.IsSelected = false;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Asks for confirmation while the settings window is kept from closing. On Yes it removes
        /// the selected projector from the cache list and the page, then starts a save.
        /// </summary>
        private async Task ProcessDeleteProjector()
        {
            await UIThreadHelper.RunAsync(async () =>
            {
                IStandardMessageBoxService iMessageBox = Locator.Current.GetService<IStandardMessageBoxService>();
                SettingsViewModel svm = Locator.Current.GetService<SettingsViewModel>();
                svm.SetWindowClosable(false);
                // The dialog's default answer is No.
                StandardMessageBoxResult answer = await iMessageBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"), LocalizationProviderHelper.GetLocalizedValue<string>("RemoveProjector"), StandardMessageBoxButton.YesNo, StandardMessageBoxImage.Question, StandardMessageBoxResult.No, true);

                if (answer == StandardMessageBoxResult.Yes)
                {
                    // Finds the selected entry by address; if several entries share it, the last
                    // one wins.
                    int projectorToRemoveIndex = -1;
                    if (Projectors.Count > 0 && ProjectorSelectedIndex >= 0 && ProjectorSelectedIndex < Projectors.Count)
                    {
                        for(int  i = 0; i < Projectors.Count; i++)
                        {
                            try
                            {
                                if (Projectors[i].IpAddress == Projectors[ProjectorSelectedIndex].IpAddress)
                                {
                                    projectorToRemoveIndex = i;
                                }
                            } catch { }
                        }
                    }
                    // Removal happens only when a cache entry has the same address; both lists
                    // lose their entry together, and the service's live list is left as it is.
                    for (int i = 0; projectorToRemoveIndex >= 0 && i < projectorService.ProjectorInfoList.Count; i++)
                    {
                        try
                        {
                            if(projectorService.ProjectorInfoList[i].IpAddress == Projectors[projectorToRemoveIndex].IpAddress)
                            {
                                projectorService.ProjectorInfoList.RemoveAt(i);
                                Projectors.RemoveAt(projectorToRemoveIndex);
                                break;
                            }
                        } catch { }
                    }
                    if (Projectors.Count == 0)
                    {
                        ShowProjectors = false;
                    }
                    
                    ShowOnOffSettings = false;
                    projectorService.CacheProjectorsAsync().Forget();

                }
                // Runs after either answer, so the window becomes closable again.
                svm.SetWindowClosable(true);
            });
        }

        /// <summary>
        /// Marks the entry as loading and starts a TCP connect to port 4352 at its address; the
        /// result is handled later in FindAllCompletedHandler with the same index.
        /// </summary>
        private async Task ProcessRefreshOneProjector(int ProjectorIndex)
        {
            await UIThreadHelper.RunAsync(() =>
            {
                Projectors[ProjectorIndex].IsLoading = true;
                string ipaddress = Projectors[ProjectorIndex].IpAddress;
                ShowOneRefreshProgress = true;
                // An entry with no address gets no connection attempt.
                if (ipaddress == null || ipaddress == string.Empty)
                {
                    return;
                }
                // Parse is outside the try, so a malformed address throws out of this lambda
                // instead of being swallowed.
                IPAddress address = IPAddress.Parse(ipaddress);

                Socket connectSocket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                try
                {
                    SocketPermission permission;
                    permission = new SocketPermission(NetworkAccess.Connect, TransportType.Tcp, "", SocketPermission.AllPorts);
                    permission.Demand();
                    IPHostEntry hostInfo = Dns.GetHostEntry("");

                    IPEndPoint remoteEP = new IPEndPoint(address, 4352);

                    // Disables Nagle batching so small writes go out at once.
                    connectSocket.NoDelay = true;

                    SocketAsyncEventArgs connectArgs = new SocketAsyncEventArgs();

                    connectArgs.RemoteEndPoint = remoteEP;

                    connectArgs.UserToken = connectSocket;
                    // Passes the captured ProjectorIndex on, because SocketAsyncEventArgs carries
                    // only the socket as its user token.
                    connectArgs.Completed += (object sender, SocketAsyncEventArgs e) =>
                    {
                        FindAllCompletedHandler(sender, e, ProjectorIndex);
                    };
                    connectSocket.ConnectAsync(connectArgs);
                    
                }

                catch (Exception)
                {
                }
            });

        }

        /// <summary>
        /// Async void and run on the thread pool. A successful connect leaves e.ConnectSocket set
        /// and leads to the reply check; a failed connect leaves it null and the projector is
        /// treated as gone.
        /// </summary>
        public async void FindAllCompletedHandler(object sender, SocketAsyncEventArgs e, int ProjectorIndex)
        {
            await Task.Run(async () =>
            {
                string response = string.Empty;
                if (e.ConnectSocket != null)
                {
                    try
                    {
                        byte[] bytes2 = new byte[1024];
                        // The first Receive blocks until the greeting arrives; the loop then
                        // drains whatever is already buffered, reusing one 1024-byte buffer.
                        int bytesRec = e.ConnectSocket.Receive(bytes2);
                        response = Encoding.ASCII.GetString(bytes2, 0, bytesRec);

                        while (e.ConnectSocket.Available > 0)
                        {
                            bytesRec = e.ConnectSocket.Receive(bytes2);
                            response = response + Encoding.ASCII.GetString(bytes2, 0, bytesRec);
                        }

                        // Only a reply containing the PJLink greeting counts as a projector. Any
                        // other reply marks the entry disconnected below.
                        if (response.Contains("PJLINK"))
                        {
                            // A fresh live object for this address, with ProjectorHasInputsHandler
                            // as its inputs callback.
                            Fennedor.Reactiv.Services.Projectors.Projector projector = new Fennedor.Reactiv.Services.Projectors.Projector(Projectors[ProjectorIndex].IpAddress, ProjectorHasInputsHandler, Projectors[ProjectorIndex].Name);

                           await projector.FetchProjectorInputs();

                            // Up to four 10-second waits, at most 40 seconds, rechecking the input
                            // count before each wait and skipping the rest once inputs exist.
                            if (projector.InputNames.Count == 0)
                            {
                                await Task.Delay(10000);
                            }

                            if (projector.InputNames.Count == 0)
                            {
                                await Task.Delay(10000);
                            }

                            if (projector.InputNames.Count == 0)
                            {
                                await Task.Delay(10000);
                            }

                            if (projector.InputNames.Count == 0)
                            {
                                await Task.Delay(10000);
                            }

                            // The selected input is fetched after the inputs, and
                            // InitialSelectedInputIndex feeds the page entry's Inputs.
                            await projector.FetchProjectorSelectedInput();

                            InputsInfo inputs = new InputsInfo(projector.IpAddress, projector.InputNames, projector.InputCommands, projector.InitialSelectedInputIndex);
                            Projectors[ProjectorIndex].Inputs = inputs;
                            bool addProjector = true;
                            // The live object is added only if no live projector has this address.
                            // Adding it raises the service collection handler, which resets the
                            // selection to the first entry.
                            foreach(Fennedor.Reactiv.Services.Projectors.Projector myProjector in projectorService.Projectors)
                            {
                                if (myProjector.IpAddress == projector.IpAddress)
                                {
                                    addProjector = false;
                                }
                            }


                            if (addProjector)
                            {
                                projectorService.Projectors.Add(projector);
                            }
                            
                            // Clearing IsLoading here makes the check below skip this entry.
                            Projectors[ProjectorIndex].IsConnected = true;
                            ShowOneRefreshProgress = false;
                            Projectors[ProjectorIndex].IsLoading = false;
                        }
                    }
                    catch (Exception){ }
                    // IsLoading still true means the reply lacked the greeting or an exception
                    // occurred, so the entry is marked disconnected; the bounds check covers a
                    // list that shrank meanwhile.
                    if (ProjectorIndex < Projectors.Count && Projectors[ProjectorIndex].IsLoading)
                    {
                        Projectors[ProjectorIndex].IsConnected = false;
                        ShowOneRefreshProgress = false;
                        Projectors[ProjectorIndex].IsLoading = false;
                    }
                }
                else
                {
                    // On a failed connect the entry loses its inputs and the live projector with
                    // the same address is removed, which also raises the service collection
                    // handler.
                    Projectors[ProjectorIndex].IsConnected = false;
                    ShowOneRefreshProgress = false;
                    Projectors[ProjectorIndex].Inputs = null;

                    foreach (Fennedor.Reactiv.Services.Projectors.Projector projector in projectorService.Projectors)
                    {
                        if (projector.IpAddress == Projectors[ProjectorIndex].IpAddress)
                        {
                            projectorService.Projectors.Remove(projector);
                            break;
                        }
                    }
                    Projectors[ProjectorIndex].IsLoading = false;
                }

            });
        }

        /// <summary>
        /// Republishes the projector's inputs as ProjectorInputsReady with a new InputsInfo built
        /// from its current values.
        /// </summary>
        private void ProjectorHasInputsHandler(Fennedor.Reactiv.Services.Projectors.Projector sender)
        {
            Fennedor.Reactiv.Services.Projectors.Projector projector = sender;
            this.ProjectorInputsReady?.Invoke(this, new InputsInfo(projector.IpAddress, projector.InputNames, projector.InputCommands, projector.InitialSelectedInputIndex));
        }
        public event EventHandler<InputsInfo> ProjectorInputsReady;

        /// <summary>
        /// After confirmation, stores the selected input's name as the default on the matching
        /// cache entry and in DefaultInput, then awaits a save. A selection index that is out of
        /// range throws inside the lambda.
        /// </summary>
        public async Task SetAsDefault()
        {
            await UIThreadHelper.RunAsync(async () =>
            {
                IStandardMessageBoxService iMessageBox = Locator.Current.GetService<IStandardMessageBoxService>();
                SettingsViewModel svm = Locator.Current.GetService<SettingsViewModel>();
                svm.SetWindowClosable(false);
                // The dialog's default answer is No, and the window stays unclosable until it
                // returns.
                StandardMessageBoxResult answer = await iMessageBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"), LocalizationProviderHelper.GetLocalizedValue<string>("SetAsDefaultInput"), StandardMessageBoxButton.YesNo, StandardMessageBoxImage.Question, StandardMessageBoxResult.No, true);
                if (answer == StandardMessageBoxResult.Yes)
                {
                    foreach(CacheInfo info in projectorService.ProjectorInfoList)
                    {
                        if (info.IpAddress == Projectors[ProjectorSelectedIndex].IpAddress)
                        {
                            info.DefaultInput = InputNames[InputSelectedIndex].InputName;
                            DefaultInput = InputNames[InputSelectedIndex].InputName;
                            break;
                        }
                    }
                    await projectorService.CacheProjectorsAsync();
                }
                svm.SetWindowClosable(true);
            });
        }

        /// <summary>
        /// Disposes the commands only on the first explicit dispose; the base class is called every
        /// time.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (this.disposables != null && !this.disposables.IsDisposed)
                        this.disposables.Dispose();

                    // Cleared so that later calls see null and skip disposal.
                    this.disposables = null;
                }

                disposed = true;
            }

            base.Dispose(disposing);
        }

    }
}

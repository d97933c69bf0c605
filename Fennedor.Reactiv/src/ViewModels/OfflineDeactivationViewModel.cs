/*
 * Runs a dialog that generates an offline deactivation code for the suite license and then leads
 * into re-activation. At construction it loads a fixed RTF help file into a read-only rich-text
 * control. On each activation it sets LicenseStatus from the licensing service and creates the
 * generate, cancel and close commands. Generating builds an identity string from the licensee
 * name, email and Windows ID and asks the licensing service for an offline code, then maps each
 * outcome and exception to a localized status message. Closing shuts the dialog session, opens the
 * activation dialog and then either reports success or asks the application to shut down.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Reactiv.Views.Dialogs;
using Fennedor.Services;
using Fennedor.Services.WindowsServices;
using wyDay.TurboActivate;
using File = Fennedor.Helpers.IO.File;

namespace Fennedor.Reactiv.ViewModels
{
    public class OfflineDeactivationViewModel : ReactiveObject<CustomMessageBoxResult>, IDialogHostSessionRequired, IActivatableViewModel, IDisposable
    {
        #region Construction Activation and Dispose



        public ViewModelActivator Activator { get; } = new ViewModelActivator();

        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public OfflineDeactivationViewModel()
        {
            try
            {
                // The help file's location is fixed: the HelpDocs folder next to the executing
                // assembly.
                string filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "HelpDocs", "OfflineDeactivationHelp.rtf");
                string rtfText = "FILE NOT FOUND";
                if (File.Exists(filePath))
                {
                    // If the file is missing, the placeholder text is still passed to the RTF
                    // loader below.
                    rtfText = File.ReadAllText(filePath);
                }
                using (MemoryStream memoryStream = new MemoryStream(System.Text.Encoding.Default.GetBytes(rtfText)))
                {
                    FlowDocument flowDocument = new FlowDocument();
                    TextRange textRange = new TextRange(flowDocument.ContentStart, flowDocument.ContentEnd);
                    textRange.Load(memoryStream, System.Windows.DataFormats.Rtf);

                    HelpRichText = new System.Windows.Controls.RichTextBox(flowDocument)
                    {
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Foreground = System.Windows.Media.Brushes.White,
                        IsHitTestVisible = false,
                        IsInactiveSelectionHighlightEnabled = false,
                        IsReadOnly = true
                    };
                }

            }
            catch
            {
            }

            this.WhenActivated(delegate (CompositeDisposable waDisposables)
            {
                // Example: a valid suite license with an expiry date of yesterday shows
                // ProductKeyExpired; a valid license expiring in the future shows
                // ProductIsLicensed; an invalid license shows the invalid-key message whatever its
                // expiry date.
                if (licensingService.IsLicenseValidSuite)
                {
                    if (licensingService.GetExpiryDate() < DateTime.Now)
                    {
                        LicenseStatus = LocalizationProviderHelper.GetLocalizedValue<string>("ProductKeyExpired");
                    }
                    else
                    {
                        LicenseStatus = LocalizationProviderHelper.GetLocalizedValue<string>("ProductIsLicensed");
                    }
                }
                else
                {
                    LicenseStatus = LocalizationProviderHelper.GetLocalizedValue<string>("Activation_Error_ProductKeyIsInvalid");
                }



                // The commands are created anew on each activation, and the [Reactive] setters
                // notify bound views of the replacement.
                GenerateCodeCommand = ReactiveCommand.CreateFromTask(async () =>
                {
                    await this.DeactivateReactiv();
                }).DisposeWith(disposables);

                CancelCommand = ReactiveCommand.CreateFromTask(async () =>
                {

                    // Session must have been assigned by the dialog host before this runs;
                    // Close(false) ends the dialog with a false result.
                    await UIThreadHelper.RunAsync(() =>
                    {
                        Session.Close(false);
                    });

                }).DisposeWith(disposables);

                CloseCommand = ReactiveCommand.CreateFromTask(async () =>
                {

                    await UIThreadHelper.RunAsync(() =>
                    {
                        Session.Close(false);

                    });

                    // The generated code is cleared after the dialog is closed, before the
                    // activation dialog opens.
                    GeneratedCode = null;

                    IStandardMessageBoxService mbs = Splat.Locator.Current.GetService<IStandardMessageBoxService>();
                    // Setting DefaultCaption on the shared message box service also changes the
                    // caption of later calls on that service.
                    mbs.DefaultCaption = AppInfo.Instance.AppTitle;

                    ActivationDialogViewModel ActivationDialogVM = Splat.Locator.Current.GetService<ActivationDialogViewModel>();
                    await Splat.Locator.Current.GetService<IDialogHostService>().ShowDialogAsync<bool>(ActivationDialogVM);

                    // The activation check runs only after the activation dialog has completed.
                    // When the product is activated, a success message is shown, and the freemium
                    // notice follows if no valid suite license exists. When it is not activated,
                    // the application is asked to shut down in the PauseKioskMode state.
                    if (licensingService.IsActivatedCheck())
                    {
                        await mbs.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("Activation_ReactivActivated"));
                        if (!licensingService.IsLicenseValidSuite)
                        {
                            await mbs.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("FreemiumMode") ?? "", StandardMessageBoxButton.OK, StandardMessageBoxImage.Information);
                        }
                    }
                    else
                    {
                        Splat.Locator.Current.GetService<IApplicationShutdownService>().RequestShutDown(ShutdownState.PauseKioskMode);
                    }

                }).DisposeWith(disposables);

                Disposable.Create(() =>
                {
                }).DisposeWith(waDisposables);

            });
        }

        /// <summary>
        /// The whole deactivation runs inside UIThreadHelper.RunAsync, so every LicenseStatus,
        /// GeneratedCode and AllowClose update happens inside that delegate.
        /// </summary>
        private async Task DeactivateReactiv()
        {
            await UIThreadHelper.RunAsync(() =>
            {
                // A null or empty key stops the method before the licensing service is called.
                if (string.IsNullOrEmpty(ProductKey))
                {
                    LicenseStatus = LocalizationProviderHelper.GetLocalizedValue<string>("Activation_Error_ProductKeyIsInvalid");
                    return;
                }

                try
                {
                    bool unlocked = false;
                    string generatedCode = string.Empty;
                    try
                    {
                        // The identity string joins the three values with colons; for example,
                        // name "N", email "E" and Windows ID "W" give "N:E:W".
                        unlocked = licensingService.GenerateOfflineCode(AppID.Suite, ProductKey, LicensedToName + ":" + LicensedToEmail + ":" + ServiceManager.Windows.WindowsID, out generatedCode);
                    }
                    catch (InvalidProductKeyException)
                    {
                        // The second call uses the same arguments. If it throws
                        // InvalidProductKeyException again, the outer catch below handles it.
                        unlocked = licensingService.GenerateOfflineCode(AppID.Suite, ProductKey, LicensedToName + ":" + LicensedToEmail + ":" + ServiceManager.Windows.WindowsID, out generatedCode);
                    }
                    if (unlocked)
                    {
                        GeneratedCode = generatedCode;
                        LicenseStatus = LocalizationProviderHelper.GetLocalizedValue<string>("LicenseDeactivated");
                        // AllowClose starts as true, and only a successful code generation sets it
                        // to false.
                        AllowClose = false;
                    }
                    else
                    {
                        LicenseStatus = LocalizationProviderHelper.GetLocalizedValue<string>("Activation_Error_ProductKeyIsInvalid");
                    }
                }
                catch (NotActivatedException)
                {
                    LicenseStatus = LocalizationProviderHelper.GetLocalizedValue<string>("Activation_ActivationError");
                }
                catch (InvalidProductKeyException)
                {
                    LicenseStatus = LocalizationProviderHelper.GetLocalizedValue<string>("Activation_Error_ProductKeyIsInvalid");
                }
                catch (AlreadyActivatedException)
                {
                    LicenseStatus = LocalizationProviderHelper.GetLocalizedValue<string>("Activation_Error_ProductKeyIsInvalid");
                }
                catch (EnableNetworkAdaptersException)
                {
                    LicenseStatus = LocalizationProviderHelper.GetLocalizedValue<string>("NoNetwortkConnectionsAvailable");
                }
                catch (Exception)
                {
                    LicenseStatus = LocalizationProviderHelper.GetLocalizedValue<string>("Activation_Error_ProductKeyIsInvalid");
                }

            });
        }

        #endregion


        #region Disposable Code
        
        private bool disposedValue;

        /// <summary>
        /// disposedValue is checked before it is set, so calls after the first do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
        #endregion

        #region Services and View Requirements

        /// <summary>
        /// Field initializers run before the constructor body, so the service is already resolved
        /// when the activation block reads it.
        /// </summary>
        private readonly LicensingService licensingService = Locator.Current.GetService<LicensingService>();

        /// <summary>
        /// The dialog host supplies this session, and the cancel and close commands use it to end
        /// the dialog.
        /// </summary>
        public IDialogHostSession Session { get; set; }

        #endregion
        #region Properties
        private string _LicenseStatus;
        public string LicenseStatus
        {
            get => _LicenseStatus;
            set => this.RaiseAndSetIfChanged(ref _LicenseStatus, value);
        }

        private string _ProductKey;

        public string ProductKey
        {
            get => _ProductKey;
            set => this.RaiseAndSetIfChanged(ref _ProductKey, value);
        }

        private string _GeneratedCode;

        public string GeneratedCode
        {
            get => _GeneratedCode;
            set => this.RaiseAndSetIfChanged(ref _GeneratedCode, value);
        }

        /// <summary>
        /// The licensee name and email are read from ServiceManager.Reactiv once, when the view
        /// model is built, and can then be edited through the bound properties.
        /// </summary>
        private string _LicensedToName = ServiceManager.Reactiv.LicensedToName;

        public string LicensedToName
        {
            get => _LicensedToName;
            set => this.RaiseAndSetIfChanged(ref _LicensedToName, value);
        }

        private string _LicensedToEmail = ServiceManager.Reactiv.LicensedToEmail;

        public string LicensedToEmail
        {
            get => _LicensedToEmail;
            set => this.RaiseAndSetIfChanged(ref _LicensedToEmail, value);
        }

        private bool _AllowClose = true;

        public bool AllowClose
        {
            get => _AllowClose;
            set => this.RaiseAndSetIfChanged(ref _AllowClose, value);
        }

        private FrameworkElement _HelpRichText;

        public FrameworkElement HelpRichText
        {
            get => _HelpRichText;
            set => this.RaiseAndSetIfChanged(ref _HelpRichText, value);
        }
        #endregion

        #region Commands
        /// <summary>
        /// ReactiveUI.Fody weaves change notification into these auto-property setters, so bound
        /// views see each command instance created on activation.
        /// </summary>
        [Reactive]
        public ReactiveCommand<Unit, Unit> GenerateCodeCommand { get; private set; }
        [Reactive]
        public ReactiveCommand<Unit, Unit> CancelCommand { get; private set; }
        [Reactive]
        public ReactiveCommand<Unit, Unit> CloseCommand { get; private set; }

        #endregion
    }
}

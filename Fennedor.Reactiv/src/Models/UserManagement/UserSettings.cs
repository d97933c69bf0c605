/*
 * Holds a single shared set of user settings: which sign-in providers are enabled and the root
 * network directories. The Microsoft, Google and Dropbox setters recompute AllowCloudSignIn as the
 * OR of those three. Each of them, along with the network setter, then recomputes AllowUserSignIn
 * as cloud OR network. Only some flags are written to JSON: the network and Microsoft flags
 * persist, while Google and Dropbox do not. GetProviders turns the enabled network and Microsoft
 * flags into provider entries for a sign-in screen.
 */
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using Fennedor.Helpers;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.Resources;

namespace Fennedor.Reactiv.Models.UserManagement
{
    [System.Serializable]
    public class UserSettings : ReactiveObject
    {
        /// <summary>
        /// The starting values leave AllowCloudSignIn false even though Microsoft starts true. The
        /// cloud flag only reflects the three provider flags after one of their setters runs.
        /// </summary>
        bool _AllowGoogleSignIn = false;
        bool _AllowDropboxSignIn = false;
        bool _AllowCloudSignIn = false;
        bool _AllowUserSignIn = true;
        bool _AllowNetworkSignIn = true;
        bool _AllowMicrosoftSignIn = true;

        private string _NetworkProjectsRootFolder = string.Empty;
        private ObservableCollectionEx<BaseFSModel> _RootDirectories = new ObservableCollectionEx<BaseFSModel>();

        /// <summary>
        /// Allows the selection if any sign-in is enabled
        /// </summary>
        [JsonIgnore]
        public bool AllowUserSignIn
        {
            get { return _AllowUserSignIn; }
            set { this.RaiseAndSetIfChanged(ref _AllowUserSignIn, value); }
        }

        /// <summary>
        /// Allows Network drive mapping.
        /// </summary>
        [JsonProperty("AllowNetworkSignIn")]
        public bool AllowNetworkSignIn
        {
            get { return _AllowNetworkSignIn; }
            set
            {
                // The derived flag is recomputed even when the value did not change. For example,
                // setting network false while cloud is false makes AllowUserSignIn false.
                this.RaiseAndSetIfChanged(ref _AllowNetworkSignIn, value);
                AllowUserSignIn = AllowCloudSignIn || AllowNetworkSignIn;
            }
        }
      
        /// <summary>
        /// Allows Microsoft sign-in.
        /// </summary>
        [JsonProperty("AllowMicrosoftSignIn")]
        public bool AllowMicrosoftSignIn
        {
            get { return _AllowMicrosoftSignIn; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AllowMicrosoftSignIn, value);
                // Cloud has to be recomputed before user sign-in, because the second line reads
                // it. For example, setting Microsoft false with Google and Dropbox false and
                // network true gives cloud false and user true.
                AllowCloudSignIn = AllowMicrosoftSignIn || AllowGoogleSignIn || AllowDropboxSignIn;
                AllowUserSignIn = AllowCloudSignIn || AllowNetworkSignIn;

            }
        }
       
        [JsonIgnore]
        public bool AllowGoogleSignIn
        {
            get { return _AllowGoogleSignIn; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AllowGoogleSignIn, value);
                AllowCloudSignIn = AllowMicrosoftSignIn || AllowGoogleSignIn || AllowDropboxSignIn;
                AllowUserSignIn = AllowCloudSignIn || AllowNetworkSignIn;
            }
        }

        [JsonIgnore]
        public bool AllowDropboxSignIn
        {
            get { return _AllowDropboxSignIn; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AllowDropboxSignIn, value);
                AllowCloudSignIn = AllowMicrosoftSignIn || AllowGoogleSignIn || AllowDropboxSignIn;
                AllowUserSignIn = AllowCloudSignIn || AllowNetworkSignIn;
            }
        }
        [JsonIgnore]
        public bool AllowCloudSignIn
        {
            get { return _AllowCloudSignIn; }
            // The setter is private, so this flag can only change through the three provider
            // setters.
            private set { this.RaiseAndSetIfChanged(ref _AllowCloudSignIn, value); }
        }

        /// <summary>
        /// Root folder of the network projects.
        /// </summary>
        [JsonProperty("NetworkProjectsRootFolder")]
        public string NetworkProjectsRootFolder
        {
            get { return _NetworkProjectsRootFolder; }
            set { this.RaiseAndSetIfChanged(ref _NetworkProjectsRootFolder, value); }
        }

        /// <summary>
        /// Stored under the JSON key RootDirectories. BaseFSModel leaves out Parent and its child
        /// collections from JSON, so each entry is written without its tree links.
        /// </summary>
        [JsonProperty("RootDirectories")]
        public ObservableCollectionEx<BaseFSModel> RootNetworkDirectories
        {
            get { return _RootDirectories; }
            set { this.RaiseAndSetIfChanged(ref _RootDirectories, value); }
        }

        /// <summary>
        /// Builds a new list on each call, with network first and then Microsoft, and loads each
        /// icon from the resources assembly through a pack URI. The Google and Dropbox flags never
        /// produce an entry here, so the list is empty when both network and Microsoft are off.
        /// </summary>
        public List<ServiceProviderModel> GetProviders()
        {
            List<ServiceProviderModel> providerList = new List<ServiceProviderModel>();

            if (AllowNetworkSignIn)
            {
                Uri uriImage = new Uri("pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/SignIn/Network_w.png");
                ServiceProviderModel networkServiceProvider = new ServiceProviderModel() { ID = UserTypeEnum.Network, Icon = ImageHelper.GetBitmapImage(uriImage), Name = NonTranslatedStrings.ActiveDirectory };
                providerList.Add(networkServiceProvider);
            }
            if (AllowMicrosoftSignIn)
            {
                Uri uriImage = new Uri("pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/SignIn/Microsoft.png");
                ServiceProviderModel microsoftServiceProvider = new ServiceProviderModel() { ID = UserTypeEnum.Microsoft, Icon = ImageHelper.GetBitmapImage(uriImage), Name = NonTranslatedStrings.Office365 };
                providerList.Add(microsoftServiceProvider);
            }


            return providerList;
        }


        /// <summary>
        /// The private constructor means the only instance is the static one below, which every
        /// caller shares.
        /// </summary>
        private UserSettings()
        { }

        private static UserSettings instance = new UserSettings();
        public static UserSettings Instance
        {
            get
            {
                return instance;
            }
        }
    }
}

using Fennedor.Reactiv.Models.UserManagement;
using Newtonsoft.Json;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// The sign-in settings are stored with the app's settings; they are the one process-wide
    /// UserSettings.Instance, so loading fills that instance rather than making another.
    /// </summary>
    public partial class PlayerSettings
    {
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public UserSettings UserSettings => UserSettings.Instance;
    }
}

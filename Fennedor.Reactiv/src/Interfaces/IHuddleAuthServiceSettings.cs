using System.Threading.Tasks;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.Interfaces
{
    /// <summary>
    /// The room's Huddle meeting ID as held by the Huddle sign-in service (HuddleIDViewModel):
    /// read the registered ID, ask for a free one, register one, or remove it. Each call yields
    /// the ID or the service's error.
    /// </summary>
    public interface IHuddleAuthServiceSettings
    {
        Task<Result<string>> GetHuddleIdAsync();

        Task<Result<string>> SuggestHuddleIdAsync();

        Task<Result<string>> SetHuddleIdAsync(string huddleId);

        Task<Result<string>> DeleteHuddleIdAsync();
    }
}

/*
 * Finds projectors with a PJLink search broadcast, keeps those that answer as Projector objects
 * for the UI, and forwards power and input commands to them. A search runs in the background. For
 * five seconds it collects the addresses that answer and reports progress. It then asks each new
 * address for its name, inputs and selected input before adding it, and finally reports 100.
 * ProjectorInfoList holds the entries that CacheProjectorsAsync writes to the settings, and
 * GetCachedProjectors reads the saved ones into StoredProjectors. Power commands act on the
 * address last passed to SelectProjector.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Splat;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.Services.Projectors
{
    /// <summary>
    /// Finds and drives projectors over PJLink. The remembered projectors (address, name, default
    /// input) and the PJLink port and password are settings.
    /// </summary>
    public class ProjectorPJLinkService : IEnableLogger
    {
        /// <summary>
        /// Belongs to the newest search; a new search or Close cancels it.
        /// </summary>
        private CancellationTokenSource searchCancel;
        private string selectedIpAddress;

        /// <summary>
        /// Null until GetCachedProjectors has run.
        /// </summary>
        public List<CacheInfo> StoredProjectors { get; private set; }

        /// <summary>
        /// Filled by searches and renamed by ChangeProjectorName; this list, not StoredProjectors,
        /// is what CacheProjectorsAsync saves.
        /// </summary>
        public List<CacheInfo> ProjectorInfoList { get; } = new List<CacheInfo>();

        /// <summary>
        /// The search adds to this through UIThreadHelper.Run instead of from its background
        /// thread.
        /// </summary>
        public ObservableCollection<Projector> Projectors { get; } = new ObservableCollection<Projector>();

        public event EventHandler<ProjectorProgress> FindProjectorProgress;

        public event EventHandler<ServiceAvailableArgs> ServiceAvailability;

        /// <summary>
        /// Looked up in the Splat locator on every access; null when no PlayerSettings is
        /// registered, which every caller allows for.
        /// </summary>
        private static PlayerSettings Settings => Locator.Current.GetService<PlayerSettings>();

        /// <summary>
        /// The configured port is used only when it is positive; missing settings or a port of 0
        /// fall back to Projector.DefaultPort.
        /// </summary>
        private static int Port => Settings?.ProjectorPJLinkPort > 0 ? Settings.ProjectorPJLinkPort : Projector.DefaultPort;

        private Projector NewProjector(string ipAddress, string name) => new Projector(ipAddress, null, name, Port, Settings?.ProjectorPassword);

        public void GetCachedProjectors()
        {
            // Copies each saved entry, so edits to StoredProjectors don't change the settings
            // objects; missing settings or cache give an empty list.
            StoredProjectors = Settings?.ProjectorCache?.Select(c => new CacheInfo(c.IpAddress, c.Name, c.DefaultInput)).ToList()
                               ?? new List<CacheInfo>();
        }

        public Task CacheProjectorsAsync()
        {
            return Task.Run(() =>
            {
                var settings = Settings;
                if (settings == null)
                    return;
                // The whole saved cache is replaced with copies of ProjectorInfoList, then saved;
                // with no settings registered nothing is written.
                settings.ProjectorCache = ProjectorInfoList.Select(c => new CacheInfo(c.IpAddress, c.Name, c.DefaultInput)).ToList();
                settings.Save();
            });
        }

        /// <summary>
        /// Reports whether the network is up, so the page can offer the search.
        /// </summary>
        public Task Setup()
        {
            return Task.Run(() =>
            {
                bool available;
                // A failing check counts as no network, so ServiceAvailability is still raised, on
                // the pool thread rather than the caller's.
                try
                {
                    available = NetworkInterface.GetIsNetworkAvailable();
                }
                catch (Exception)
                {
                    available = false;
                }
                ServiceAvailability?.Invoke(this, new ServiceAvailableArgs(available));
            });
        }

        public void Close()
        {
            // The receive loop ends and the per-address queries stop at the next address; the
            // search still reports 100 on its way out.
            searchCancel?.Cancel();
            searchCancel = null;
        }

        /// <summary>
        /// Searches the local network (PJLink class 2 "%2SRCH" broadcast on the PJLink port) and
        /// adds every projector that answers, with its name and inputs.
        /// </summary>
        public void IdentifyProjectorsOnNetwork()
        {
            // An older search stops at its next cancellation check, so only the newest one goes on
            // adding projectors.
            searchCancel?.Cancel();
            var cancel = new CancellationTokenSource();
            searchCancel = cancel;
            // Returns at once; results arrive through Projectors and FindProjectorProgress.
            SearchAsync(cancel.Token).Forget();
        }

        private async Task SearchAsync(CancellationToken token)
        {
            const int searchSeconds = 5;
            // A set, so an address that answers more than once is queried only once.
            var found = new HashSet<string>();
            try
            {
                // Port 0 lets the system pick the local port the answers come back to.
                using (var udp = new UdpClient(0) { EnableBroadcast = true })
                {
                    // PJLink class 2 search request; projectors answer with %2ACKN=, which the
                    // loop below checks for.
                    var request = Encoding.ASCII.GetBytes("%2SRCH\r");
                    await udp.SendAsync(request, request.Length, new IPEndPoint(IPAddress.Broadcast, Port)).ConfigureAwait(false);

                    var end = DateTime.UtcNow.AddSeconds(searchSeconds);
                    while (!token.IsCancellationRequested && DateTime.UtcNow < end)
                    {
                        // ReceiveAsync has no timeout, so it races a delay for the time left; when
                        // the delay wins or is cancelled, the loop ends.
                        var receive = udp.ReceiveAsync();
                        var left = end - DateTime.UtcNow;
                        if (await Task.WhenAny(receive, Task.Delay(left > TimeSpan.Zero ? left : TimeSpan.Zero, token)).ConfigureAwait(false) != receive)
                            break;
                        var result = await receive.ConfigureAwait(false);
                        if (Encoding.ASCII.GetString(result.Buffer).StartsWith("%2ACKN=", StringComparison.OrdinalIgnoreCase))
                            found.Add(result.RemoteEndPoint.Address.ToString());
                        // Share of the five seconds used: with 2 s left, 100 - 100*2/5 = 60. It is
                        // capped at 90, so only FinalizeProjectorsMethod reports 100.
                        var done = 100 - (int)(100 * (end - DateTime.UtcNow).TotalSeconds / searchSeconds);
                        FindProjectorProgress?.Invoke(this, new ProjectorProgress(Math.Min(90, Math.Max(0, done))));
                    }
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is OperationCanceledException)
            {
                // Socket errors and cancellation are only logged; the addresses collected so far
                // are still queried below.
                this.Log().Warn(ex, "Projector search failed");
            }

            foreach (var ip in found)
            {
                if (token.IsCancellationRequested)
                    break;
                // Addresses already shown from an earlier search are skipped.
                if (Projectors.Any(p => p.IpAddress == ip))
                    continue;
                var projector = NewProjector(ip, null);
                // When no name comes back, the address serves as the name.
                projector.Name = await projector.FetchName().ConfigureAwait(false) ?? ip;
                // A projector whose inputs can't be read is neither shown nor cached.
                if (!await projector.FetchProjectorInputs().ConfigureAwait(false))
                    continue;
                await projector.FetchProjectorSelectedInput().ConfigureAwait(false);
                if (!ProjectorInfoList.Any(c => c.IpAddress == ip))
                    ProjectorInfoList.Add(new CacheInfo(ip, projector.Name, "None"));
                UIThreadHelper.Run(() => Projectors.Add(projector));
            }

            // Runs after a cancelled or failed search too, so the page always sees 100.
            FinalizeProjectorsMethod();
        }

        /// <summary>
        /// Ends a search: the progress reaches 100.
        /// </summary>
        public void FinalizeProjectorsMethod()
        {
            FindProjectorProgress?.Invoke(this, new ProjectorProgress(100));
        }

        public void SelectProjector(string ipAddress)
        {
            // Only remembered; PowerOn and PowerOff look the address up each time and do nothing
            // if it isn't in Projectors.
            selectedIpAddress = ipAddress;
        }

        private Projector Find(string ipAddress) => Projectors.FirstOrDefault(p => p.IpAddress == ipAddress);

        public void PowerOn()
        {
            Find(selectedIpAddress)?.SetPower(true).Forget();
        }

        public void PowerOff()
        {
            Find(selectedIpAddress)?.SetPower(false).Forget();
        }

        public void SwitchInput(int index, string ipAddress)
        {
            // Unlike the power commands, this takes its own address instead of the selection.
            Find(ipAddress)?.SwitchInput(index).Forget();
        }

        public void ChangeProjectorName(string ipAddress, string name)
        {
            // Renames the live projector and every matching cache entry; the new name is saved
            // only by the next CacheProjectorsAsync.
            var projector = Find(ipAddress);
            if (projector != null)
                projector.Name = name;
            foreach (var info in ProjectorInfoList.Where(c => c.IpAddress == ipAddress))
                info.Name = name;
        }
    }
}

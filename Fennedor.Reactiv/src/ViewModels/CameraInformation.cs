using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Services;




namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Camera view model. Its modes are fetched through IVideoRenderService and cached once both
    /// queries succeed.
    /// </summary>
    public class CameraInformation : ReactiveObject, IVideoDeviceId
    {
        private string id;
        private string moniker;
        private string name;
        private bool loaded;

        private List<VideoRenderCameraMode> modes = new List<VideoRenderCameraMode>();

        private VideoRenderCameraMode defaultMode = VideoRenderCameraMode.UseDefault;

        public CameraInformation(string id, string moniker, string name)
        {
            Id = id;
            Moniker = moniker;
            Name = name;
        }

        public bool Loaded
        {
            get { return this.loaded; }
            private set { this.RaiseAndSetIfChanged(ref this.loaded, value); }
        }

        public string Id
        {
            get { return id; }
            set { this.RaiseAndSetIfChanged(ref this.id, value); }
        }

        public string Moniker
        {
            get { return moniker; }
            set { this.RaiseAndSetIfChanged(ref this.moniker, value); }
        }

        public string Name
        {
            get { return name; }
            set { this.RaiseAndSetIfChanged(ref this.name, value); }
        }

        /// <summary>
        /// Returns the first 3 bytes of a SHA1 hash of the Moniker as a short hex string.
        /// Useful for identitying devices of the same manufacturer.
        /// </summary>
        public string ShortId
        {
            get
            {
                string input = this.Moniker;
                if (string.IsNullOrWhiteSpace(input))
                    return string.Empty;

                using (var sha1 = SHA1.Create())
                {
                    byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                    byte[] hashBytes = sha1.ComputeHash(inputBytes);
                    // Three bytes at two hex digits each give six characters. For example, bytes
                    // 0x0A, 0xFF and 0x3C give "0AFF3C".
                    StringBuilder sb = new StringBuilder(6);

                    for (int i = 0; i < 3 && i < hashBytes.Length; i++)
                    {
                        sb.Append(hashBytes[i].ToString("X2"));
                    }
                    return sb.ToString();
                }
            }
        }

        public List<VideoRenderCameraMode> Modes
        {
            get { return this.modes; }
            set { this.RaiseAndSetIfChanged(ref this.modes, value); }
        }

        /// <summary>
        /// returns the default Mode of the camera. Returns UseDefault if the default could not be retrieved.
        /// </summary>
        public VideoRenderCameraMode DefaultMode
        {
            get { return this.defaultMode; }
            set { this.RaiseAndSetIfChanged(ref this.defaultMode, value); }
        }

        /// <summary>
        /// Loads both the Default mode and list of supported modes.
        /// If a call fails, an empty modes list or the default value of UseDefault is assigned.
        /// </summary>
        /// <returns>True if both calls return successful, false if one or both fail</returns>
        public Task<bool> LoadModeSettingsAsync(int width, int height, VideoDeviceFormatSettings settings)
        {
            // Runs on the thread pool. Once Loaded is true, later calls return true without
            // querying the service again.
            return Task.Run(async () =>
            {
                if (this.Loaded)
                {
                    return true;
                }
                IVideoRenderService vrs = Locator.Current.GetService<IVideoRenderService>();
                var modes = await vrs.GetCameraRenderingModesAsync(this.Moniker);
                // settings must not be null, because its DefaultFPS is read here.
                var defMode = await vrs.GetCameraRenderingDefaultModeAsync(this.Moniker, settings, width, height, settings.DefaultFPS);
                
                // Assignments go through UIThreadHelper.Run, so change notifications are not
                // raised from the pool thread.
                UIThreadHelper.Run(() =>
                {
                    if (modes.Successful)
                    {
                        this.Modes = modes.Modes;
                    }
                    else
                    {
                        this.Modes = new List<VideoRenderCameraMode>();
                    }

                    if (defMode.Successful)
                    {
                        this.DefaultMode = defMode.DefaultMode;
                    }
                    else
                    {
                        this.DefaultMode = VideoRenderCameraMode.UseDefault;
                    }
                    // Loaded is set only when both queries succeed, so a partial result is queried
                    // again on the next call.
                    this.Loaded = modes.Successful && defMode.Successful;
                });
                return this.Loaded;
            });
        }

        /// <summary>
        /// Loads both the Default mode and list of supported modes.
        /// If a call fails, an empty modes list or the default value of UseDefault is assigned.
        /// </summary>
        /// The retry logic handles cases when the camera has just been attached and is still loading, and the query can fail accidently.
        /// <param name="retries">Number of retries to check</param>
        /// <param name="delay">wait ms before trying again</param>
        /// <returns>True if both calls return successful, false if one or both fail</returns>
        public Task<bool> LoadModeSettingsWithRetriesAsync(int width, int height, VideoDeviceFormatSettings settings, int retries, int delay)
        {
            return Task.Run(async () =>
            {
                bool loaded = false;
                // retries of zero or less makes no attempt and returns false. A delay follows
                // every failed attempt, including the last. For example, retries 3 with delay 500
                // means up to three queries and about 1.5 s of waiting.
                for (int count = 0; count < retries; count++)
                {
                    loaded = await LoadModeSettingsAsync(width, height, settings);
                    if (loaded) { break; }
                    await Task.Delay(delay);
                }
                return loaded;
            });
        }
    }

}

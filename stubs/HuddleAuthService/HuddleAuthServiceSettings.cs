// Stand-in for the Huddle sign-in service's meeting-ID calls (a cloud service that cannot be had here); compiled into the
// app (Fennedor.Reactiv.Controls project) because it implements the app's IHuddleAuthServiceSettings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Fennedor.Helpers;
using Fennedor.Reactiv.Interfaces;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Stand-in for the Huddle sign-in service's meeting-ID calls (the cloud service is not
    /// reachable here). It keeps the register of permanent meeting IDs in a JSON file, one ID per
    /// room, and answers like the service: an ID is held by one room only, a suggestion is a free
    /// 10-digit ID, and removing needs a registered ID.
    /// </summary>
    public class HuddleAuthServiceSettings : IHuddleAuthServiceSettings
    {
        private static readonly Random random = new Random();
        private readonly object fileLock = new object();
        private readonly string registerFile;
        private readonly string roomKey;

        public HuddleAuthServiceSettings(string registerFile, string roomKey)
        {
            this.registerFile = registerFile;
            this.roomKey = roomKey;
        }

        public Task<Result<string>> GetHuddleIdAsync()
        {
            return Task.Run(() => Use(ids => (Result<string>)(ids.TryGetValue(roomKey, out string id) ? id : string.Empty)));
        }

        public Task<Result<string>> SuggestHuddleIdAsync()
        {
            return Task.Run(() => Use(ids =>
            {
                string id;
                do
                {
                    id = random.Next(1, 10).ToString() + random.Next(0, 1000000000).ToString("D9");
                }
                while (ids.ContainsValue(id));
                return (Result<string>)id;
            }));
        }

        public Task<Result<string>> SetHuddleIdAsync(string huddleId)
        {
            return Task.Run(() => Use(ids =>
            {
                if (ids.Any(x => x.Value == huddleId && x.Key != roomKey))
                {
                    return new ErrorResult("This meeting ID is already in use.");
                }
                ids[roomKey] = huddleId;
                Save(ids);
                return (Result<string>)huddleId;
            }));
        }

        public Task<Result<string>> DeleteHuddleIdAsync()
        {
            return Task.Run(() => Use(ids =>
            {
                if (!ids.Remove(roomKey))
                {
                    return new ErrorResult("No meeting ID is registered.");
                }
                Save(ids);
                return (Result<string>)string.Empty;
            }));
        }

        private Result<string> Use(Func<Dictionary<string, string>, Result<string>> call)
        {
            lock (fileLock)
            {
                try
                {
                    Dictionary<string, string> ids = File.Exists(registerFile)
                        ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(registerFile))
                        : null;
                    return call(ids ?? new Dictionary<string, string>());
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
                {
                    return new ErrorResult(ex.Message);
                }
            }
        }

        private void Save(Dictionary<string, string> ids)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(registerFile)));
            File.WriteAllText(registerFile, JsonConvert.SerializeObject(ids, Formatting.Indented));
        }
    }
}

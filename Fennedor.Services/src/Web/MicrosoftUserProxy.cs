/*
 * Wraps one MSAL authentication result as a signed-in Microsoft account. Its Graph client sets the
 * stored access token on every request, and the OneDrive and Outlook helpers share that client.
 * The class also fetches the profile picture and runs generic JSON GET requests with the same
 * token. Nothing here renews the token; every call reads it from the result given at construction.
 */
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Fennedor.Services.Web.Helpers;
using Fennedor.Services.Web.Helpers.MsGraphApi;

namespace Fennedor.Services.Web
{
    public class MicrosoftUserProxy : BaseWebUser
    {
        private readonly AuthenticationResult authResult;

        internal MicrosoftUserProxy(AuthenticationResult authResult)
        {
            this.authResult = authResult;

            // Runs before each Graph request and sets the bearer header from the stored token; it
            // does nothing else and completes at once.
            Api = new GraphServiceClient(new DelegateAuthenticationProvider(
                                              (requestMessage) =>
                                              {
                                                  requestMessage.Headers.Authorization = new AuthenticationHeaderValue("bearer", authResult.AccessToken);
                                                  return Task.FromResult(0);
                                              }
                                          )
                                         );
            // The helpers get this proxy so OneDriveProxy can read the marker file names from the
            // base class.
            OneDrive = new OneDriveProxy(Api, this);
            Outlook = new OutlookProxy(Api, this);
        }

        /// <summary>
        /// Set by Board.GetBoardAccount from Graph /me after construction; null until then.
        /// </summary>
        public User User { get; internal set; }

        public GraphServiceClient Api { get; }

        /// <summary>
        /// Calls the Graph beta photo endpoint with the raw token. Any non-success status, for
        /// example an account without a photo, returns null instead of throwing. A network error
        /// still throws from GetAsync.
        /// </summary>
        public override async Task<byte[]> GetPicture()
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + authResult.AccessToken);
                client.DefaultRequestHeaders.Add("Accept", "application/json");

                using (var response = await client.GetAsync("https://graph.microsoft.com/beta/me/photo/$value"))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (var stream = await response.Content.ReadAsStreamAsync())
                        {
                            var buffer = new byte[stream.Length];
                            stream.Read(buffer, 0, (int)stream.Length);
                            return buffer;
                        }
                    }
                    return null;
                }
            }
        }

        public OneDriveProxy OneDrive { get; private set; }
        public OutlookProxy Outlook { get; private set; }

        /// <summary>
        /// path must be an absolute URL, since each new HttpClient has no base address. Only a 200
        /// response body is deserialised with Json.NET into T. Any other status (other 2xx codes
        /// too) and any exception (JSON errors too) return default(T).
        /// </summary>
        public async Task<T> GetData<T>(string path)
        {
            using (var httpClient = new HttpClient())
            {
                try
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, path);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authResult.AccessToken);

                    using (var response = await httpClient.SendAsync(request))
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            var responseBody = await response.Content.ReadAsStringAsync();
                            return JsonConvert.DeserializeObject<T>(responseBody);
                        }
                        else
                        {
                            return default(T);
                        }
                    }
                }
                catch (Exception)
                {
                    return default(T);
                }
            }
        }
    }
}

using ReworkPro;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Community
{
    /// <summary>
    /// Client of the community server, HTTP with JSON. The server's address is the "url" key of
    /// the "community" section in Settings.ini. Sign-in takes the product's activation token,
    /// which then goes with every request.
    /// </summary>
    public class PelberenCommunity
    {
        private const string DefaultServerUrl = "https://community.vendor.example/";
        /// <summary>
        /// Web defaults give camelCase names and case-insensitive reading, so the login body is
        /// {"token":...} and "accepted" fills Accepted.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        private readonly HttpClient _httpClient;
        private string? _token;
        private int? _totalPages;

        public bool LoggedIn { get; private set; }

        public PelberenCommunity()
        {
            // Without a url key in the community section, the built-in default address is used.
            string url = new LocalSettings().Load("url", "community") ?? DefaultServerUrl;
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(url.EndsWith("/") ? url : url + "/"),
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        private class LoginReply
        {
            public bool Accepted { get; set; }
        }

        private class ProfilePage
        {
            public int TotalPages { get; set; }
            public List<RemoteProfile> Profiles { get; set; } = new List<RemoteProfile>();
        }

        public void LogIn(string? token)
        {
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("The product must be activated before connecting to the community.");

            var request = new HttpRequestMessage(HttpMethod.Post, "api/login")
            {
                Content = new StringContent(JsonSerializer.Serialize(new { token }, JsonOptions), Encoding.UTF8, "application/json")
            };
            if (!Send<LoginReply>(request).Accepted)
                throw new InvalidOperationException("The community server refused the sign-in.");

            // Set only after the server accepts, so a refused or failed sign-in leaves the earlier
            // token and LoggedIn as they were.
            _token = token;
            LoggedIn = true;
        }

        /// <summary>
        /// Pages are counted from 0.
        /// </summary>
        public List<RemoteProfile> GetProfiles(int page)
        {
            var reply = Send<ProfilePage>(Authorized($"api/profiles?page={page}"));
            // Overwritten on every page read, so the count follows the server's latest answer.
            _totalPages = reply.TotalPages;
            return reply.Profiles;
        }

        /// <summary>
        /// The number of pages the server gave with the last page read.
        /// </summary>
        public int GetTotalPages()
        {
            // The first call reads page 0 only to learn the count and drops its profiles. Like any
            // read, it throws when not logged in.
            if (_totalPages == null)
                GetProfiles(0);
            // GetProfiles either set the count or threw, so it has a value here.
            return _totalPages!.Value;
        }

        /// <summary>
        /// The profiles whose name holds the phrase, in any letter case.
        /// </summary>
        public List<RemoteProfile> Search(string phrase)
        {
            if (string.IsNullOrWhiteSpace(phrase))
                throw new ArgumentException("The search phrase is empty.", nameof(phrase));

            // Search leaves the page count as it was.
            return Send<ProfilePage>(Authorized("api/profiles/search?q=" + Uri.EscapeDataString(phrase.Trim()))).Profiles;
        }

        private HttpRequestMessage Authorized(string path)
        {
            if (!LoggedIn)
                throw new InvalidOperationException("Not logged in to the community. Click Connect first.");

            var request = new HttpRequestMessage(HttpMethod.Get, path);
            // The token goes on each request rather than on the client, so the shared HttpClient
            // carries no sign-in state.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            return request;
        }

        /// <summary>
        /// Network failures and refusals come out as exceptions whose message the window shows.
        /// </summary>
        private T Send<T>(HttpRequestMessage request)
        {
            HttpResponseMessage response;
            try
            {
                // This is a blocking send: the caller waits up to the 15-second timeout.
                response = _httpClient.Send(request);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                throw new InvalidOperationException($"The community server at {_httpClient.BaseAddress} could not be reached: {ex.Message}", ex);
            }

            // The response is disposed on every path, including the throws below.
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"The community server answered {(int)response.StatusCode} {response.ReasonPhrase}.");

                try
                {
                    // A body of JSON null deserializes to null, which is turned into a
                    // JsonException and so into the same "can't be read" message.
                    return JsonSerializer.Deserialize<T>(response.Content.ReadAsStream(), JsonOptions)
                        ?? throw new JsonException("empty reply");
                }
                catch (JsonException ex)
                {
                    throw new InvalidOperationException("The community server sent a reply that can't be read: " + ex.Message, ex);
                }
            }
        }
    }
}

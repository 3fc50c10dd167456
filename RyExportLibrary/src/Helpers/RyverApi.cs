/*
 * Sends the export's requests to one organisation's OData service and returns each response body
 * as a string. The constructor fixes the base address and the authentication headers on one
 * HttpClient. Each public method only builds a relative query and passes it to SendAsync, which
 * joins it under the OData path and turns a failing status into an exception the exporters can
 * tell apart. Chats are paged by an id cursor; posts, comments and entity sets are paged by $skip
 * and $top; a task board comes in a single request.
 */
using RyExportLibrary.Exceptions;
using RyExportLibrary.Models;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace RyExportLibrary.Helpers
{
    /// <summary>
    /// Requests to the service's OData v2 API for one organisation. Every request carries the
    /// user's credentials: HTTP Basic with the user name and password, or the session cookies.
    /// </summary>
    public class RyverApi
    {
        /// <summary>
        /// Gives another address format, {0} standing for the organisation, for example
        /// http://127.0.0.1:5000/{0}/ for a server on this machine.
        /// </summary>
        private const string UrlFormatVariable = "RYVER_URL_FORMAT";
        private const string DefaultUrlFormat = "https://{0}.ryver.com/";
        /// <summary>
        /// ODataPath has no leading slash, so it is added under the base address's own path: with a
        /// base address ending in /org/, Ryver.Info() resolves to
        /// .../org/api/1/odata.svc/Ryver.Info(). A format without the final slash would lose its
        /// last segment in that join.
        /// </summary>
        private const string ODataPath = "api/1/odata.svc/";

        private readonly Uri baseAddress;
        private readonly HttpClient client;

        /// <summary>
        /// A name that makes no valid address throws a UriFormatException.
        /// </summary>
        public RyverApi(UserParameters parameters)
        {
            string urlFormat = Environment.GetEnvironmentVariable(UrlFormatVariable);
            if (string.IsNullOrWhiteSpace(urlFormat))
            {
                urlFormat = DefaultUrlFormat;
            }
            // A format whose braces don't match throws FormatException from string.Format. A
            // result that is not an absolute address throws UriFormatException.
            baseAddress = new Uri(string.Format(urlFormat, parameters.OrganisationName), UriKind.Absolute);

            // With UseCookies off, the handler keeps no cookie container, so the Cookie header
            // added below is the one that is sent.
            client = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = baseAddress };
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Basic authentication is the base64 of the UTF-8 bytes of user name, colon and
            // password. When both options are set, both headers go with every request.
            if (parameters.AuthWithUserName)
            {
                string password = new NetworkCredential(string.Empty, parameters.Password).Password;
                string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(parameters.UserName + ":" + password));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
            }
            if (parameters.AuthWithCookies)
            {
                // The header is added without validation so the pasted cookie string is sent as it
                // stands, only trimmed.
                client.DefaultRequestHeaders.TryAddWithoutValidation("Cookie", parameters.Cookies?.Trim());
            }
        }

        public string GetConnectionInfo()
        {
            return baseAddress.ToString();
        }

        public Task<string> GetRyverInfoAsync()
        {
            // Ryver.Info() is a POST, so SendAsync gives it an empty JSON body.
            return SendAsync(HttpMethod.Post, "Ryver.Info()");
        }

        public Task<string> GetTeamChats(Channel channel, ChannelType channelType, string afterId, long top)
        {
            // Chats are paged by cursor instead of $skip. After each page the caller passes that
            // page's last id and gets up to top chats whose id compares greater. The filter is
            // escaped so its spaces and quotes are valid in the query, and a null afterId asks for
            // the first page.
            string filter = afterId == null ? "" : "&$filter=" + Uri.EscapeDataString($"id gt '{afterId}'");
            return Get($"{ChannelPath(channel, channelType)}/Chat.History()?$top={top}&$inlinecount=allpages{filter}");
        }

        public Task<string> GetTeamPosts(Channel channel, ChannelType channelType, long skip, long top)
        {
            // Posts are paged by $skip. Attachments are expanded so each post lists them in the
            // same response.
            return Get($"{ChannelPath(channel, channelType)}/posts?$skip={skip}&$top={top}&$inlinecount=allpages&$expand=attachments");
        }

        public Task<string> GetTeamTasks(Channel channel, ChannelType channelType)
        {
            // Fetches the whole board, with each category and its tasks, in one request without
            // paging.
            return Get($"{ChannelPath(channel, channelType)}/TaskBoard?$expand=categories,categories/tasks");
        }

        public Task<string> GetTask(string id)
        {
            // An unknown id answers 404, which comes back as SpaceNotFoundException because this
            // is a GET.
            return Get($"tasks({id})?$expand=attachments");
        }

        public Task<string> GetPostComments(string postId, long skip, long top)
        {
            return Get($"posts({postId})/comments?$skip={skip}&$top={top}&$inlinecount=allpages&$expand=attachments");
        }

        public Task<string> GetTaskComments(string taskId, long skip, long top)
        {
            return Get($"tasks({taskId})/comments?$skip={skip}&$top={top}&$inlinecount=allpages&$expand=attachments");
        }

        public Task<string> GetEntityAsync(string entitySet, string expand, long skip, long top)
        {
            // A null or empty expand leaves the option out of the query.
            string expandOption = string.IsNullOrEmpty(expand) ? "" : "&$expand=" + expand;
            return Get($"{entitySet}?$skip={skip}&$top={top}&$inlinecount=allpages{expandOption}");
        }

        private static string ChannelPath(Channel channel, ChannelType channelType)
        {
            // Maps the channel type to its OData entity set. Any other value throws before a
            // request is made.
            switch (channelType)
            {
                case ChannelType.Team:
                    return $"workrooms({channel.Id})";
                case ChannelType.Forum:
                    return $"forums({channel.Id})";
                case ChannelType.User:
                    return $"users({channel.Id})";
                default:
                    throw new ArgumentOutOfRangeException(nameof(channelType), channelType, "Unknown channel type");
            }
        }

        private Task<string> Get(string relativeUrl)
        {
            return SendAsync(HttpMethod.Get, relativeUrl);
        }

        /// <summary>
        /// 401 and 403 throw UnauthorizedAccessException; 404 throws PostUriNotFoundException for a
        /// POST and SpaceNotFoundException for a GET. No answer at all lets the
        /// HttpRequestException through.
        /// </summary>
        private async Task<string> SendAsync(HttpMethod method, string relativeUrl)
        {
            var url = new Uri(baseAddress, ODataPath + relativeUrl);
            using (var request = new HttpRequestMessage(method, url))
            {
                if (method == HttpMethod.Post)
                {
                    request.Content = new StringContent(string.Empty, Encoding.UTF8, "application/json");
                }
                using (var response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    // The body is read whatever the status, but only a success returns it. The
                    // exception messages carry status, reason, method and url instead of the body.
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        return body;
                    }
                    string message = $"{(int)response.StatusCode} {response.ReasonPhrase} from {method} {url}";
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                        case HttpStatusCode.Forbidden:
                            throw new UnauthorizedAccessException(message);
                        // The guarded POST case must stay above the plain NotFound case, which
                        // takes every other method. Any other failing status throws
                        // InvalidOperationException.
                        case HttpStatusCode.NotFound when method == HttpMethod.Post:
                            throw new PostUriNotFoundException(message);
                        case HttpStatusCode.NotFound:
                            throw new SpaceNotFoundException(message);
                        default:
                            throw new InvalidOperationException(message);
                    }
                }
            }
        }
    }
}

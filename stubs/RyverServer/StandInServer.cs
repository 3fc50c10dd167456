// Stand-in for the chat service's HTTP API (OData v2 JSON), serving one organisation from a sample
// data file. Every answer is computed from that data: paging with $skip, $top and __count, the
// chat history after a $filter id, $expand of attachments and of the task board, entity sets,
// Basic or cookie authentication, and the attachment files. Listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RyverServer
{
    public sealed class StandInServer : IDisposable
    {
        public static readonly string DefaultDataFile = Path.Combine(AppContext.BaseDirectory, "SampleData", "organisation.json");

        private const string FilesPlaceholder = "{files}";
        private static readonly Regex ChannelSpace = new Regex(@"^(workrooms|forums|users)\((\d+)\)/(Chat\.History\(\)|posts|TaskBoard)$");
        private static readonly Regex SingleTask = new Regex(@"^tasks\((\d+)\)$");
        private static readonly Regex Comments = new Regex(@"^(posts|tasks)\((\d+)\)/comments$");
        private static readonly Regex EntitySet = new Regex(@"^(\w+)$");
        private static readonly Regex AfterIdFilter = new Regex(@"^id gt '(.*)'$");

        private readonly HttpListener listener = new HttpListener();
        private readonly JObject data;
        private readonly string filesFolder;

        public string Organisation { get; }
        public string BaseUrl { get; }

        public StandInServer(int port, string dataJson, string dataFolder)
        {
            data = JObject.Parse(dataJson);
            Organisation = (string)data["organisation"];
            filesFolder = Path.Combine(dataFolder, "files");
            BaseUrl = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(BaseUrl);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                Respond(context.Request, context.Response);
            }
            catch (Exception e)
            {
                Write(context.Response, 500, "text/plain", Encoding.UTF8.GetBytes(e.ToString()));
            }
        }

        private void Respond(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            string organisationPrefix = "/" + Organisation + "/";
            if (!path.StartsWith(organisationPrefix, StringComparison.OrdinalIgnoreCase))
            {
                WriteError(response, 404, "Organisation not found");
                return;
            }
            string rest = path.Substring(organisationPrefix.Length);
            if (rest.StartsWith("files/"))
            {
                string file = Path.Combine(filesFolder, Path.GetFileName(rest.Substring("files/".Length)));
                if (File.Exists(file))
                    Write(response, 200, "application/octet-stream", File.ReadAllBytes(file));
                else
                    WriteError(response, 404, "File not found");
                return;
            }
            const string odataPrefix = "api/1/odata.svc/";
            if (!rest.StartsWith(odataPrefix))
            {
                WriteError(response, 404, "Not found");
                return;
            }
            if (!IsAuthorised(request))
            {
                WriteError(response, 401, "Unauthorised");
                return;
            }
            JObject answer = Route(request.HttpMethod, rest.Substring(odataPrefix.Length), request.QueryString);
            if (answer == null)
            {
                WriteError(response, 404, "Resource not found");
                return;
            }
            string filesUrl = BaseUrl + Organisation + "/files";
            string json = answer.ToString().Replace(FilesPlaceholder, filesUrl);
            Write(response, 200, "application/json", Encoding.UTF8.GetBytes(json));
        }

        private bool IsAuthorised(HttpListenerRequest request)
        {
            var credentials = data["credentials"];
            string authorization = request.Headers["Authorization"];
            if (authorization != null && authorization.StartsWith("Basic "))
            {
                string userAndPassword = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6)));
                return userAndPassword == (string)credentials["username"] + ":" + (string)credentials["password"];
            }
            string cookies = request.Headers["Cookie"] ?? "";
            return cookies.Split(';').Select(c => c.Trim()).Contains((string)credentials["sessionCookie"]);
        }

        /// <summary>
        /// The answer to one OData request, or null for a resource the data doesn't hold.
        /// </summary>
        private JObject Route(string method, string resource, System.Collections.Specialized.NameValueCollection query)
        {
            if (method == "POST")
            {
                return resource == "Ryver.Info()" ? Info() : null;
            }
            if (method != "GET")
            {
                return null;
            }
            var expand = (query["$expand"] ?? "").Split(',');
            Match match;
            if ((match = ChannelSpace.Match(resource)).Success)
            {
                var channel = FindChannel(match.Groups[1].Value, match.Groups[2].Value);
                switch (match.Groups[3].Value)
                {
                    case "posts":
                        var posts = Space(channel, "post", "posts") as JArray;
                        return posts == null ? null : Page(posts.Children<JObject>().Select(p => Item(p, expand)), query);
                    case "TaskBoard":
                        var board = Space(channel, "task", "taskBoard") as JObject;
                        return board == null ? null : Wrap(TaskBoard(board, expand));
                    default:
                        var chats = Space(channel, "chat", "chats") as JArray;
                        return chats == null ? null : Page(AfterId(chats.Children<JObject>(), query["$filter"]), query);
                }
            }
            if ((match = SingleTask.Match(resource)).Success)
            {
                var task = FindTask(match.Groups[1].Value);
                return task == null ? null : Wrap(Item(task, expand));
            }
            if ((match = Comments.Match(resource)).Success)
            {
                var item = match.Groups[1].Value == "posts" ? FindPost(match.Groups[2].Value) : FindTask(match.Groups[2].Value);
                var comments = item?["comments"] as JArray;
                return comments == null ? null : Page(comments.Children<JObject>().Select(c => Item(c, expand)), query);
            }
            if ((match = EntitySet.Match(resource)).Success && data["entities"]?[match.Groups[1].Value] is JArray rows)
            {
                return Page(rows.Children<JObject>(), query);
            }
            return null;
        }

        private JObject Info()
        {
            var me = (JObject)data["me"].DeepClone();
            me.Remove("taskBoard");
            return Wrap(new JObject
            {
                ["app"] = new JObject { ["prefs"] = new JObject { ["ryver.app.displayName"] = data["displayName"] } },
                ["me"] = me,
                ["teams"] = new JArray(data["teams"].Select(ChannelSummary)),
                ["forums"] = new JArray(data["forums"].Select(ChannelSummary)),
                ["users"] = new JArray(data["users"].Select(ChannelSummary)),
            });
        }

        private static JObject ChannelSummary(JToken channel)
        {
            var summary = (JObject)channel.DeepClone();
            foreach (var space in new[] { "chats", "posts", "taskBoard" })
            {
                summary.Remove(space);
            }
            return summary;
        }

        private JObject FindChannel(string set, string id)
        {
            IEnumerable<JToken> channels;
            switch (set)
            {
                case "workrooms": channels = data["teams"]; break;
                case "forums": channels = data["forums"]; break;
                default: channels = data["users"].Append(data["me"]); break;
            }
            return channels.OfType<JObject>().FirstOrDefault(c => (string)c["id"] == id);
        }

        /// <summary>
        /// A space is there when the channel's tabs, if it has any, name it and the data holds it.
        /// </summary>
        private static JToken Space(JObject channel, string tab, string key)
        {
            if (channel == null) return null;
            if (channel["tabs"] is JArray tabs && !tabs.Values<string>().Contains(tab)) return null;
            return channel[key];
        }

        private IEnumerable<JObject> AllPosts()
        {
            return data["teams"].Concat(data["forums"]).Concat(data["users"])
                .SelectMany(c => c["posts"] as JArray ?? new JArray()).OfType<JObject>();
        }

        private IEnumerable<JObject> AllTasks()
        {
            return data["teams"].Concat(data["forums"]).Append(data["me"])
                .SelectMany(c => c["taskBoard"]?["categories"] as JArray ?? new JArray())
                .SelectMany(category => category["tasks"] as JArray ?? new JArray()).OfType<JObject>();
        }

        private JObject FindPost(string id)
        {
            return AllPosts().FirstOrDefault(p => (string)p["id"] == id);
        }

        /// <summary>
        /// A task marked removed stays on its board but is no longer held on its own.
        /// </summary>
        private JObject FindTask(string id)
        {
            return AllTasks().FirstOrDefault(t => (string)t["id"] == id && (bool?)t["removed"] != true);
        }

        /// <summary>
        /// A post, task or comment as the API gives it: counts of its comments and attachments,
        /// its comments left out, and its attachments expanded only when asked for.
        /// </summary>
        private static JObject Item(JObject source, string[] expand)
        {
            var item = (JObject)source.DeepClone();
            item.Remove("removed");
            if (item["comments"] is JArray comments)
            {
                item["commentsCount"] = comments.Count;
                item.Remove("comments");
            }
            var attachments = item["attachments"] as JArray ?? new JArray();
            item["attachmentsCount"] = attachments.Count;
            item["attachments"] = expand.Contains("attachments")
                ? new JObject { ["results"] = attachments }
                : Deferred();
            return item;
        }

        private static JObject TaskBoard(JObject board, string[] expand)
        {
            var result = new JObject { ["id"] = board["id"], ["name"] = board["name"] };
            if (!expand.Contains("categories"))
            {
                result["categories"] = Deferred();
                return result;
            }
            var categories = new JArray();
            foreach (var category in board["categories"].Children<JObject>())
            {
                var tasks = category["tasks"].Children<JObject>().Select(t => Item(t, new string[0]));
                categories.Add(new JObject
                {
                    ["id"] = category["id"],
                    ["name"] = category["name"],
                    ["tasks"] = expand.Contains("categories/tasks") ? new JObject { ["results"] = new JArray(tasks) } : Deferred(),
                });
            }
            result["categories"] = new JObject { ["results"] = categories };
            return result;
        }

        private static IEnumerable<JObject> AfterId(IEnumerable<JObject> items, string filter)
        {
            if (filter == null) return items;
            var match = AfterIdFilter.Match(filter);
            if (!match.Success) throw new ArgumentException("Unsupported $filter: " + filter);
            return items.Where(i => string.CompareOrdinal((string)i["id"], match.Groups[1].Value) > 0);
        }

        private static JObject Page(IEnumerable<JObject> items, System.Collections.Specialized.NameValueCollection query)
        {
            var all = items.ToList();
            int skip = int.Parse(query["$skip"] ?? "0");
            int top = int.Parse(query["$top"] ?? int.MaxValue.ToString());
            var page = new JObject { ["results"] = new JArray(all.Skip(skip).Take(top)) };
            if (query["$inlinecount"] == "allpages")
            {
                page["__count"] = all.Count.ToString();
            }
            return Wrap(page);
        }

        private static JObject Deferred()
        {
            return new JObject { ["__deferred"] = new JObject() };
        }

        private static JObject Wrap(JObject value)
        {
            return new JObject { ["d"] = value };
        }

        private static void WriteError(HttpListenerResponse response, int status, string message)
        {
            var error = new JObject { ["error"] = new JObject { ["message"] = new JObject { ["value"] = message } } };
            Write(response, status, "application/json", Encoding.UTF8.GetBytes(error.ToString()));
        }

        private static void Write(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}

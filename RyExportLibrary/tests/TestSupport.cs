/*
 * Shared setup for the library tests. Repo finds the repository root by walking up from the output
 * folder and builds converters over the templates on disk. ServerFixture starts StandInServer from
 * the sample data on a free loopback port and sets RYVER_URL_FORMAT so requests go to it.
 * ServerCollection makes xUnit create that fixture once for every test in the "Server" collection
 * before any of them runs. ExportRun then resets the exporters' static state and builds the
 * parameters, the api and fresh output roots for one test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using RyExportLibrary.Exporters;
using RyExportLibrary.Helpers;
using RyExportLibrary.Models;
using RyverServer;
using Xunit;

// The exporters share static state (RunStatistics, ErrorCounter, AttachmentLibrary).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RyExportLibrary.Tests
{
    static class Repo
    {
        /// <summary>
        /// Computed once when Repo is first used. Templates points at the app's template folder
        /// inside the repository, not at a copy in the output folder.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string Templates = Path.Combine(Root, "RyverExporter", "src", "assets", "templates");

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "RyExport.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// When no folder is given, the template is read from Templates. For example,
        /// Converter("chats") loads ryver_chats_template.mustache from that folder.
        /// </summary>
        public static JsonToHtmlTemplatedConverter Converter(string name, string folder = null) =>
            new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), folder ?? Templates, $"ryver_{name}_template.mustache", TemplateLocation.FileSystem);

        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each call makes a new, distinct
        /// folder under the temp path's ryexport-tests.
        /// </summary>
        public static string NewTempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ryexport-tests", Guid.NewGuid().ToString("N"))).FullName;
    }

    /// <summary>
    /// The stand-in server on a free port of this machine, with RyverApi pointed at it.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public const string Organisation = "acme";
        public const string UserName = "jdoe";
        public const string Password = "stand-in-password";
        public const string SessionCookie = "ryver_session=stand-in-session";
        /// <summary>
        /// Assigned when the fixture is constructed, before the constructor body runs, so the
        /// server below can bind to it.
        /// </summary>
        public readonly int Port = FreePort();
        private readonly StandInServer server;

        public ServerFixture()
        {
            // The data file's folder is passed along, so the server serves attachment files from
            // the "files" folder beside organisation.json.
            var dataFile = Path.Combine(Repo.Root, "stubs", "RyverServer", "SampleData", "organisation.json");
            server = new StandInServer(Port, File.ReadAllText(dataFile), Path.GetDirectoryName(dataFile));
            server.Start();
            Environment.SetEnvironmentVariable("RYVER_URL_FORMAT", $"http://127.0.0.1:{Port}/{{0}}/");
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the OS choose an unused port. The listener is stopped before
            // returning so that the server can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => server.Dispose();
    }

    /// <summary>
    /// xUnit creates one ServerFixture before the first test of this collection and disposes it
    /// after the last, which stops the listener.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    /// <summary>
    /// One export run's setting, as the apps join the library: fresh statistics, a log, the
    /// sample user's parameters, the api and the json and html roots in a new folder.
    /// </summary>
    public class ExportRun
    {
        public readonly ProgressOutput Log = new ProgressOutput();
        public readonly UserParameters Parameters;
        public readonly RyverApi Api;
        public readonly JsonExportPath Json;
        public readonly HtmlExportPath Html;

        public ExportRun(bool exportAttachments = false, string password = ServerFixture.Password, string organisation = ServerFixture.Organisation)
        {
            // These resets clear counts and downloads left over from earlier tests. They depend on
            // test parallelization being off, since the state is static.
            ErrorCounter.Reset();
            RunStatistics.Reset();
            AttachmentLibrary.Reset();
            AttachmentDownloader.SetProgressOutputLog(Log);
            // The markdown setup follows the attachment choice of this run, so each ExportRun sets
            // it again.
            RenderMarkdown.Setup(exportAttachments);
            Parameters = new UserParameters
            {
                OrganisationName = organisation,
                UserName = ServerFixture.UserName,
                Password = new NetworkCredential("", password).SecurePassword,
                ExportAttachments = exportAttachments,
            };
            Api = new RyverApi(Parameters);
            var folder = Repo.NewTempFolder();
            Json = JsonExportPath.CreateRootExportPath(Path.Combine(folder, "json"));
            Html = HtmlExportPath.CreateRootExportPath(Path.Combine(folder, "html"));
        }

        /// <summary>
        /// A team, or a forum, of the sample organisation with its unique nickname, as the exporters get it.
        /// </summary>
        public Channel Channel(string uniqueNickname, bool forum = false)
        {
            // Each call fetches the info again, and .Result blocks until the server answers.
            var info = JsonWriterAndConverter.DeserializeFromJsonString(Api.GetRyverInfoAsync().Result, "info");
            // Nicknames are added to the raw info before parsing, so the parsed channels carry the
            // UniqueNickname matched below.
            NicknameHelper.AddUniqueChannelNicknames(info);
            var data = RyverInfo.ParseFromObject(info).Data;
            // Array.Find gives null when no team or forum has that nickname.
            return Array.Find(forum ? data.Forums : data.Teams, c => c.UniqueNickname == uniqueNickname);
        }

        /// <summary>
        /// The parts are joined under the html root. For example, HtmlFile("Topics", "Comments",
        /// "x.html") reads html/Topics/Comments/x.html.
        /// </summary>
        public string HtmlFile(params string[] parts) => File.ReadAllText(Path.Combine(Html.FilePath, Path.Combine(parts)));

        public string JsonFile(params string[] parts) => File.ReadAllText(Path.Combine(Json.FilePath, Path.Combine(parts)));
    }
}

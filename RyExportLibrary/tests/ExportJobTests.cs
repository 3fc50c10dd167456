/*
 * Runs the exporters one job at a time against a local server and checks the files, pages, log
 * lines and counters each job leaves. Each test builds its own ExportRun for the api, output
 * folders, log and parameters. It then calls one ChannelExporter or EntityExporter method
 * directly, the way the example program calls them inside its team loop. The class is in the
 * Server collection, so xUnit does not run its tests in parallel with each other.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RyExportLibrary.Exceptions;
using RyExportLibrary.Exporters;
using RyExportLibrary.Helpers;
using RyExportLibrary.Models;
using Xunit;

namespace RyExportLibrary.Tests
{
    /// <summary>
    /// The export jobs against the stand-in server, through the library as the apps join it.
    /// </summary>
    [Collection("Server")]
    public class ExportJobTests
    {
        const string Notice = "Produced by the tests.";

        /// <summary>
        /// Returns the id of each entry under d.results, in page order. A page without that array
        /// throws.
        /// </summary>
        static string[] Ids(string pageJson) => JObject.Parse(pageJson)["d"]["results"].Select(r => (string)r["id"]).ToArray();

        [Fact]
        public async Task TeamChatsAreExportedAsTwoCursorPagedPagesWithinTheEvaluationLimit()
        {
            var run = new ExportRun();
            await ChannelExporter.ExportChatsAndUpdateProgressLog(run.Api, run.Channel("general"), ChannelType.Team,
                run.Json, run.Html, "  ", run.Log, run.Parameters, Notice, Repo.Converter("chats"), Repo.Converter("comments"));

            // The evaluation limit allows two pages of ItemLimit chats each, so both pages are
            // full and no third file is written.
            int limit = ExportLimits.ItemLimit();
            var page1 = Ids(run.JsonFile("Chats", "Team_general_Chats_001.json"));
            var page2 = Ids(run.JsonFile("Chats", "Team_general_Chats_002.json"));
            Assert.Equal(limit, page1.Length);
            Assert.Equal(limit, page2.Length);
            // The second page must start after the first page's last id, which shows the afterId
            // cursor moved on instead of repeating a page.
            Assert.True(string.CompareOrdinal(page2.First(), page1.Last()) > 0, "the second page starts after the first");
            Assert.False(File.Exists(Path.Combine(run.Json.FilePath, "Chats", "Team_general_Chats_003.json")));
            Assert.Contains("➤ EVALUATION VERSION: Limited to 2 pages of Chats", run.Log.LogText);
            Assert.Equal(2 * limit, RunStatistics.CurrentInstance.Chats);
            Assert.Equal(0, ErrorCounter.Count);
            var html = run.HtmlFile("Chats", "Team_general_Chats_001.html");
            // Pages link to the next page by relative file name, and the emoji shows that the
            // Markdown body was rendered into the HTML.
            Assert.Contains("<a href=\"Team_general_Chats_002.html\">", html);
            Assert.Contains("😄", html);
        }

        [Fact]
        public async Task TopicsAreExportedWithTheirCommentPages()
        {
            var run = new ExportRun();
            await ChannelExporter.ExportTopicsAndUpdateProgressLog(run.Api, run.Channel("general"), ChannelType.Team,
                run.Json, run.Html, "  ", run.Log, run.Parameters, Notice, Repo.Converter("topics"), Repo.Converter("comments"));

            // Only topic 301 has comments. Its comments page is linked from the topics page and
            // holds three, and no comments page is written for 302, so the run counts three
            // comments.
            Assert.Equal(new[] { "301", "302" }, Ids(run.JsonFile("Topics", "Team_general_Topics_001.json")));
            Assert.Contains("href=\"Comments/Comments_on_Topic_301_001.html\"", run.HtmlFile("Topics", "Team_general_Topics_001.html"));
            Assert.Equal(3, Ids(run.JsonFile("Topics", "Comments", "Comments_on_Topic_301_001.json")).Length);
            Assert.Contains("Notes attached", run.HtmlFile("Topics", "Comments", "Comments_on_Topic_301_001.html"));
            Assert.False(File.Exists(Path.Combine(run.Html.FilePath, "Topics", "Comments", "Comments_on_Topic_302_001.html")));
            Assert.Equal(3, RunStatistics.CurrentInstance.Comments);
            Assert.Equal(0, ErrorCounter.Count);
        }

        [Fact]
        public async Task TaskBoardBlanksTasksPastTheLimitAndATaskThatFailsGivesAnErrorPageAndTheExportGoesOn()
        {
            var run = new ExportRun();
            await ChannelExporter.ExportTasksAndUpdateProgressLog(run.Api, run.Channel("general"), ChannelType.Team,
                run.Json, run.Html, "Tasks", run.Log, run.Parameters, Notice,
                Repo.Converter("taskboard"), Repo.Converter("task"), Repo.Converter("comments"));

            // The board JSON keeps every task, but tasks past ItemLimit in the first category get
            // a placeholder subject and no folder.
            var board = JObject.Parse(run.JsonFile("Tasks", "Team_general_Tasks.json"));
            var backlog = board["d"]["categories"]["results"][0]["tasks"]["results"].ToArray();
            int limit = ExportLimits.ItemLimit();
            Assert.True(backlog.Length > limit);
            foreach (var task in backlog.Take(limit))
            {
                // Each task within the limit gets a folder named Task_ followed by its short code.
                Assert.True(File.Exists(Path.Combine(run.Html.FilePath, "Tasks", $"Task_{task["short"]}", $"Task_{task["short"]}.html")));
            }
            foreach (var task in backlog.Skip(limit))
            {
                Assert.StartsWith("Task not exported (Evaluation Version)", (string)task["subject"]);
                Assert.False(Directory.Exists(Path.Combine(run.Html.FilePath, "Tasks", $"Task_Id_{task["id"]}")));
            }
            Assert.Contains("Minutes attached", run.HtmlFile("Tasks", "Task_GEN-1", "Comments", "Comments_on_Task_411_001.html"));
            // Task 401 is exported under a Task_Id_<id> folder instead of a short-code one.
            Assert.Contains("Started on it", run.HtmlFile("Tasks", "Task_Id_401", "Comments", "Comments_on_Task_401_001.html"));

            // GEN-99 is on the board, but the server no longer holds it.
            Assert.Contains("Task GEN-99 was not found", run.HtmlFile("Tasks", "Task_GEN-99", "_ERROR_Task_GEN-99.html"));
            // The missing task becomes one warning in the log and one _ERROR_ page in its folder.
            // The log still reaches Tasks complete, so the rest of the board was exported.
            Assert.Contains("⚠ Task GEN-99 was not found in Team 'general' Tasks", run.Log.LogText);
            Assert.Equal(1, ErrorCounter.Count);
            Assert.Contains("Tasks complete", run.Log.LogText);
            // Both categories of the board are counted.
            Assert.Equal(2, RunStatistics.CurrentInstance.TaskCategories);
        }

        [Fact]
        public async Task AForumWithoutChatsReportsThemAsNotEnabledWithoutAnError()
        {
            var run = new ExportRun();
            await ChannelExporter.ExportChatsAndUpdateProgressLog(run.Api, run.Channel("announcements", forum: true), ChannelType.Forum,
                run.Json, run.Html, "  ", run.Log, run.Parameters, Notice, Repo.Converter("chats"), Repo.Converter("comments"));

            // A forum without chats is reported as a plain log line, not as a warning, so the
            // error count stays zero.
            Assert.Contains("  Chats are not enabled", run.Log.LogText);
            Assert.Equal(0, ErrorCounter.Count);
        }

        [Fact]
        public async Task EntitySetsAndUserNotificationsAreExported()
        {
            var run = new ExportRun();
            // With a null html path and converter, Roles are written as JSON only. The user
            // notifications get JSON and HTML, using a template from another folder.
            await EntityExporter.ExportSkipPagedEntity(run.Json.Child("Roles"), null, null, "roles", "Roles", "", run.Api, run.Log, "  ", Notice);
            await EntityExporter.ExportSkipPagedEntity(run.Json.Child("UserNotifications"), run.Html.Child("UserNotifications"),
                Repo.Converter("usernotifications", Path.Combine(Repo.Root, "RyMember", "src", "assets", "templates")),
                "userNotifications", "UserNotifications", "user", run.Api, run.Log, "  ", Notice);

            Assert.Equal(new[] { "1", "2", "3" }, Ids(run.JsonFile("Roles", "Entity_Roles_001.json")));
            var notifications = run.HtmlFile("UserNotifications", "Entity_UserNotifications_001.html");
            Assert.Contains("Bob mentioned you in <strong>General</strong>", notifications);
            // The Entities counter adds up the items of both sets.
            Assert.Equal(6, RunStatistics.CurrentInstance.Entities);
            Assert.Equal(0, ErrorCounter.Count);
        }

        [Fact]
        public async Task AttachmentsAndMarkdownImagesAreSavedOnceIntoMediaAndListed()
        {
            // With attachments on, the Markdown image and each listed attachment are downloaded
            // into the Media folder beside the page that uses them.
            var run = new ExportRun(exportAttachments: true);
            var teamHtml = run.Html.Child("general");
            await ChannelExporter.ExportTopicsAndUpdateProgressLog(run.Api, run.Channel("general"), ChannelType.Team,
                run.Json.Child("general"), teamHtml, "  ", run.Log, run.Parameters, Notice, Repo.Converter("topics"), Repo.Converter("comments"));
            AttachmentsListWriter.WriteAndConvert(run.Json, run.Html, "AttachmentsList", Repo.Converter("attachments"), "Acme",
                AttachmentLibrary.CurrentInstance, Notice);

            var media = Path.Combine(teamHtml.FilePath, "Topics", "Media");
            // The topics' Media folder holds two files: the image from a topic's Markdown and the
            // topic's attachment. The image's bytes must equal the server's source file.
            Assert.Equal(new[] { "chart.png", "report.txt" }, Directory.GetFiles(media).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Repo.Root, "stubs", "RyverServer", "SampleData", "files", "chart.png")),
                File.ReadAllBytes(Path.Combine(media, "chart.png")));
            var topic = JObject.Parse(run.JsonFile("general", "Topics", "Team_general_Topics_001.json"))["d"]["results"][0];
            // The JSON file keeps the localUrl set during the download, relative to the page's
            // folder.
            Assert.Equal("Media/report.txt", (string)topic["attachments"]["results"][0]["localUrl"]);
            var page = run.HtmlFile("general", "Topics", "Team_general_Topics_001.html");
            Assert.Contains("<img src=\"Media/chart.png\"", page);
            Assert.Contains("href=\"Media/report.txt\"", page);
            // Three attachments in all; the third belongs to a comment and is saved under
            // Comments/Media. The list's links are relative to the html root.
            Assert.Equal(3, RunStatistics.CurrentInstance.Attachments);
            var list = run.HtmlFile("AttachmentsList.html");
            Assert.Contains("3 attachments", list);
            Assert.Contains("href=\"general/Topics/Comments/Media/minutes.txt\"", list);
        }

        [Fact]
        public async Task CookiesFromAPastedCurlRequestAuthenticate()
        {
            // Only cookie authentication is on, with the cookie given inside a request copied as a
            // curl command. IsValid returning null means the parameters are accepted.
            var parameters = new UserParameters
            {
                AuthWithUserName = false,
                AuthWithCookies = true,
                CurlRequest = $"curl 'https://acme.ryver.com/api/1/odata.svc/Ryver.Info()' -X POST -H 'Cookie: {ServerFixture.SessionCookie}' --compressed",
            };
            Assert.Null(parameters.IsValid());

            var info = await new RyverApi(parameters).GetRyverInfoAsync();

            Assert.Contains("Acme Corporation", info);
        }

        [Fact]
        public async Task RequestFailuresBecomeTheExceptionsTheExportersCatch()
        {
            // A wrong password gives 401 or 403. An unknown organisation fails the Info POST with
            // 404, and an unknown task fails a GET with 404.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new ExportRun(password: "wrong").Api.GetRyverInfoAsync());
            await Assert.ThrowsAsync<PostUriNotFoundException>(() => new ExportRun(organisation: "nowhere").Api.GetRyverInfoAsync());
            var run = new ExportRun();
            await Assert.ThrowsAsync<SpaceNotFoundException>(() => run.Api.GetTask("999999"));

            // RyverApi reads the variable in its constructor, so it is set only around this one
            // construction and restored in finally, even when the assertion fails.
            var format = Environment.GetEnvironmentVariable("RYVER_URL_FORMAT");
            try
            {
                // Nothing listens on the free port, so no answer comes and HttpRequestException
                // passes through. The doubled braces leave a literal {0} for the organisation.
                Environment.SetEnvironmentVariable("RYVER_URL_FORMAT", $"http://127.0.0.1:{ServerFixture.FreePort()}/{{0}}/");
                await Assert.ThrowsAsync<HttpRequestException>(() => new ExportRun().Api.GetRyverInfoAsync());
            }
            finally
            {
                Environment.SetEnvironmentVariable("RYVER_URL_FORMAT", format);
            }
        }
    }
}

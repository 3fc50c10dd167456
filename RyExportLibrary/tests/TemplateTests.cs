/*
 * Renders pages through the shipped mustache templates and checks the HTML they produce. The first
 * test writes a chats page through JsonWriterAndConverter and checks both outputs: the JSON root
 * keeps the raw markdown, while the HTML root gets rendered markdown, emoji and a next-page link.
 * The second test drives ChannelExporter against the shared server fixture with comments turned
 * off, then reads the placeholder page it writes. The third test loads RyMember.exe from the test
 * output folder and builds a converter from its embedded resources for each template name, then
 * renders a user-notifications page from one of them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RyExportLibrary.Exporters;
using RyExportLibrary.Helpers;
using RyExportLibrary.Models;
using Xunit;

namespace RyExportLibrary.Tests
{
    /// <summary>
    /// The shipped templates, rendered through JsonToHtmlTemplatedConverter as the apps load them.
    /// </summary>
    [Collection("Server")]
    public class TemplateTests
    {
        [Fact]
        public void AChatsPageLinksTheNextPageAndRendersTheMarkdownBodies()
        {
            // Each test gets its own temp folder, and the json and html roots sit side by side
            // inside it.
            var folder = Repo.NewTempFolder();
            var json = JsonExportPath.CreateRootExportPath(Path.Combine(folder, "json"));
            var html = HtmlExportPath.CreateRootExportPath(Path.Combine(folder, "html"));
            // Newtonsoft accepts the single-quoted JSON. nextPageFileNameBase has no extension,
            // and the assertion below expects the link to it to end in ".html".
            var page = JObject.Parse(@"{'d': {'results': [{'id': 'c1', 'body': '**Hi** :smile: :) :nyan:', 'from': {'descriptor': 'Bob Smith'}}]},
                'exportTitle': 'Team General - Chats', 'pageDetails': 'Page 1 (Items 1 to 1)', 'nextPageFileNameBase': 'Team_general_Chats_002'}");

            // The page is written under the base name, so the assertions below read
            // Team_general_Chats_001.json from the json root and Team_general_Chats_001.html from
            // the html root.
            JsonWriterAndConverter.WriteJsonAndConvertToHtml(page, json, html, "Team_general_Chats_001", Repo.Converter("chats"));

            var text = File.ReadAllText(Path.Combine(html.FilePath, "Team_general_Chats_001.html"));
            Assert.Contains("<title>Team General - Chats</title>", text);
            Assert.Contains("<a href=\"Team_general_Chats_002.html\">", text);
            Assert.Contains("Bob Smith", text);
            // ":smile:" and ":)" are expected as emoji characters, while ":nyan:" is expected to
            // stay as text, followed by a note naming images/nyan.gif.
            Assert.Contains("<strong>Hi</strong> 😄 🙂 :nyan: (Ryver custom image: images/nyan.gif)", text);
            var written = JObject.Parse(File.ReadAllText(Path.Combine(json.FilePath, "Team_general_Chats_001.json")));
            Assert.Equal("**Hi** :smile: :) :nyan:", (string)written["d"]["results"][0]["body"]);
            // Rendering into HTML must leave the saved JSON page as given: the body keeps its
            // markdown and no bodyHtml key is added.
            Assert.Null(written["d"]["results"][0]["bodyHtml"]);
        }

        [Fact]
        public async Task WithoutCommentsAPlaceholderCommentPageShowsItsNote()
        {
            var run = new ExportRun();
            run.Parameters.ExportComments = false;

            // The exporter reads the channel from the server, so the topics and comments paths
            // depend on topic 301, "Quarterly review", being held by the sample team "general".
            await ChannelExporter.ExportTopicsAndUpdateProgressLog(run.Api, run.Channel("general"), ChannelType.Team,
                run.Json, run.Html, "  ", run.Log, run.Parameters, "Notice", Repo.Converter("topics"), Repo.Converter("comments"));

            // The placeholder page is still written under Topics/Comments with the topic's number,
            // even though no comments were fetched.
            var placeholder = run.HtmlFile("Topics", "Comments", "Comments_on_Topic_301_001.html");
            Assert.Contains("User selected option to NOT export comments.", placeholder);
            Assert.Contains("<title>Comments on Topic 301 - Quarterly review</title>", placeholder);
        }

        [Fact]
        public void RyMemberEmbedsEveryTemplateItsExporterLoads()
        {
            // RyMember.exe must be in the test output folder; otherwise LoadFrom throws and the
            // test fails here.
            var ryMember = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RyMember.exe"));
            Func<string, JsonToHtmlTemplatedConverter> embedded = name => new JsonToHtmlTemplatedConverter(ryMember,
                "RyMember.assets.templates", $"ryver_{name}_template.mustache", TemplateLocation.EmbeddedResource);
            // The converters are only constructed, not rendered: this loop passes as long as
            // building a converter for each embedded template name does not throw.
            foreach (var name in new[] { "info", "topics", "chats", "taskboard", "task", "comments", "attachments" })
            {
                embedded(name);
            }
            var html = HtmlExportPath.CreateRootExportPath(Repo.NewTempFolder());
            var page = JObject.Parse(@"{'exportTitle': 'Entity UserNotifications', 'pageDetails': 'Page 1 (Items 1 to 1)',
                'd': {'results': [{'subject': 'Mention', 'body': 'Bob mentioned you in **General**', 'user': {'descriptor': 'Bob Smith'}}]}}");

            // The embedded usernotifications template is actually rendered. The call returns the
            // path of the written file, which is then read back.
            var file = embedded("usernotifications").ConvertJsonObjectToHtmlFile(page, html, "Entity_UserNotifications_001.html");

            var text = File.ReadAllText(file);
            Assert.Contains("<h1>Entity UserNotifications</h1>", text);
            Assert.Contains("Bob mentioned you in <strong>General</strong>", text);
            Assert.Contains("Bob Smith", text);
        }
    }
}

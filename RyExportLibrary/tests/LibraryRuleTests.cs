/*
 * Checks the helper rules the exporters rely on, each test calling one helper directly with local
 * files and no server. Several helpers keep process-wide state in ErrorCounter,
 * RunStatistics.CurrentInstance and AttachmentLibrary.CurrentInstance, so the tests that read that
 * state reset it first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RyExportLibrary.Helpers;
using RyExportLibrary.Models;
using Xunit;

namespace RyExportLibrary.Tests
{
    /// <summary>
    /// The rules the export jobs rest on, away from the server.
    /// </summary>
    public class LibraryRuleTests
    {
        [Fact]
        public void BadOrEmptyJsonThrowsWithTheMessageAndTheParserError()
        {
            // Both a cut-off document and an empty string must end as InvalidDataException with a
            // JsonException inside.
            foreach (var json in new[] { "{\"d\": [", "" })
            {
                var e = Assert.Throws<InvalidDataException>(() => JsonWriterAndConverter.DeserializeFromJsonString(json, "Unable to parse page 3"));
                Assert.Equal("Unable to parse page 3", e.Message);
                Assert.IsAssignableFrom<JsonException>(e.InnerException);
            }
        }

        [Fact]
        public void AnErrorPageIsWrittenAndCountedOnlyForAWarning()
        {
            ErrorCounter.Reset();
            var log = new ProgressOutput();
            var html = HtmlExportPath.CreateRootExportPath(Repo.NewTempFolder());

            // The first call is a warning by default and the second is not. Only the first adds to
            // ErrorCounter and RunStatistics.Errors and gets the ⚠ prefix, but both log the
            // exception message indented by two spaces and both write an _ERROR_ page.
            JsonWriterAndConverter.WriteExceptionFile("Team 'R&D' Chats", "Title", "Page 2 cannot be exported", new Exception("boom"), html, "Team_a_Chats_002", log);
            JsonWriterAndConverter.WriteExceptionFile("Team 'a' Tasks", "Title", "No Tasks found", new Exception("404"), html, "Team_a_Tasks", log, isWarning: false);

            Assert.Equal(1, ErrorCounter.Count);
            Assert.Equal(1, RunStatistics.CurrentInstance.Errors);
            Assert.Contains("⚠ Page 2 cannot be exported\n  boom\n", log.LogText);
            Assert.Contains("No Tasks found\n  404\n", log.LogText);
            Assert.DoesNotContain("⚠ No Tasks found", log.LogText);
            var page = File.ReadAllText(Path.Combine(html.FilePath, "_ERROR_Team_a_Chats_002.html"));
            Assert.Contains("boom", page);
            // The display name is HTML-encoded in the page, so the apostrophes and the ampersand
            // come out as entities.
            Assert.Contains("<p>Team &#39;R&amp;D&#39; Chats</p>", page);
            Assert.True(File.Exists(Path.Combine(html.FilePath, "_ERROR_Team_a_Tasks.html")));
        }

        [Fact]
        public void NicknamesAreMadeSafeForFileNamesAndUniqueIgnoringCase()
        {
            // Dev/QA becomes Dev_QA. dev/qa clashes with it ignoring case, so it gets its id and
            // becomes dev_qa_2. The empty nickname falls back to the descriptor. Forums keep their
            // own list, so Dev_QA is used again there. BOB clashes with bob and becomes BOB_6, and
            // me only has its name made safe.
            var info = JObject.Parse(@"{'d': {
                'teams': [{'id': 1, 'nickname': 'Dev/QA'}, {'id': 2, 'nickname': 'dev/qa'}, {'id': 3, 'nickname': '', 'descriptor': 'Ops Team'}],
                'forums': [{'id': 4, 'nickname': 'Dev/QA'}],
                'users': [{'id': 5, 'username': 'bob'}, {'id': 6, 'username': 'BOB'}],
                'me': {'id': 7, 'username': 'jane:doe'}}}");

            NicknameHelper.AddUniqueChannelNicknames(info);
            NicknameHelper.AddUniqueUserNicknames(info);

            Assert.Equal(new[] { "Dev_QA", "dev_qa_2", "Ops Team" }, info["d"]["teams"].Select(t => (string)t["uniqueNickname"]));
            Assert.Equal("Dev_QA", (string)info["d"]["forums"][0]["uniqueNickname"]);
            Assert.Equal(new[] { "bob", "BOB_6" }, info["d"]["users"].Select(t => (string)t["uniqueNickname"]));
            Assert.Equal("jane_doe", (string)info["d"]["me"]["uniqueNickname"]);
        }

        [Fact]
        public void ExportPathsCreateTheirFoldersAndEncodeOnlyTheUrl()
        {
            var root = Repo.NewTempFolder();
            var team = HtmlExportPath.CreateRootExportPath(root).Child("Teams").Child("my team");

            // MediaChild creates the Media folder; creating the path above it does not.
            Assert.False(Directory.Exists(Path.Combine(root, "Teams", "my team", "Media")));
            var media = team.MediaChild();
            Assert.True(Directory.Exists(Path.Combine(root, "Teams", "my team", "Media")));
            // File and folder names stay as given, while the returned urls percent-encode them:
            // space as %20, % as %25, # as %23 and ? as %3F. A blank child name throws.
            Assert.Equal("Teams/my%20team/Media/a%20b.png", media.UriForFileRelativeToRoot("a b.png"));
            Assert.Equal("Media/a%20b.png", MediaExportPath.UriForFileRelativeToParent("a b.png"));
            Assert.Equal("Teams/my%20team/50%25/100%25%23%3F.png", team.Child("50%").UriForFileRelativeToRoot("100%#?.png"));
            Assert.Throws<ArgumentException>(() => team.Child(" "));
        }

        [Fact]
        public void FileNamesAreMadeSafeAndUnique()
        {
            // Slashes, backslashes and the accented letter each become an underscore, while spaces
            // and parentheses stay.
            Assert.Equal("a_b_c (1)__.txt", FileSystemHelper.MakeStringSafeForFileName("a/b\\c (1)_é.txt"));

            var folder = Repo.NewTempFolder();
            var path = Path.Combine(folder, "chart.png");
            // A free path comes back unchanged. With chart.png and chart_2.png taken, the next
            // free name is chart_3.png.
            Assert.Equal(path, FileSystemHelper.MakeLocalFilePathUnique(path));
            File.WriteAllText(path, "1");
            File.WriteAllText(Path.Combine(folder, "chart_2.png"), "2");
            Assert.Equal(Path.Combine(folder, "chart_3.png"), FileSystemHelper.MakeLocalFilePathUnique(path));

            var zip = Path.Combine(Repo.NewTempFolder(), "export.zip");
            FileSystemHelper.CreateZipOfFolder(zip, folder);
            Assert.True(FileSystemHelper.GetFileSize(zip) > 0);
            // Zipping onto an existing zip file throws IOException instead of replacing it.
            Assert.Throws<IOException>(() => FileSystemHelper.CreateZipOfFolder(zip, folder));
        }

        [Fact]
        public void TheAttachmentLibraryFindsARecordByDecodedUrlWithinItsFolderOnly()
        {
            AttachmentLibrary.Reset();
            var library = AttachmentLibrary.CurrentInstance;
            // The record is stored with the encoded url, yet the decoded form finds it, but only
            // when the folder matches too.
            library.Add(new AttachmentRecord("http://h/files/my%20file.txt", "my file.txt", "Team/Media/my%20file.txt", "Team/Media"));

            Assert.Equal("my file.txt", library.FindExisting("http://h/files/my file.txt", "Team/Media")?.LocalFileName);
            Assert.Null(library.FindExisting("http://h/files/my file.txt", "Forum/Media"));
            Assert.Single(library.GetCollection());
        }

        [Fact]
        public void WarningsFollowTheRunsCountsAndOptions()
        {
            RunStatistics.Reset();
            var parameters = new UserParameters { ExportEntities = true };
            var log = new ProgressOutput();
            // With every count at zero, only the general care notice, the links warning and the
            // entities option appear, and no Teams line.
            WarningGenerator.LogWarnings(log, RunStatistics.CurrentInstance, parameters);
            Assert.Contains("Please store and share the exported data with extreme care.", log.LogText);
            Assert.Contains(" • Links - The exported data may contain links", log.LogText);
            Assert.Contains(" • Entities", log.LogText);
            Assert.DoesNotContain("Teams - ", log.LogText);

            // The HTML list follows the counts set here and the new parameters: attachments and
            // teams from the counts, personal data from the option, and no links warning.
            RunStatistics.CurrentInstance.Attachments = 1;
            RunStatistics.CurrentInstance.Teams = 1;
            var html = new StringBuilder();
            WarningGenerator.AppendWarningsHtml(html, RunStatistics.CurrentInstance, new UserParameters { ExportPersonalData = true });
            Assert.Contains("<li>Attachments - The exported data also contains local copies", html.ToString());
            Assert.Contains("<li>Teams - ", html.ToString());
            Assert.Contains("<li>Personal data - ", html.ToString());
            Assert.DoesNotContain("may contain links", html.ToString());
            // Resetting again keeps the changed counts from reaching later tests.
            RunStatistics.Reset();
        }

        [Fact]
        public void VersionsAreMarkedAsEvaluationAndListTheLibraries()
        {
            var assembly = typeof(RyverApi).Assembly;
            // Versions end with EVAL, and the short form is the major.minor of the assembly
            // version.
            Assert.EndsWith(" EVAL", Versions.GetFullVersion(assembly));
            Assert.Equal(assembly.GetName().Version.ToString(2) + " EVAL", Versions.GetMajorMinorVersion(assembly));

            var log = new ProgressOutput();
            Versions.LogThirdPartyAssemblyNamesAndVersions(log);
            Assert.Contains("Third party libraries:\n  Newtonsoft.Json, version ", log.LogText);
            // The libraries are listed one per line, each indented by two spaces and followed by
            // its version.
            Assert.Contains("  Stubble.Core, version 1.10.0\n  Markdig, version 0.30.0\n", log.LogText);
        }

        [Fact]
        public void TheStopwatchRoundsUpToTheMinuteAndStopsOnce()
        {
            var stopwatch = new Helpers.Stopwatch();
            // ToString before Start throws. A run of almost no time still reads as one minute
            // because minutes round up, and a second Stop throws.
            Assert.Throws<InvalidOperationException>(() => stopwatch.ToString());
            stopwatch.Start();
            stopwatch.Stop();
            Assert.Equal("0 hours 1 minutes", stopwatch.ToString());
            Assert.Throws<InvalidOperationException>(() => stopwatch.Stop());
        }

        [Fact]
        public void TheLogFileGetsOnlyTheLinesAddedAfterItsPathIsSet()
        {
            var log = new ProgressOutput();
            int changes = 0;
            // Counts the LogText change notifications: one per Add, two in all.
            log.PropertyChanged += (s, e) => changes += e.PropertyName == nameof(ProgressOutput.LogText) ? 1 : 0;
            var file = Path.Combine(Repo.NewTempFolder(), "ExportLog.txt");

            log.Add("before");
            log.SetLogFilePath(file);
            log.Add("after");

            // The file gets only the lines added after SetLogFilePath, while LogText keeps every
            // line.
            Assert.Equal("after\n", File.ReadAllText(file));
            Assert.Equal("before\nafter\n", log.LogText);
            Assert.Equal(2, changes);
        }
    }
}

// The library's example: exports every team of an organisation (chats, topics and task boards,
// with comments and attachments) into JSON and HTML, then prints the progress log.
// Usage: RyExportExample ORGANISATION USER_NAME PASSWORD OUTPUT_FOLDER
// RYVER_URL_FORMAT points it at another server, such as the stand-in: http://127.0.0.1:PORT/{0}/
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using RyExportLibrary.Exporters;
using RyExportLibrary.Helpers;
using RyExportLibrary.Models;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.Error.WriteLine("Usage: RyExportExample ORGANISATION USER_NAME PASSWORD OUTPUT_FOLDER");
            // Exit code 2 marks wrong usage. A finished run returns 0 below, however many errors
            // were counted.
            return 2;
        }
        // The same notice is stored as "about" in the info page and handed to every exporter and
        // to the attachments list.
        const string producerNotice = "These files were produced by the RyExportLibrary example.";
        // The password is held as a SecureString through NetworkCredential, and RyverApi turns it
        // back into text only to build the Basic header.
        var parameters = new UserParameters
        {
            OrganisationName = args[0],
            UserName = args[1],
            Password = new NetworkCredential(string.Empty, args[2]).SecurePassword,
            ExportAttachments = true,
        };
        var log = new ProgressOutput();
        // RyverApi reads RYVER_URL_FORMAT once, here, so a later change has no effect on this run.
        var api = new RyverApi(parameters);
        var jsonRoot = JsonExportPath.CreateRootExportPath(Path.Combine(args[3], "json"));
        var htmlRoot = HtmlExportPath.CreateRootExportPath(Path.Combine(args[3], "html"));

        string templates = Path.Combine(AppContext.BaseDirectory, "templates");
        // Each call builds a converter for ryver_<name>_template.mustache from the templates
        // folder beside the executable.
        JsonToHtmlTemplatedConverter Converter(string name) =>
            new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), templates, $"ryver_{name}_template.mustache", TemplateLocation.FileSystem);

        // Both must be set up before any page is exported. Downloads report into this log, and the
        // Markdown pipeline decides whether images are downloaded.
        AttachmentDownloader.SetProgressOutputLog(log);
        RenderMarkdown.Setup(parameters.ExportAttachments);

        // A response that is not JSON throws InvalidDataException with this message and ends the
        // run.
        var ryverInfoObj = JsonWriterAndConverter.DeserializeFromJsonString(await api.GetRyverInfoAsync(), "Unable to parse RyverInfo json");
        // Unique nicknames go into the raw object before it is parsed. Each team's UniqueNickname
        // then names its json and html folders in the loop.
        NicknameHelper.AddUniqueChannelNicknames(ryverInfoObj);
        NicknameHelper.AddUniqueUserNicknames(ryverInfoObj);
        var ryverInfo = RyverInfo.ParseFromObject(ryverInfoObj);
        string displayName = ryverInfo.Data.App.Prefs.OrganisationDisplayName;
        // These keys are added only to the raw object that becomes RyverInfo.json and
        // RyverInfo.html, after ryverInfo was parsed from it.
        ryverInfoObj["organisationDisplayName"] = displayName;
        ryverInfoObj["about"] = producerNotice;
        ryverInfoObj["optionExportTeams"] = true;
        ryverInfoObj["optionExportAttachments"] = true;
        JsonWriterAndConverter.WriteJsonAndConvertToHtml(ryverInfoObj, jsonRoot, htmlRoot, "RyverInfo", Converter("info"));

        // Each converter reads its template once and serves every team, as in the apps.
        var (chats, topics, taskBoard, task, comments) =
            (Converter("chats"), Converter("topics"), Converter("taskboard"), Converter("task"), Converter("comments"));
        // Teams are exported one after another, chats then topics then the task board, each
        // awaited before the next starts. All teams share the converters above.
        foreach (var team in ryverInfo.Data.Teams)
        {
            log.AddBlankLine();
            log.Add($"Team {team.UniqueNickname} - {team.Descriptor} - Visible tabs: {team.TabsReadableFormat}");
            var teamJson = jsonRoot.Child("Teams").Child(team.UniqueNickname);
            var teamHtml = htmlRoot.Child("Teams").Child(team.UniqueNickname);
            await ChannelExporter.ExportChatsAndUpdateProgressLog(api, team, ChannelType.Team, teamJson, teamHtml, "  ", log,
                parameters, producerNotice, chats, comments);
            await ChannelExporter.ExportTopicsAndUpdateProgressLog(api, team, ChannelType.Team, teamJson, teamHtml, "  ", log,
                parameters, producerNotice, topics, comments);
            await ChannelExporter.ExportTasksAndUpdateProgressLog(api, team, ChannelType.Team, teamJson, teamHtml, "Tasks", log,
                parameters, producerNotice, taskBoard, task, comments);
        }

        // This runs after every team because AttachmentLibrary.CurrentInstance collects the
        // downloads of the whole run.
        AttachmentsListWriter.WriteAndConvert(jsonRoot, htmlRoot, "AttachmentsList", Converter("attachments"), displayName,
            AttachmentLibrary.CurrentInstance, producerNotice);

        log.AddBlankLine();
        // Only failures written as warnings add to this count.
        log.Add($"Errors: {ErrorCounter.Count}");
        log.Add("Open " + Path.Combine(htmlRoot.FilePath, "RyverInfo.html"));
        Console.Write(log.LogText);
        return 0;
    }
}

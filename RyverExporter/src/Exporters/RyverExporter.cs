/*
 * Runs one export of a Ryver organisation into a timestamped folder under the user's documents,
 * writing JSON and HTML side by side and reporting progress to one shared log. The constructor
 * fixes every output path and builds one template converter per page kind. ExportAsync then drives
 * the run: it refuses to start while another run is flagged, resets the static counters, fetches
 * and writes the organisation info, exports teams, forums and entities as selected, then writes
 * the attachment list and the top-level index page, logs statistics and can zip the folder. State
 * is shared through static objects (RunStatistics.CurrentInstance, ErrorCounter,
 * AttachmentLibrary): they are reset at the start of a run and read at the end, so all channel
 * work has to finish before the summary steps. Failures are caught and counted, and that count
 * decides the final message and dialog.
 */
using RyExportLibrary.Exceptions;
using RyExportLibrary.Exporters;
using RyExportLibrary.Helpers;
using RyExportLibrary.Models;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace RyverExporter.Exporters
{
    internal class RyverExporter
    {
        #region private fields
        /// <summary>
        /// Single log sink for the run. It is also handed statically to AttachmentDownloader and
        /// passed to every channel export call, so all progress lines reach the same log file.
        /// </summary>
        private readonly ProgressOutput progressOutputLog;
        /// <summary>
        /// Each converter is bound to one mustache template read from templatePath on the file
        /// system. commentsConverter is shared by the chat, topic and task exports of every
        /// channel.
        /// </summary>
        private readonly JsonToHtmlTemplatedConverter infoConverter;
        private readonly JsonToHtmlTemplatedConverter topicsConverter;
        private readonly JsonToHtmlTemplatedConverter chatsConverter;
        private readonly JsonToHtmlTemplatedConverter taskBoardConverter;
        private readonly JsonToHtmlTemplatedConverter taskConverter;
        private readonly JsonToHtmlTemplatedConverter commentsConverter;
        private readonly JsonToHtmlTemplatedConverter attachmentsListConverter;
        private readonly UserParameters userParameters;
        /// <summary>
        /// Parent folder under My Documents. It holds each run's folder and also any zip file,
        /// which sits beside the run folder rather than inside it.
        /// </summary>
        private readonly string ryverExportsPath;
        /// <summary>
        /// Root of this run: ryverExportsPath plus exportFolderName. It contains the log,
        /// index.html and the json and html subfolders.
        /// </summary>
        private readonly string exportOutputPath;
        /// <summary>
        /// Doubles as the zip file's base name, so the archive and the folder share the same name.
        /// </summary>
        private readonly string exportFolderName;
        /// <summary>
        /// Relative to exportOutputPath. The index page links to it by this bare name, which only
        /// resolves because index.html is written to that same folder.
        /// </summary>
        private readonly string logFileName;
        /// <summary>
        /// Rooted at the run folder itself, where index.html goes. The JSON and HTML roots below
        /// are rooted one level down, in the json and html subfolders.
        /// </summary>
        private readonly HtmlExportPath topLevelExportPath;
        private readonly JsonExportPath rootJsonExportPath;
        private readonly HtmlExportPath rootHtmlExportPath;
        /// <summary>
        /// Set once in the constructor, so the folder name, the zip name and the index page's
        /// export time all carry the same value, even if the export starts later.
        /// </summary>
        private readonly string dateTimeStamp;
        /// <summary>
        /// Measures the run from just before the counters are reset until the end time is logged.
        /// </summary>
        private readonly Stopwatch duration;

        /// <summary>
        /// Used both for the "Creating table of contents" log line and as the name of the written
        /// file.
        /// </summary>
        private const string indexFileName = "index.html";
        /// <summary>
        /// Base name without extension. The log line appends ".html" itself, while
        /// AttachmentsListWriter receives the bare base.
        /// </summary>
        private const string attachmentListFileBase = "AttachmentsList";
        #endregion

        /// <summary>
        /// Computes every path and converter up front. The log file path is set on the output
        /// before any export runs, so everything logged by ExportAsync can go to ExportLog.txt
        /// inside the run folder.
        /// </summary>
        public RyverExporter(ProgressOutput output, string templatePath, UserParameters userParameters)
        {
            this.userParameters = userParameters;
            // For example, a run constructed at 14:05:09 ends its stamp with "140509". The 24-hour
            // HH keeps afternoon runs from colliding with morning ones.
            this.dateTimeStamp = DateTime.Now.ToString("yyyy-MM-dd-HHmmss");
            this.duration = new Stopwatch();

            ryverExportsPath = Path.Combine(FileSystemHelper.GetMyDocumentsPath(), "Ryver Export");
            // Only the folder name uses the filename-safe form. Logs and HTML still show
            // userParameters.OrganisationName as entered.
            string safeOrgName = FileSystemHelper.MakeStringSafeForFileName(userParameters.OrganisationName);
            string evalLabel = "";
            evalLabel = "Evaluation - ";
            // For an organisation "acme", this gives "Ryver Export - Evaluation - acme - "
            // followed by the stamp.
            exportFolderName = "Ryver Export - " + evalLabel + safeOrgName + " - " + dateTimeStamp;
            exportOutputPath = Path.Combine(ryverExportsPath, exportFolderName);
            logFileName = "ExportLog.txt";
            this.progressOutputLog = output;
            string logFilePath = Path.Combine(exportOutputPath, logFileName);
            // The log file sits inside exportOutputPath, next to the json and html folders that
            // the index page links to.
            output.SetLogFilePath(logFilePath);

            string jsonOutputParentPath = Path.Combine(exportOutputPath, "json");
            string htmlOutputParentPath = Path.Combine(exportOutputPath, "html");
            topLevelExportPath = HtmlExportPath.CreateRootExportPath(exportOutputPath);
            rootJsonExportPath = JsonExportPath.CreateRootExportPath(jsonOutputParentPath);
            rootHtmlExportPath = HtmlExportPath.CreateRootExportPath(htmlOutputParentPath);

            // This is a static assignment, so it applies to all later downloads. Constructing
            // another exporter redirects them to that exporter's log.
            AttachmentDownloader.SetProgressOutputLog(progressOutputLog);

            infoConverter = new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), templatePath, "ryver_info_template.mustache", TemplateLocation.FileSystem);
            topicsConverter = new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), templatePath, "ryver_topics_template.mustache", TemplateLocation.FileSystem);
            chatsConverter = new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), templatePath, "ryver_chats_template.mustache", TemplateLocation.FileSystem);
            taskBoardConverter = new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), templatePath, "ryver_taskboard_template.mustache", TemplateLocation.FileSystem);
            taskConverter = new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), templatePath, "ryver_task_template.mustache", TemplateLocation.FileSystem);
            commentsConverter = new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), templatePath, "ryver_comments_template.mustache", TemplateLocation.FileSystem);
            attachmentsListConverter = new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), templatePath, "ryver_attachments_template.mustache", TemplateLocation.FileSystem);
        }

        #region export methods

        /// <summary>
        /// Exports teams and forums and updates UI async
        /// </summary>
        internal async Task ExportAsync(RyverApi api, Window parentWindow)
        {
            // The flag lives on the static RunStatistics.CurrentInstance, so it is shared across
            // exporter instances. No await runs between this check and setting the flag below, so
            // on a single UI thread a second call cannot slip in between. That call only logs a
            // line and leaves the running export's counters untouched.
            if (RunStatistics.CurrentInstance.ExportRunning)
            {
                progressOutputLog.Add("Unable to start Export because another export is already in progress.");
                return;
            }

            progressOutputLog.Add("Exporting Ryver shared collaboration data");
            progressOutputLog.Add("Start time: " + DateTime.Now.ToLongTimeString() + ", " + DateTime.Now.ToLongDateString());
            progressOutputLog.AddBlankLine();
            // ItemLimit is cast to int only for display in the log line.
            progressOutputLog.Add("➤ EVALUATION VERSION: Exports are limited to " + (int)ExportLimits.ItemLimit() + " items or 2 pages, in each team, forum, or chat channel");
            progressOutputLog.Add("➤ Please visit https://www.vendor.example/ to purchase a licensed version");
            // Started before the resets and before any network call, so the logged duration
            // includes fetching the organisation info.
            duration.Start();
            // The counters, statistics and attachment library are all reset before any data is
            // fetched. Otherwise counts and attachments from a previous run in the same process
            // would leak into this run's totals, index page and attachment list.
            ErrorCounter.Reset();
            RunStatistics.Reset();
            AttachmentLibrary.Reset();
            RenderMarkdown.Setup(userParameters.ExportAttachments);

            // Stays null unless the try block gets as far as WriteIndexFile. The index page is
            // only opened at the end when that happened.
            string indexFilePath = null;
            // Set after RunStatistics.Reset, so whatever Reset does to the flag, it is true for
            // the rest of this run.
            RunStatistics.CurrentInstance.ExportRunning = true;
            bool isNotAuthorised = false;

            // The parameters and output folder are logged before the API is contacted, so they
            // appear in the log even when the info fetch fails.
            LogParameters(api);
            Versions.LogThirdPartyAssemblyNamesAndVersions(progressOutputLog);
            LogOutputLocations();

            string product = "RyExport";
            // Not-found, unauthorised and other failures are handled inside the call, which then
            // returns null. The early return clears the running flag, but skips the summary, the
            // error dialog logic and stopping the stopwatch.
            RyverInfo ryverInfo = await TryGetAndExportRyverInfo(api, parentWindow, product);
            if (ryverInfo == null)
            {
                RunStatistics.CurrentInstance.ExportRunning = false;
                return;
            }

            try
            {
                LogRyverOrganisationNameAndLoggedInUserDetails(ryverInfo);

                // Teams and forums are exported in sequence into separate Teams and Forums
                // subfolders. Their statistics accumulate in the same RunStatistics instance.
                if (userParameters.ExportTeams)
                {
                    await ExportTeams(api, ryverInfo);
                }

                if (userParameters.ExportForums)
                {
                    await ExportForums(api, ryverInfo);
                }

                if (userParameters.ExportEntities)
                {
                    // Entities get only a JSON path, under json/Entities. No HTML path or
                    // converter is passed.
                    await AllEntityExporter.ExportEntities(rootJsonExportPath.Child("Entities"), progressOutputLog, api);
                }

                // Reads AttachmentLibrary.CurrentInstance, so it has to come after all channel and
                // entity exports of this run. The display name passed here already carries the
                // partial-export suffix.
                WriteAttachmentListAndConvert(ryverInfo.Data.App.Prefs.OrganisationDisplayName);
                // ErrorCounter.Count is read at this point. Errors raised later, such as during
                // zipping, are missing from the index page but still affect the final message.
                indexFilePath = WriteIndexFile(ryverInfo, ErrorCounter.Count, api.GetConnectionInfo());

                WarningGenerator.LogWarnings(progressOutputLog, RunStatistics.CurrentInstance, userParameters);
                LogStatistics();

                progressOutputLog.AddBlankLine();
                progressOutputLog.Add("End time: " + DateTime.Now.ToLongTimeString() + ", " + DateTime.Now.ToLongDateString());
                duration.Stop();
                LogDuration();

                // Zipping comes after the index page and the statistics, so the archive contains
                // them. Lines logged after this point are not part of the zip.
                if (userParameters.RequestZip)
                {
                    ZipExportedFiles();
                }
                LogOutputLocations();
            }
            catch (UnauthorizedAccessException)
            {
                ErrorCounter.Error();
                isNotAuthorised = true;
            }
            catch (Exception ex)
            {
                ErrorCounter.Error();
                progressOutputLog.AddBlankLine();
                progressOutputLog.Add("⚠ Error: " + ex.Message + "\n\n\nSupport details:\n\n" + ex.ToString());
                progressOutputLog.AddBlankLine();
            }

            // An authorisation failure takes precedence over the error count. With a count of 1
            // the singular wording is used; a count of 3 gives "There were 3 errors". A count of 0
            // shows no dialog.
            string message = "Unknown result";
            if (isNotAuthorised)
            {
                message = "Not authorised";
                string extra;
                // The hint follows the authentication mode chosen, so cookie users are told about
                // sessions rather than passwords.
                if (userParameters.AuthWithCookies)
                {
                    extra = "Please check you have provided session cookies from a currently logged in Ryver session. ";
                }
                else
                {
                    extra = "Please check your username and password. ";
                }
                progressOutputLog.AddBlankLine();
                progressOutputLog.Add("⚠ " + message);
                progressOutputLog.Add(extra);
                MessageBox.Show(parentWindow, message + "\n" + extra, "RyExport: Unauthorised", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
            {
                if (ErrorCounter.Count == 0)
                {
                    message = "Export complete.";
                }
                else if (ErrorCounter.Count == 1)
                {
                    message = "ERROR DURING EXPORT - There was " + ErrorCounter.Count + " error during export.";
                    MessageBox.Show(parentWindow, message, "RyExport: Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    message = "ERRORS DURING EXPORT - There were " + ErrorCounter.Count + " errors during export.";
                    MessageBox.Show(parentWindow, message, "RyExport: Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                progressOutputLog.AddBlankLine();
                progressOutputLog.Add(message);
                progressOutputLog.AddBlankLine();
            }

            // Cleared only after the summary and after any modal dialog has been dismissed. The
            // index page then opens in the system viewer only if it was written.
            RunStatistics.CurrentInstance.ExportRunning = false;
            if (indexFilePath != null)
            {
                FileSystemHelper.OpenFileInSystemViewer(indexFilePath);
            }
        }

        /// <summary>
        /// Turns the failures of fetching organisation info into log lines and a dialog, and
        /// returns null so ExportAsync can stop early. The product argument only appears in the
        /// not-found dialog title. None of these branches increments ErrorCounter.
        /// </summary>
        private async Task<RyverInfo> TryGetAndExportRyverInfo(RyverApi api, Window parentWindow, string product)
        {
            try
            {
                return await GetAndExportRyverInfo(api);
            }
            catch (OrganisationNotFoundException ex)
            {
                string message = "Organisation not found";
                string extra = "Please check the organisation name. It can be taken from the Ryver Url https://ORGANISATION.ryver.com/. ";
                progressOutputLog.AddBlankLine();
                progressOutputLog.Add("⚠ " + message);
                progressOutputLog.Add(extra);
                // Logs up to two levels of cause. For example, a not-found exception wrapping an
                // HttpRequestException that itself wraps a socket error produces two "Caused by"
                // lines.
                if (ex.InnerException != null)
                {
                    progressOutputLog.Add("Caused by: " + ex.InnerException.Message);
                    if (ex.InnerException.InnerException != null)
                    {
                        progressOutputLog.Add("Caused by: " + ex.InnerException.InnerException.Message);
                    }
                }
                MessageBox.Show(parentWindow, message + "\n" + extra, product + ": Not found", MessageBoxButton.OK, MessageBoxImage.Hand);
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                string message = "Not authorised";
                // The initial text is always replaced by one of the two branches below.
                string extra = "Please check your credentials. ";
                if (userParameters.AuthWithCookies)
                {
                    extra = "Please check you have provided session cookies from a currently logged in Ryver session. ";
                }
                else
                {
                    extra = "Please check your username and password. ";
                }
                progressOutputLog.AddBlankLine();
                progressOutputLog.Add("⚠ " + message);
                progressOutputLog.Add(extra);
                MessageBox.Show(parentWindow, message + "\n" + extra, "RyExport: Unauthorised", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return null;
            }
            catch (Exception ex)
            {
                progressOutputLog.AddBlankLine();
                progressOutputLog.Add("⚠ Error: " + ex.Message + "\n\n\nSupport details:\n\n" + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Fetches the organisation info, enriches it, writes it as JSON and HTML, and returns the
        /// typed form that drives the rest of the export. Exceptions other than the two caught here
        /// pass straight up to TryGetAndExportRyverInfo.
        /// </summary>
        private async Task<RyverInfo> GetAndExportRyverInfo(RyverApi api)
        {
            string jsonResponse = null;
            try
            {
                jsonResponse = await api.GetRyverInfoAsync();
            }
            catch (PostUriNotFoundException ex)
            {
                throw new OrganisationNotFoundException("Ryver organisation '" + userParameters.OrganisationName + "' not found (URL: " + api.GetConnectionInfo() + ")", ex);
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                throw new OrganisationNotFoundException("Ryver organisation '" + userParameters.OrganisationName + "' not found (URL: " + api.GetConnectionInfo() + ")", ex);
            }

            // Nicknames are added to the JObject before RyverInfo.ParseFromObject runs, so the
            // typed object is built from the augmented JSON. The same JObject is what gets written
            // out.
            Newtonsoft.Json.Linq.JObject ryverInfoObj = JsonWriterAndConverter.DeserializeFromJsonString(jsonResponse, "Unable to parse RyverInfo json");
            NicknameHelper.AddUniqueChannelNicknames(ryverInfoObj);
            NicknameHelper.AddUniqueUserNicknames(ryverInfoObj);
            var ryverInfo = RyverInfo.ParseFromObject(ryverInfoObj);

            // Falls back to the organisation name as entered when the server provides a blank or
            // whitespace-only display name.
            if (string.IsNullOrWhiteSpace(ryverInfo.Data.App.Prefs.OrganisationDisplayName))
            {
                ryverInfo.Data.App.Prefs.OrganisationDisplayName = userParameters.OrganisationName;
            }
            // EVALUATION: Show indication of partial export in display name
            ryverInfo.Data.App.Prefs.OrganisationDisplayName = ryverInfo.Data.App.Prefs.OrganisationDisplayName + " (EVALUATION - Partial export)";
            // The suffixed display name is copied into the JObject, so the written RyverInfo JSON
            // and HTML show the same name as the logs and the index page.
            AddFullRyverInfoProperties(ryverInfoObj, ryverInfo.Data.App.Prefs.OrganisationDisplayName);
            // Writes under the "RyverInfo" base name in the root json and html folders. The index
            // page's link to html/RyverInfo.html depends on that name and location.
            JsonWriterAndConverter.WriteJsonAndConvertToHtml(
                ryverInfoObj,
                rootJsonExportPath,
                rootHtmlExportPath,
                "RyverInfo",
                infoConverter);
            return ryverInfo;
        }

        /// <summary>
        /// Option keys are only added when true, so an unselected option is absent from the JSON
        /// rather than false. organisationDisplayName overwrites any existing key of that name.
        /// </summary>
        private void AddFullRyverInfoProperties(Newtonsoft.Json.Linq.JObject fullRyverInfoObj, string organisationDisplayName)
        {
            fullRyverInfoObj["organisationDisplayName"] = organisationDisplayName;
            fullRyverInfoObj["about"] = Properties.LocaleStrings.ProducerNotice;
            if (userParameters.ExportAttachments)
            {
                fullRyverInfoObj["optionExportAttachments"] = true;
            }
            if (userParameters.ExportTeams)
            {
                fullRyverInfoObj["optionExportTeams"] = true;
            }
            if (userParameters.ExportForums)
            {
                fullRyverInfoObj["optionExportForums"] = true;
            }
            if (userParameters.ExportEntities)
            {
                fullRyverInfoObj["optionExportEntities"] = true;
            }
        }

        private void LogParameters(RyverApi api)
        {
            // The product name comes from the executing assembly's name, and the version from
            // Versions.GetFullVersion on the same assembly. WriteIndexFile uses the same pair.
            string product = Assembly.GetExecutingAssembly().GetName().Name;
            string version = Versions.GetFullVersion(Assembly.GetExecutingAssembly());

            progressOutputLog.AddBlankLine();
            progressOutputLog.Add("Parameters:");
            progressOutputLog.Add("  Ryver Organisation: " + userParameters.OrganisationName);
            progressOutputLog.Add("  Ryver Organisation Url: " + api.GetConnectionInfo());
            progressOutputLog.Add("  Exported by: " + product + ", version " + version);
            progressOutputLog.Add(string.Format("  Authenticate with username and password? {0}", userParameters.AuthWithUserName));
            progressOutputLog.Add(string.Format("  Authenticate with session cookies? {0}", userParameters.AuthWithCookies));
            progressOutputLog.Add(string.Format("  Export teams? {0}", userParameters.ExportTeams));
            progressOutputLog.Add(string.Format("  Export forums? {0}", userParameters.ExportForums));
            progressOutputLog.Add(string.Format("  Export comments? {0}", userParameters.ExportComments));
            progressOutputLog.Add(string.Format("  Export entities? {0}", userParameters.ExportEntities));
            progressOutputLog.Add(string.Format("  Export attachments? {0}", userParameters.ExportAttachments));
            progressOutputLog.Add(string.Format("  Create zip? {0}", userParameters.RequestZip));
        }

        private void LogOutputLocations()
        {
            progressOutputLog.AddBlankLine();
            progressOutputLog.Add("Output folder:");
            progressOutputLog.Add("  " + exportOutputPath);
        }

        /// <summary>
        /// This mirrors AppendStatisticsHtml line for line, so any change should be made to both.
        /// Task categories, tasks, topics and chats count as exported when either teams or forums
        /// were selected.
        /// </summary>
        private void LogStatistics()
        {
            progressOutputLog.AddBlankLine();
            progressOutputLog.Add("Statistics:");
            if (RunStatistics.CurrentInstance.Errors > 0)
            {
                progressOutputLog.Add(string.Format("  ⚠ ERRORS: {0:n0}", RunStatistics.CurrentInstance.Errors));
            }
            LogStat("Teams", RunStatistics.CurrentInstance.Teams, userParameters.ExportTeams);
            LogStat("Forums", RunStatistics.CurrentInstance.Forums, userParameters.ExportForums);
            LogStat("Task categories", RunStatistics.CurrentInstance.TaskCategories, userParameters.ExportTeams || userParameters.ExportForums);
            LogStat("Tasks", RunStatistics.CurrentInstance.Tasks, userParameters.ExportTeams || userParameters.ExportForums);
            LogStat("Topics", RunStatistics.CurrentInstance.Topics, userParameters.ExportTeams || userParameters.ExportForums);
            LogStat("Chats", RunStatistics.CurrentInstance.Chats, userParameters.ExportTeams || userParameters.ExportForums);
            LogStat("Comments", RunStatistics.CurrentInstance.Comments, userParameters.ExportComments);
            LogStat("Attachments", RunStatistics.CurrentInstance.Attachments, userParameters.ExportAttachments);
            LogStat("Size of downloaded attachments and images", RunStatistics.CurrentInstance.AttachmentBytes, userParameters.ExportAttachments);
            LogStat("Entities", RunStatistics.CurrentInstance.Entities, userParameters.ExportEntities);
        }

        /// <summary>
        /// The n0 format groups digits by the current culture, so 12345 shows as "12,345" under an
        /// English culture. An unselected category prints a fixed note instead of a zero.
        /// </summary>
        private void LogStat(string label, long count, bool isExported)
        {
            if (isExported)
            {
                progressOutputLog.Add(string.Format("  {0}: {1:n0}", label, count));
            }
            else
            {
                progressOutputLog.Add("  " + label + ": Not selected for export");
            }
        }

        private void LogDuration()
        {
            progressOutputLog.AddBlankLine();
            progressOutputLog.Add("Duration: " + duration.ToString());
        }

        private void LogRyverOrganisationNameAndLoggedInUserDetails(RyverInfo ryverInfo)
        {
            progressOutputLog.AddBlankLine();
            progressOutputLog.Add("Ryver organisation display name: " + ryverInfo.Data.App.Prefs.OrganisationDisplayName);
            progressOutputLog.AddBlankLine();
            progressOutputLog.Add("Logged in user:");
            // The null-conditional chain makes a missing user field print an empty value rather
            // than throw. The display name line above reads ryverInfo.Data without these checks.
            progressOutputLog.Add("  User name: " + ryverInfo?.Data?.Me?.UserName);
            progressOutputLog.Add("  Description: " + ryverInfo?.Data?.Me?.Descriptor);
            progressOutputLog.Add("  Email address: " + ryverInfo?.Data?.Me?.EmailAddress);
        }

        private void ZipExportedFiles()
        {
            // The zip is placed beside the run folder, not inside it, so the archive being written
            // is not itself part of the folder being zipped.
            string zipPath = Path.Combine(ryverExportsPath, exportFolderName + ".zip");
            progressOutputLog.AddBlankLine();
            progressOutputLog.Add("Creating zip file:");
            progressOutputLog.Add("  " + zipPath);
            FileSystemHelper.CreateZipOfFolder(zipPath, exportOutputPath);
        }

        /// <summary>
        /// Builds the top-level table of contents and writes it to the run folder. Its links to the
        /// log, json, html and html/RyverInfo.html are relative to that folder. Names taken from
        /// the server or the user are HTML-encoded. The returned path is what ExportAsync later
        /// opens.
        /// </summary>
        private string WriteIndexFile(RyverInfo ryverInfo, long errorCount, string apiConnectionInfo)
        {
            progressOutputLog.AddBlankLine();
            progressOutputLog.Add("Creating table of contents file: " + indexFileName);

            string product = Assembly.GetExecutingAssembly().GetName().Name;
            string version = Versions.GetFullVersion(Assembly.GetExecutingAssembly());

            // 10000 is only the starting capacity; the builder grows if the page is longer.
            var html = new StringBuilder(10000);
            html.Append("<html>");
            html.Append("<head>");
            html.Append("<title>" + WebUtility.HtmlEncode(ryverInfo.Data.App.Prefs.OrganisationDisplayName) + " (Export)</title>");
            html.Append("<style>");
            html.Append("  body {font-family: sans-serif;}");
            html.Append("</style>");
            html.Append("</head>");
            html.Append("<body>");
            html.Append("<h1>Ryver organisation: " + WebUtility.HtmlEncode(ryverInfo.Data.App.Prefs.OrganisationDisplayName) + "</h1>");
            html.Append("<p>Data exported by " + product + ", version " + version);
            html.Append("<br />");
            html.Append("<br />");

            // The red error section only appears when errorCount is above zero. That count is
            // ErrorCounter.Count as passed in by ExportAsync.
            if (errorCount > 0)
            {
                AppendErrorNotificationHtml(errorCount, html);
            }

            html.Append("<h2>Exported Data</h2>");
            html.Append("<br />");
            // This hard-coded link must stay in step with the "RyverInfo" base name and the html
            // folder used in GetAndExportRyverInfo.
            html.Append("<ul><li><p style=\"font-size:large;\"><strong><a href=\"html/RyverInfo.html\">Exported data table of contents</a></strong></p></li></ul>");
            html.Append("<br />");
            html.Append("<ul>");
            html.Append("<li><p><a href=\"" + logFileName + "\">Export log</a></p></li>");
            html.Append("<li><p><a href=\"json\">View json folder</a></p></li>");
            html.Append("<li><p><a href=\"html\">View html folder</a></p></li>");
            html.Append("</ul>");
            html.Append("<br />");

            // The sections appear in this order: parameters, statistics, warnings, export details,
            // then third-party libraries.
            AppendParameterHtml(apiConnectionInfo, html);
            AppendStatisticsHtml(html);
            WarningGenerator.AppendWarningsHtml(html, RunStatistics.CurrentInstance, userParameters);
            AppendExportDetailsHtml(ryverInfo, html);
            Versions.AppendThirdPartyLibrariesHtml(html);

            html.Append("<br />");
            html.Append("<p align=\"center\">" + Properties.LocaleStrings.ProducerNotice + " Copyright &copy; 2022 <a href=\"https://www.vendor.example\">Sample Vendor Co.</a>.</p>");
            html.Append("</body>");
            html.Append("</html>");

            return TextFileWriter.WriteTextFile(topLevelExportPath, indexFileName, html.ToString());
        }

        /// <summary>
        /// errorCount is placed into the text as a plain number. The links reuse logFileName and
        /// the json and html folder names.
        /// </summary>
        private void AppendErrorNotificationHtml(long errorCount, StringBuilder html)
        {
            html.Append("<h2 style=\"color: red\"><strong>&#x26a0; ERRORS DURING EXPORT</strong></h2>");
            html.Append("<p style=\"color: red\"><strong>There were " + errorCount + " errors while exporting.</strong></p>");
            html.Append("<p style=\"color: red\"><strong>Please look for error messages in the <a href=\"" + logFileName + "\">export log</a>,<br />");
            html.Append("and _ERROR_*.html files under the <a href=\"html\">'html' folder</a> and subfolders,<br />");
            html.Append("and _ERROR_*.json files under the <a href=\"json\">'json' folder</a> and subfolders.</strong></p>");
            html.Append("<br />");
        }

        /// <summary>
        /// Follows the same list as LogParameters. The organisation name and URL are HTML-encoded
        /// because they come from user input and connection info.
        /// </summary>
        private void AppendParameterHtml(string apiConnectionInfo, StringBuilder html)
        {
            html.Append("<h2>Export parameters</h2>");
            html.Append("<ul>");
            html.Append("  <li>Ryver Organisation: " + WebUtility.HtmlEncode(userParameters.OrganisationName) + "</li>");
            html.Append("  <li>Ryver Organisation Url: " + WebUtility.HtmlEncode(apiConnectionInfo));
            html.Append(string.Format("  <li>Authenticate with username and password? {0}</li>", userParameters.AuthWithUserName));
            html.Append(string.Format("  <li>Authenticate with session cookies? {0}</li>", userParameters.AuthWithCookies));
            html.Append(string.Format("  <li>Export teams? {0}</li>", userParameters.ExportTeams));
            html.Append(string.Format("  <li>Export forums? {0}</li>", userParameters.ExportForums));
            html.Append(string.Format("  <li>Export comments? {0}</li>", userParameters.ExportComments));
            html.Append(string.Format("  <li>Export entities? {0}</li>", userParameters.ExportEntities));
            html.Append(string.Format("  <li>Export attachments? {0}</li>", userParameters.ExportAttachments));
            html.Append(string.Format("  <li>Create zip? {0}</li>", userParameters.RequestZip));
            html.Append("</ul>");
        }

        /// <summary>
        /// The export time shown is the constructor's stamp, not the time the page is written.
        /// </summary>
        private void AppendExportDetailsHtml(RyverInfo ryverInfo, StringBuilder html)
        {
            html.Append("<h2>Details</h2>");
            html.Append("<p>Date and time of export: " + dateTimeStamp + "</p>");
            html.Append("<p>Exported by user:</p>");
            html.Append("<ul>");
            // With a missing user, the null-conditional chain yields null. HtmlEncode then returns
            // null, which concatenates as empty text.
            html.Append("  <li>User name: " + WebUtility.HtmlEncode(ryverInfo?.Data?.Me?.UserName) + "</li>");
            html.Append("  <li>Description: " + WebUtility.HtmlEncode(ryverInfo?.Data?.Me?.Descriptor) + "</li>");
            html.Append("  <li>Email address: " + WebUtility.HtmlEncode(ryverInfo?.Data?.Me?.EmailAddress) + "</li>");
            html.Append("</ul>");
        }

        private void AppendStatisticsHtml(StringBuilder html)
        {
            html.Append("<h2>Statistics</h2>");
            html.Append("<ul>");
            if (RunStatistics.CurrentInstance.Errors > 0)
            {
                html.Append(string.Format("  <li>&#x26a0; ERRORS: {0:n0}</li>", RunStatistics.CurrentInstance.Errors));
            }
            AppendHtmlStat(html, "Teams", RunStatistics.CurrentInstance.Teams, userParameters.ExportTeams);
            AppendHtmlStat(html, "Forums", RunStatistics.CurrentInstance.Forums, userParameters.ExportForums);
            AppendHtmlStat(html, "Task categories", RunStatistics.CurrentInstance.TaskCategories, userParameters.ExportTeams || userParameters.ExportForums);
            AppendHtmlStat(html, "Tasks", RunStatistics.CurrentInstance.Tasks, userParameters.ExportTeams || userParameters.ExportForums);
            AppendHtmlStat(html, "Topics", RunStatistics.CurrentInstance.Topics, userParameters.ExportTeams || userParameters.ExportForums);
            AppendHtmlStat(html, "Chats", RunStatistics.CurrentInstance.Chats, userParameters.ExportTeams || userParameters.ExportForums);
            AppendHtmlStat(html, "Comments", RunStatistics.CurrentInstance.Comments, userParameters.ExportComments);
            AppendHtmlStat(html, "Attachments", RunStatistics.CurrentInstance.Attachments, userParameters.ExportAttachments);
            AppendHtmlStat(html, "Size of downloaded attachments and images", RunStatistics.CurrentInstance.AttachmentBytes, userParameters.ExportAttachments);
            AppendHtmlStat(html, "Entities", RunStatistics.CurrentInstance.Entities, userParameters.ExportEntities);
            html.Append("</ul>");
        }

        /// <summary>
        /// Static counterpart of LogStat. It produces the same wording inside list items for the
        /// index page.
        /// </summary>
        private static void AppendHtmlStat(StringBuilder html, string label, long count, bool isExported)
        {
            if (isExported)
            {
                html.Append(string.Format("  <li>{0}: {1:n0}</li>", label, count));
            }
            else
            {
                html.Append("  <li>" + label + ": Not selected for export</li>");
            }
        }

        /// <summary>
        /// Writes the attachment list as JSON and HTML under the root paths, using
        /// attachmentsListConverter. It passes the organisation display name that ExportAsync
        /// supplies.
        /// </summary>
        private void WriteAttachmentListAndConvert(string displayName)
        {
            progressOutputLog.AddBlankLine();
            progressOutputLog.Add("Creating attachment list file: " + attachmentListFileBase + ".html");

            AttachmentsListWriter.WriteAndConvert(
                rootJsonExportPath,
                rootHtmlExportPath,
                attachmentListFileBase,
                attachmentsListConverter,
                displayName,
                AttachmentLibrary.CurrentInstance,
                Properties.LocaleStrings.ProducerNotice);
        }

        private async Task ExportForums(RyverApi api, RyverInfo ryverInfo)
        {
            // Forums come from the typed RyverInfo and are exported under Forums subfolders of the
            // root JSON and HTML paths.
            Channel[] forums = ryverInfo?.Data?.Forums;
            var forumsJsonBase = rootJsonExportPath.Child("Forums");
            var forumsHtmlBase = rootHtmlExportPath.Child("Forums");
            await ExportChannelsAsync(api, forums, ChannelType.Forum, forumsJsonBase, forumsHtmlBase);
        }

        private async Task ExportTeams(RyverApi api, RyverInfo ryverInfo)
        {
            // Same shape as ExportForums, but for teams under Teams subfolders.
            Channel[] teams = ryverInfo?.Data?.Teams;
            var teamsJsonBase = rootJsonExportPath.Child("Teams");
            var teamsHtmlBase = rootHtmlExportPath.Child("Teams");
            await ExportChannelsAsync(api, teams, ChannelType.Team, teamsJsonBase, teamsHtmlBase);
        }

        private async Task ExportChannelsAsync(
            RyverApi api,
            Channel[] channels,
            ChannelType channelType,
            JsonExportPath parentJsonExportPath,
            HtmlExportPath parentHtmlExportPath)
        {
            // channels.Length is logged before the loop, so the count reflects the list as
            // received.
            string channelTypePlural = ChannelTypeInfo.ChannelTypePlural(channelType);
            progressOutputLog.AddBlankLine();
            progressOutputLog.Add(string.Format("Exporting {0} {1}", channels.Length, channelTypePlural));
            // Each channel is awaited before the next starts. This keeps the log in channel order
            // and keeps the statistics and attachment library updates sequential.
            foreach (Channel channel in channels)
            {
                await ExportChannelAsync(api, channel, channelType, parentJsonExportPath, parentHtmlExportPath);
            }
            progressOutputLog.AddBlankLine();
            progressOutputLog.Add("Finished exporting " + channelTypePlural);
        }

        /// <summary>
        /// Exports one channel's chats, then topics, then tasks into folders named by its
        /// UniqueNickname under the given parent paths. The channel is counted only after all three
        /// calls return.
        /// </summary>
        private async Task ExportChannelAsync(
            RyverApi api,
            Channel channel,
            ChannelType channelType,
            JsonExportPath parentJsonExportPath,
            HtmlExportPath parentHtmlExportPath)
        {
            string messageType = ChannelTypeInfo.ChannelTypeTitleCase(channelType);
            var channelJsonExportPath = parentJsonExportPath.Child(channel.UniqueNickname);
            var channelHtmlExportPath = parentHtmlExportPath.Child(channel.UniqueNickname);
            progressOutputLog.AddBlankLine();
            // Logged before the suffix is added below, so this line shows the descriptor as
            // received.
            progressOutputLog.Add(messageType + " " + channel.UniqueNickname + " - " + channel.Descriptor + " - Visible tabs: " + channel.TabsReadableFormat);
            // EVALUATION: Show indication of partial export in display name
            channel.Descriptor = channel.Descriptor + " (EVALUATION - Partial export)";

            await ChannelExporter.ExportChatsAndUpdateProgressLog(
                api,
                channel,
                channelType,
                channelJsonExportPath,
                channelHtmlExportPath,
                "  ",
                progressOutputLog,
                userParameters,
                Properties.LocaleStrings.ProducerNotice,
                chatsConverter,
                commentsConverter);

            await ChannelExporter.ExportTopicsAndUpdateProgressLog(
                api,
                channel,
                channelType,
                channelJsonExportPath,
                channelHtmlExportPath,
                "  ",
                progressOutputLog,
                userParameters,
                Properties.LocaleStrings.ProducerNotice,
                topicsConverter,
                commentsConverter);

            // This call passes "Tasks" where the chat and topic calls pass a two-space string. It
            // also uses separate converters for the task board and for individual tasks.
            await ChannelExporter.ExportTasksAndUpdateProgressLog(
                api,
                channel,
                channelType,
                channelJsonExportPath,
                channelHtmlExportPath,
                "Tasks",
                progressOutputLog,
                userParameters,
                Properties.LocaleStrings.ProducerNotice,
                taskBoardConverter,
                taskConverter,
                commentsConverter);

            // An exception from any of the three exports above skips this step, so the failed
            // channel is not counted. It then surfaces in ExportAsync's catch. An unrecognised
            // channel type is logged and counted as an error, but does not stop the run.
            switch (channelType)
            {
                case ChannelType.Team:
                    RunStatistics.CurrentInstance.Teams++;
                    break;
                case ChannelType.Forum:
                    RunStatistics.CurrentInstance.Forums++;
                    break;
                default:
                    ErrorCounter.Error();
                    progressOutputLog.AddBlankLine();
                    progressOutputLog.Add("⚠ Internal error: Unknown channel type " + channelType.ToString());
                    break;
            }
        }
        #endregion
    }
}

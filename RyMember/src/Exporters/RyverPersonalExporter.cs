/*
 * Runs one personal-data export for a Ryver member. It fetches the organisation and user info,
 * writes it as JSON and renders it to HTML through mustache templates, then exports the member's
 * own tasks, private chats and topics with each user in the info's user list, and user
 * notifications. After that it writes an attachment list and a top-level index.html. The
 * constructor fixes a timestamped output folder with json and html subfolders and builds one
 * template converter per kind of page. ExportAsync runs these steps in a fixed order, resets the
 * process-wide error, statistics and attachment counters first, and is guarded by the shared
 * RunStatistics.CurrentInstance.ExportRunning flag. Failures feed ErrorCounter, the progress log
 * and message boxes, and the index is opened in the system viewer only if it was written.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json.Linq;
using RyExportLibrary.Exceptions;
using RyExportLibrary.Exporters;
using RyExportLibrary.Helpers;
using RyExportLibrary.Models;
using RyMember.Properties;

namespace RyMember.Exporters
{
    /// <summary>
    /// Each instance is bound to one set of user parameters and one timestamped output folder, both
    /// fixed when it is constructed, so a new export run needs a new instance.
    /// </summary>
    internal class RyverPersonalExporter
    {
        /// <summary>
        /// Receives every progress line for the run; it also writes to the log file whose path the
        /// constructor sets.
        /// </summary>
        private readonly ProgressOutput progressOutputLog;
        /// <summary>
        /// Each converter below is loaded once from a mustache template embedded in this assembly
        /// and reused for every page of its kind. The comments converter is shared by tasks, chats
        /// and topics.
        /// </summary>
        private readonly JsonToHtmlTemplatedConverter infoConverter;
        private readonly JsonToHtmlTemplatedConverter topicsConverter;
        private readonly JsonToHtmlTemplatedConverter chatsConverter;
        private readonly JsonToHtmlTemplatedConverter taskBoardConverter;
        private readonly JsonToHtmlTemplatedConverter taskConverter;
        private readonly JsonToHtmlTemplatedConverter commentsConverter;
        private readonly JsonToHtmlTemplatedConverter attachmentsListConverter;
        private readonly JsonToHtmlTemplatedConverter userNotificationConverter;
        private readonly UserParameters userParameters;

        /// <summary>
        /// Parent folder of every export. Each run's folder and its optional zip sit side by side
        /// here.
        /// </summary>
        private readonly string ryverExportsPath;
        private readonly string exportOutputPath;
        private readonly string exportFolderName;
        private readonly string logFileName;

        private readonly HtmlExportPath topLevelExportPath;
        private readonly JsonExportPath rootJsonExportPath;
        private readonly HtmlExportPath rootHtmlExportPath;
        /// <summary>
        /// Taken once at construction in the yyyy-MM-dd-HHmmss pattern. It names the folder and is
        /// printed in the index, so both show when the exporter was created, not when ExportAsync
        /// began.
        /// </summary>
        private readonly string dateTimeStamp;
        /// <summary>
        /// Started just before the counters are reset and stopped after the end time is logged, so
        /// it times the run and leaves out construction.
        /// </summary>
        private readonly Stopwatch duration;

        private const string indexFileName = "index.html";
        private const string attachmentListFileBase = "AttachmentsList";


        /// <summary>
        /// Builds the output paths and converters but does no network or file work of its own,
        /// apart from telling the log and the attachment downloader where output goes.
        /// </summary>
        public RyverPersonalExporter(ProgressOutput output, string embeddedTemplatePath, UserParameters userParameters)
        {
            this.userParameters = userParameters;
            this.dateTimeStamp = DateTime.Now.ToString("yyyy-MM-dd-HHmmss");
            this.duration = new Stopwatch();

            this.ryverExportsPath = Path.Combine(FileSystemHelper.GetMyDocumentsPath(), "Ryver Export");
            // The user name is made safe for a folder name before being used, because it comes
            // straight from user input.
            var safeFolderName = FileSystemHelper.MakeStringSafeForFileName(userParameters.UserName);
            // The block below always runs, so the tag is always part of the folder name.
            var evaluationFolderTag = string.Empty;
            {
                evaluationFolderTag = "Evaluation - ";
            }

            // Example: user name "user1" and timestamp 2000-01-01-120000 give "Ryver Member Export
            // - Evaluation - user1 - 2000-01-01-120000".
            this.exportFolderName = "Ryver Member Export - " + evaluationFolderTag + safeFolderName + " - " + dateTimeStamp;
            this.exportOutputPath = Path.Combine(this.ryverExportsPath, exportFolderName);
            this.logFileName = "ExportLog.txt";

            this.progressOutputLog = output;
            // The log file sits at the top of the export folder. WriteIndexFile links to it by the
            // same logFileName, so the two must stay in step.
            var logPath = Path.Combine(this.exportOutputPath, logFileName);
            output.SetLogFilePath(logPath);

            var jsonOutputPath = Path.Combine(exportOutputPath, "json");
            var htmlOutputPath = Path.Combine(exportOutputPath, "html");

            // Three roots: the top level holds index.html and the log, while json and html hold
            // the per-area output that the index links to by relative path.
            this.topLevelExportPath = HtmlExportPath.CreateRootExportPath(exportOutputPath);
            this.rootJsonExportPath = JsonExportPath.CreateRootExportPath(jsonOutputPath);
            this.rootHtmlExportPath = HtmlExportPath.CreateRootExportPath(htmlOutputPath);
            // The downloader is static, so this points every later attachment download, from any
            // exporter, at this instance's log.
            AttachmentDownloader.SetProgressOutputLog(this.progressOutputLog);

            this.infoConverter = new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), embeddedTemplatePath, "ryver_info_template.mustache", TemplateLocation.EmbeddedResource);
            this.topicsConverter = new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), embeddedTemplatePath, "ryver_topics_template.mustache", TemplateLocation.EmbeddedResource);
            this.chatsConverter = new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), embeddedTemplatePath, "ryver_chats_template.mustache", TemplateLocation.EmbeddedResource);
            this.taskBoardConverter = new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), embeddedTemplatePath, "ryver_taskboard_template.mustache", TemplateLocation.EmbeddedResource);
            this.taskConverter = new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), embeddedTemplatePath, "ryver_task_template.mustache", TemplateLocation.EmbeddedResource);
            this.commentsConverter = new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), embeddedTemplatePath, "ryver_comments_template.mustache", TemplateLocation.EmbeddedResource);
            this.attachmentsListConverter = new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), embeddedTemplatePath, "ryver_attachments_template.mustache", TemplateLocation.EmbeddedResource);
            this.userNotificationConverter = new JsonToHtmlTemplatedConverter(Assembly.GetExecutingAssembly(), embeddedTemplatePath, "ryver_usernotifications_template.mustache", TemplateLocation.EmbeddedResource);
        }

        /// <summary>
        /// Runs the whole export. It returns early with only a log line if another export is
        /// flagged as running. Every handled failure is logged and counted rather than rethrown,
        /// and a message box is shown for unauthorised access or any nonzero error count.
        /// </summary>
        internal async Task ExportAsync(RyverApi api, Window parentWindow)
        {
            // The flag lives on the shared statistics instance, so it blocks a second export from
            // any exporter instance in the process, not just this one.
            if (RunStatistics.CurrentInstance.ExportRunning)
            {
                this.progressOutputLog.Add("Unable to start Export because another export is already in progress.");
                return;
            }

            this.progressOutputLog.Add("Exporting Ryver member personal data");
            this.progressOutputLog.Add("Start time: " + DateTime.Now.ToLongTimeString() + ", " + DateTime.Now.ToLongDateString());
            this.progressOutputLog.AddBlankLine();
            {
                progressOutputLog.Add("➤ EVALUATION VERSION: Exports are limited to " + (int)ExportLimits.ItemLimit() + " items or 2 pages, in each area");
                progressOutputLog.Add("➤ Please visit https://www.vendor.example/ to purchase a licensed version");
            }
            this.duration.Start();
            // These counters are process-wide and persist between runs. They are reset here so the
            // counts, the attachment list and the final message cover this run only.
            ErrorCounter.Reset();
            RunStatistics.Reset();
            AttachmentLibrary.Reset();

            RenderMarkdown.Setup(userParameters.ExportAttachments);

            var productName = "RyMember";
            string indexFilePath = null;
            // Set only after the resets above, and cleared on each exit below: the early return
            // after a failed info fetch, and the end of the method.
            RunStatistics.CurrentInstance.ExportRunning = true;
            bool isNotAuthorised = false;

            // The parameters, third-party versions and output folder are logged before any network
            // call, so they appear even when fetching the info fails.
            this.LogParameters(api);
            Versions.LogThirdPartyAssemblyNamesAndVersions(this.progressOutputLog);
            this.LogOutputLocations();

            // Returns null after the failure has already been logged, and after a message box for
            // the not-found and unauthorised cases. No index is written then, and nothing is
            // opened.
            var ryverInfo = await this.TryGetAndExportRyverInfo(api, parentWindow, productName);
            if (ryverInfo == null)
            {
                RunStatistics.CurrentInstance.ExportRunning = false;
                return;
            }

            try
            {
                this.LogRyverOrganisationNameAndLoggedInUserDetails(ryverInfo);
                if (this.userParameters.ExportPersonalData)
                {
                    // The three areas run one after another inside this try. A failure in one
                    // stops the rest and lands in the catches below as a single counted error.
                    await this.ExportPersonalData(api, ryverInfo?.Data?.Me, ryverInfo?.Data?.Users);
                }
                // The list is written even when personal data was not selected; it then covers
                // only what the info step collected.
                this.WriteAttachmentListAndConvert(ryverInfo.Data.Me.UserName);
                // The error count is read at this point, so an error raised by a later step is not
                // shown in the index's red banner.
                indexFilePath = this.WriteIndexFile(ryverInfo, ErrorCounter.Count, api.GetConnectionInfo());
                WarningGenerator.LogWarnings(progressOutputLog, RunStatistics.CurrentInstance, userParameters);
                this.LogStatistics();
                this.progressOutputLog.AddBlankLine();
                this.progressOutputLog.Add("End time: " + DateTime.Now.ToLongTimeString() + ", " + DateTime.Now.ToLongDateString());
                this.duration.Stop();
                this.LogDuration();
                // Zipping comes after the duration and before the final folder log and result
                // message, so those last lines are written after the zip is made.
                if (userParameters.RequestZip)
                {
                    this.ZipExportedFiles();
                }

                this.LogOutputLocations();
            }
            catch (UnauthorizedAccessException)
            {
                ErrorCounter.Error();
                isNotAuthorised = true;
            }
            catch (Exception ex)
            {
                ErrorCounter.Error();
                this.progressOutputLog.AddBlankLine();
                this.progressOutputLog.Add("⚠ Error: " + ex.Message + "\n\n\nSupport details:\n\n" + ex.ToString());
                this.progressOutputLog.AddBlankLine();
            }

            // Each branch below replaces this text. The count decides between the singular and
            // plural message: for example, 3 errors give "There were 3 errors during export."
            var exportMessage = "Unknown result";
            if (isNotAuthorised)
            {
                exportMessage = "Not authorised";
                string userCheckMessage = string.Empty;
                if (userParameters.AuthWithCookies)
                {
                    userCheckMessage = "Please check you have provided session cookies from a currently logged in Ryver session. ";
                }
                else
                {
                    userCheckMessage = "Please check your username and password. ";
                }

                // This branch writes its own lines to the log, which is why the shared summary
                // below is skipped when isNotAuthorised is set.
                progressOutputLog.AddBlankLine();
                progressOutputLog.Add("⚠ " + exportMessage);
                progressOutputLog.Add(userCheckMessage);

                System.Windows.MessageBox.Show(parentWindow, exportMessage + "\n" + userCheckMessage, productName + ": Unauthorised", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else if (ErrorCounter.Count == 0)
            {
                exportMessage = "Export complete.";
            }
            else if (ErrorCounter.Count == 1)
            {
                exportMessage = "ERROR DURING EXPORT - There was " + ErrorCounter.Count + " error during export.";
                System.Windows.MessageBox.Show(parentWindow, exportMessage, productName + ": Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
            {
                exportMessage = "ERRORS DURING EXPORT - There were " + ErrorCounter.Count + " errors during export.";
                System.Windows.MessageBox.Show(parentWindow, exportMessage, productName + ": Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            if (!isNotAuthorised)
            {
                progressOutputLog.AddBlankLine();
                progressOutputLog.Add(exportMessage);
                progressOutputLog.AddBlankLine();
            }
            // Cleared before the viewer opens, so a new export can start while the index is being
            // shown.
            RunStatistics.CurrentInstance.ExportRunning = false;

            // Null when an exception was caught before WriteIndexFile returned, so nothing is
            // opened after a failed run.
            if (indexFilePath != null)
            {
                FileSystemHelper.OpenFileInSystemViewer(indexFilePath);
            }
        }

        /// <summary>
        /// Turns every failure from GetAndExportRyverInfo into a null result with a logged
        /// explanation. Not-found and unauthorised failures also get a message box; any other
        /// exception is logged only.
        /// </summary>
        private async Task<RyverInfo> TryGetAndExportRyverInfo(RyverApi api, Window parentWindow, string product)
        {
            try
            {
                return await this.GetAndExportRyverInfo(api);
            }
            catch (OrganisationNotFoundException ex)
            {
                var exportMessage = "Organisation not found";
                var userCheckMessage = "Please check the organisation name. It can be taken from the Ryver Url https://ORGANISATION.ryver.com/. ";
                progressOutputLog.AddBlankLine();
                progressOutputLog.Add("⚠ " + exportMessage);
                progressOutputLog.Add(userCheckMessage);
                // At most two levels of cause are logged. With the wrapping done in
                // GetAndExportRyverInfo, the first level is the original HTTP or not-found
                // exception, and the second is whatever that one wrapped.
                if (ex.InnerException != null)
                {
                    this.progressOutputLog.Add("Caused by: " + ex.InnerException.Message);
                    if (ex.InnerException.InnerException != null)
                    {
                        this.progressOutputLog.Add("Caused by: " + ex.InnerException.InnerException.Message);
                    }
                }

                System.Windows.MessageBox.Show(parentWindow, exportMessage + "\n" + userCheckMessage, product + ": Not found", MessageBoxButton.OK, MessageBoxImage.Hand);
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                var exportMessage = "Not authorised";
                // The default text is always replaced by one of the two branches below; which one
                // depends on whether cookies or a username and password were used.
                var userCheckMessage = "Please check your credentials. ";
                if (userParameters.AuthWithCookies)
                {
                    userCheckMessage = "Please check you have provided session cookies from a currently logged in Ryver session. ";
                }
                else
                {
                    userCheckMessage = "Please check your username and password. ";
                }

                progressOutputLog.AddBlankLine();
                progressOutputLog.Add("⚠ " + exportMessage);
                progressOutputLog.Add(userCheckMessage);

                System.Windows.MessageBox.Show(parentWindow, exportMessage + "\n" + userCheckMessage, product + ": Unauthorised", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                return null;
            }
            catch (Exception ex)
            {
                this.progressOutputLog.AddBlankLine();
                this.progressOutputLog.Add("⚠ Error: " + ex.Message + "\n\n\nSupport details:\n\n" + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Fetches the organisation info, enriches it, and writes it as RyverMemberInfo JSON and
        /// HTML under the root paths. That name is the target of the main link in WriteIndexFile.
        /// The parsed result is returned for the later steps.
        /// </summary>
        private async Task<RyverInfo> GetAndExportRyverInfo(RyverApi api)
        {
            string ryverInfoJson = null;
            try
            {
                ryverInfoJson = await api.GetRyverInfoAsync();
            }
            catch (PostUriNotFoundException ex)
            {
                throw new OrganisationNotFoundException("Ryver organisation '" + this.userParameters.OrganisationName + "' not found (URL: " + api.GetConnectionInfo() + ")", ex);
            }
            catch (HttpRequestException ex)
            {
                throw new OrganisationNotFoundException("Ryver organisation '" + this.userParameters.OrganisationName + "' not found (URL: " + api.GetConnectionInfo() + ")", ex);
            }

            var ryverInfoObject = JsonWriterAndConverter.DeserializeFromJsonString(ryverInfoJson, "Unable to parse RyverInfo json");

            // Nicknames are added to the raw JSON object before it is parsed, so the parsed users
            // carry the UniqueNickname values that ExportChatsAndTopicsWithAllUsers later uses as
            // folder names.
            NicknameHelper.AddUniqueChannelNicknames(ryverInfoObject);
            NicknameHelper.AddUniqueUserNicknames(ryverInfoObject);

            var ryverInfo = RyverInfo.ParseFromObject(ryverInfoObject);
            // Falls back to the configured organisation name when the display name is empty or
            // whitespace. For example, a blank name with organisation "myorg" becomes "myorg",
            // then "myorg (EVALUATION - Partial export)" after the block below.
            if (string.IsNullOrWhiteSpace(ryverInfo.Data.App.Prefs.OrganisationDisplayName))
            {
                ryverInfo.Data.App.Prefs.OrganisationDisplayName = this.userParameters.OrganisationName;
            }
            {
                ryverInfo.Data.App.Prefs.OrganisationDisplayName = ryverInfo.Data.App.Prefs.OrganisationDisplayName + " (EVALUATION - Partial export)";
                ryverInfo.Data.Me.UserName = ryverInfo.Data.Me.UserName + " (EVALUATION - Partial export)";
                ryverInfo.Data.Me.Descriptor = ryverInfo.Data.Me.Descriptor + " (EVALUATION - Partial export)";
                // Only the descriptor is copied back into the raw object. The user-name suffix
                // stays in the parsed model, and the display name reaches the JSON through
                // AddFullRyverInfoProperties.
                ryverInfoObject["d"]["me"]["descriptor"] = ryverInfo.Data.Me.Descriptor;
            }

            // The extra properties must be added before the write below, or the written JSON and
            // HTML would not contain them.
            AddFullRyverInfoProperties(ryverInfoObject, ryverInfo.Data.App.Prefs.OrganisationDisplayName);

            JsonWriterAndConverter.WriteJsonAndConvertToHtml(ryverInfoObject, this.rootJsonExportPath, this.rootHtmlExportPath, "RyverMemberInfo", this.infoConverter);
            return ryverInfo;
        }

        /// <summary>
        /// Adds top-level keys the info template can use. Each option key is added only when its
        /// option is on; when the option is off the key is left out rather than set to false.
        /// </summary>
        private void AddFullRyverInfoProperties(JObject fullRyverInfoObj, string organisationDisplayName)
        {
            fullRyverInfoObj["organisationDisplayName"] = organisationDisplayName;
            fullRyverInfoObj["about"] = LocaleStrings.ProducerNotice;
            if (this.userParameters.ExportAttachments)
            {
                fullRyverInfoObj["optionExportAttachments"] = true;
            }
            if (this.userParameters.ExportTeams)
            {
                fullRyverInfoObj["optionExportTeams"] = true;
            }
            if (this.userParameters.ExportForums)
            {
                fullRyverInfoObj["optionExportForums"] = true;
            }
            if (this.userParameters.ExportEntities)
            {
                fullRyverInfoObj["optionExportEntities"] = true;
            }
            if (this.userParameters.ExportPersonalData)
            {
                fullRyverInfoObj["optionExportPersonalData"] = true;
            }
        }

        private void LogParameters(RyverApi api)
        {
            var productName = Assembly.GetExecutingAssembly().GetName().Name;
            var productVersion = Versions.GetFullVersion(Assembly.GetExecutingAssembly());

            this.progressOutputLog.AddBlankLine();
            this.progressOutputLog.Add("Parameters:");
            this.progressOutputLog.Add("  Username: " + this.userParameters.UserName);
            this.progressOutputLog.Add("  Ryver Organisation: " + this.userParameters.OrganisationName);
            this.progressOutputLog.Add("  Ryver Organisation Url: " + api.GetConnectionInfo());
            this.progressOutputLog.Add("  Exported by: " + productName + ", version " + productVersion);
        }

        private void LogOutputLocations()
        {
            this.progressOutputLog.AddBlankLine();
            this.progressOutputLog.Add("Output folder:");
            this.progressOutputLog.Add("  " + exportOutputPath);
        }

        /// <summary>
        /// Each line is either a count or "Not selected for export", depending on the options that
        /// produce it. The four channel counts show whenever teams, forums or personal data is
        /// exported. AppendStatisticsHtml repeats this list and must be kept in step with it.
        /// </summary>
        private void LogStatistics()
        {
            this.progressOutputLog.AddBlankLine();
            this.progressOutputLog.Add("Statistics:");
            if (RunStatistics.CurrentInstance.Errors > 0)
            {
                this.progressOutputLog.Add(string.Format("  \u26a0 ERRORS: {0:n0}", RunStatistics.CurrentInstance.Errors));
            }

            this.LogStat("Task categories", RunStatistics.CurrentInstance.TaskCategories, userParameters.ExportTeams || userParameters.ExportForums || userParameters.ExportPersonalData);
            this.LogStat("Tasks", RunStatistics.CurrentInstance.Tasks, userParameters.ExportTeams || userParameters.ExportForums || userParameters.ExportPersonalData);
            this.LogStat("Topics", RunStatistics.CurrentInstance.Topics, userParameters.ExportTeams || userParameters.ExportForums || userParameters.ExportPersonalData);
            this.LogStat("Chats", RunStatistics.CurrentInstance.Chats, userParameters.ExportTeams || userParameters.ExportForums || userParameters.ExportPersonalData);
            this.LogStat("Comments", RunStatistics.CurrentInstance.Comments, userParameters.ExportComments);
            this.LogStat("Attachments", RunStatistics.CurrentInstance.Attachments, userParameters.ExportAttachments);
            this.LogStat("Size of downloaded attachments and images", RunStatistics.CurrentInstance.AttachmentBytes, userParameters.ExportAttachments);
            // The user-notification count is read from the Entities counter.
            this.LogStat("User notifications", RunStatistics.CurrentInstance.Entities, userParameters.ExportPersonalData);
        }

        /// <summary>
        /// The n0 format groups digits by the current culture with no decimals; for example,
        /// 1234567 prints as "1,234,567" under an English culture.
        /// </summary>
        private void LogStat(string label, long count, bool isExported)
        {
            if (isExported)
            {
                this.progressOutputLog.Add(string.Format("  {0}: {1:n0}", label, count));
            }
            else
            {
                this.progressOutputLog.Add("  " + label + ": Not selected for export");
            }
        }

        private void LogDuration()
        {
            this.progressOutputLog.AddBlankLine();
            this.progressOutputLog.Add("Duration: " + duration.ToString());
        }

        private void LogRyverOrganisationNameAndLoggedInUserDetails(RyverInfo ryverInfo)
        {
            this.progressOutputLog.AddBlankLine();
            this.progressOutputLog.Add("Ryver organisation display name: " + ryverInfo.Data.App.Prefs.OrganisationDisplayName);
            this.progressOutputLog.AddBlankLine();
            this.progressOutputLog.Add("Logged in user:");
            this.progressOutputLog.Add("  User name: " + ryverInfo?.Data?.Me?.UserName);
            this.progressOutputLog.Add("  Description: " + ryverInfo?.Data?.Me?.Descriptor);
            this.progressOutputLog.Add("  Email address: " + ryverInfo?.Data?.Me?.EmailAddress);
        }

        /// <summary>
        /// The zip is written next to the export folder rather than inside it, so the folder being
        /// zipped does not contain the zip itself.
        /// </summary>
        private void ZipExportedFiles()
        {
            var zipFilePath = Path.Combine(ryverExportsPath, exportFolderName + ".zip");
            this.progressOutputLog.AddBlankLine();
            this.progressOutputLog.Add("Creating zip file:");
            this.progressOutputLog.Add("  " + zipFilePath);
            FileSystemHelper.CreateZipOfFolder(zipFilePath, exportOutputPath);
        }

        /// <summary>
        /// Builds the top-level table of contents as an HTML string and returns the path that
        /// TextFileWriter reports. ExportAsync opens that path in the system viewer. All links are
        /// relative to the export folder root.
        /// </summary>
        private string WriteIndexFile(RyverInfo ryverInfo, long errorCount, string apiConnectionInfo)
        {
            this.progressOutputLog.AddBlankLine();
            this.progressOutputLog.Add("Creating table of contents file: " + indexFileName);
            var productName = Assembly.GetExecutingAssembly().GetName().Name;
            var productVersion = Versions.GetFullVersion(Assembly.GetExecutingAssembly());

            // The 10000 is only the builder's starting capacity; the builder grows past it as
            // needed.
            StringBuilder html = new StringBuilder(10000);
            html.Append("<html>");
            html.Append("<head>");
            // User-provided text is HTML-encoded before being placed in the page; the product name
            // and version come from this assembly.
            html.Append("<title>" + WebUtility.HtmlEncode(ryverInfo.Data.Me.UserName) + " (Personal Data Export)</title>");
            html.Append("<style>");
            html.Append("  body {font-family: sans-serif;}");
            html.Append("</style>");
            html.Append("</head>");
            html.Append("<body>");
            html.Append("<h1>Ryver member: " + WebUtility.HtmlEncode(ryverInfo.Data.Me.UserName) + "</h1>");
            html.Append("<p>Data exported by " + productName + ", version " + productVersion);
            html.Append("<br />");
            html.Append("<br />");
            // The red banner appears only when errorCount is positive. The count is the value
            // passed in by ExportAsync, not a fresh read.
            if (errorCount > 0)
            {
                this.AppendErrorNotificationHtml(errorCount, html);
            }
            html.Append("<h2>Personal Data Export</h2>");
            html.Append("<br />");
            // Points at the page written by GetAndExportRyverInfo under the html subfolder with
            // the base name RyverMemberInfo.
            html.Append("<ul><li><p style=\"font-size:large;\"><strong><a href=\"html/RyverMemberInfo.html\">Exported data table of contents</a></strong></p></li></ul>");
            html.Append("<br />");
            html.Append("<ul>");
            // Uses the same file name as the log path set in the constructor, so the link opens
            // this run's log.
            html.Append("<li><p><a href=\"" + logFileName + "\">Export log</a></p></li>");
            html.Append("<li><p><a href=\"json\">View json folder</a></p></li>");
            html.Append("<li><p><a href=\"html\">View html folder</a></p></li>");
            html.Append("</ul>");
            html.Append("<br />");
            this.AppendParameterHtml(apiConnectionInfo, html);
            this.AppendStatisticsHtml(html);
            WarningGenerator.AppendWarningsHtml(html, RunStatistics.CurrentInstance, userParameters);
            this.AppendExportDetailsHtml(ryverInfo, html);
            Versions.AppendThirdPartyLibrariesHtml(html);
            html.Append("<br />");
            html.Append("<p align=\"center\">" + LocaleStrings.ProducerNotice + " Copyright &copy; 2022 <a href=\"https://www.vendor.example\">Contoso Labs Ltd</a>.</p>");
            html.Append("</body>");
            html.Append("</html>");

            return TextFileWriter.WriteTextFile(topLevelExportPath, indexFileName, html.ToString());
        }

        private void AppendErrorNotificationHtml(long errorCount, StringBuilder html)
        {
            html.Append("<h2 style=\"color: red\"><strong>&#x26a0; ERRORS DURING EXPORT</strong></h2>");
            html.Append("<p style=\"color: red\"><strong>There were " + errorCount + " errors while exporting.</strong></p>");
            html.Append("<p style=\"color: red\"><strong>Please look for error messages in the <a href=\"" + logFileName + "\">export log</a>,<br />");
            html.Append("and _ERROR_*.html files under the <a href=\"html\">'html' folder</a> and subfolders,<br />");
            html.Append("and _ERROR_*.json files under the <a href=\"json\">'json' folder</a> and subfolders.</strong></p>");
            html.Append("<br />");
        }

        private void AppendParameterHtml(string apiConnectionInfo, StringBuilder html)
        {
            html.Append("<h2>Export parameters</h2>");
            html.Append("<ul>");
            html.Append("  <li>Username: " + WebUtility.HtmlEncode(this.userParameters.UserName) + "</li>");
            html.Append("  <li>Ryver Organisation: " + WebUtility.HtmlEncode(this.userParameters.OrganisationName) + "</li>");
            html.Append("  <li>Ryver Organisation Url: " + WebUtility.HtmlEncode(apiConnectionInfo));
            html.Append("</ul>");
        }

        private void AppendExportDetailsHtml(RyverInfo ryverInfo, StringBuilder html)
        {
            html.Append("<h2>Details</h2>");
            html.Append("<p>Date and time of export: " + this.dateTimeStamp + "</p>");
            html.Append("<p>Exported by user:</p>");
            html.Append("<ul>");
            html.Append("  <li>User name: " + WebUtility.HtmlEncode(ryverInfo?.Data?.Me?.UserName) + "</li>");
            html.Append("  <li>Description: " + WebUtility.HtmlEncode(ryverInfo?.Data?.Me?.Descriptor) + "</li>");
            html.Append("  <li>Email address: " + WebUtility.HtmlEncode(ryverInfo?.Data?.Me?.EmailAddress) + "</li>");
            html.Append("</ul>");
        }

        /// <summary>
        /// HTML twin of LogStatistics, with the same labels, counters and selection rules, written
        /// as list items.
        /// </summary>
        private void AppendStatisticsHtml(StringBuilder html)
        {
            html.Append("<h2>Statistics</h2>");
            html.Append("<ul>");
            if (RunStatistics.CurrentInstance.Errors > 0)
            {
                html.Append(string.Format("  <li>&#x26a0; ERRORS: {0:n0}</li>", RunStatistics.CurrentInstance.Errors));
            }

            AppendHtmlStat(html, "Task categories", RunStatistics.CurrentInstance.TaskCategories, userParameters.ExportTeams || userParameters.ExportForums || userParameters.ExportPersonalData);
            AppendHtmlStat(html, "Tasks", RunStatistics.CurrentInstance.Tasks, userParameters.ExportTeams || userParameters.ExportForums || userParameters.ExportPersonalData);
            AppendHtmlStat(html, "Topics", RunStatistics.CurrentInstance.Topics, userParameters.ExportTeams || userParameters.ExportForums || userParameters.ExportPersonalData);
            AppendHtmlStat(html, "Chats", RunStatistics.CurrentInstance.Chats, userParameters.ExportTeams || userParameters.ExportForums || userParameters.ExportPersonalData);
            AppendHtmlStat(html, "Comments", RunStatistics.CurrentInstance.Comments, userParameters.ExportComments);
            AppendHtmlStat(html, "Attachments", RunStatistics.CurrentInstance.Attachments, userParameters.ExportAttachments);
            AppendHtmlStat(html, "Size of downloaded attachments and images", RunStatistics.CurrentInstance.AttachmentBytes, userParameters.ExportAttachments);
            AppendHtmlStat(html, "User notifications", RunStatistics.CurrentInstance.Entities, userParameters.ExportPersonalData);
            html.Append("</ul>");
        }

        /// <summary>
        /// Static counterpart of LogStat; it uses the same n0 formatting inside an li element.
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
        /// Writes the attachments collected in the shared AttachmentLibrary during this run as JSON
        /// and HTML, under the root paths with the base name AttachmentsList.
        /// </summary>
        private void WriteAttachmentListAndConvert(string displayName)
        {
            this.progressOutputLog.AddBlankLine();
            this.progressOutputLog.Add("Creating attachment list file: " + attachmentListFileBase + ".html");
            AttachmentsListWriter.WriteAndConvert(rootJsonExportPath, rootHtmlExportPath, attachmentListFileBase, attachmentsListConverter, displayName, AttachmentLibrary.CurrentInstance, LocaleStrings.ProducerNotice);
        }

        /// <summary>
        /// Exports three areas in order: tasks, then chats and topics per user, then notifications.
        /// A null own-user record throws here, and ExportAsync's general catch counts it as one
        /// error, so nothing in this area is exported.
        /// </summary>
        private async Task ExportPersonalData(RyverApi api, MeData myData, User[] users)
        {
            if (myData == null)
            {
                throw new InvalidOperationException("Data about your user is blank in Ryver");
            }

            this.progressOutputLog.AddBlankLine();
            this.progressOutputLog.Add("Exporting personal data");
            await ExportPersonalTasks(api, myData);
            await ExportChatsAndTopicsWithAllUsers(api, users);
            await ExportUserNotifications(api);

            this.progressOutputLog.AddBlankLine();
            this.progressOutputLog.Add("Finished exporting personal data");
        }

        private async Task ExportPersonalTasks(RyverApi api, MeData myData)
        {
            this.progressOutputLog.AddBlankLine();
            this.progressOutputLog.Add("Personal Tasks");
            // Wraps the member's own user record in a Channel, with no tabs, so the shared channel
            // exporter can read personal tasks the same way it reads a channel's.
            var activityChannel = new Channel { Id = myData.Id, Descriptor = myData.Descriptor, Description = myData.Description, Nickname = myData.UserName, UniqueNickname = myData.UniqueNickname, Tabs = new string[] { } };
            await ChannelExporter.ExportTasksAndUpdateProgressLog(api, activityChannel, ChannelType.User, this.rootJsonExportPath, this.rootHtmlExportPath, "PersonalTasks", this.progressOutputLog, this.userParameters, LocaleStrings.ProducerNotice, this.taskBoardConverter, this.taskConverter, this.commentsConverter);
        }

        /// <summary>
        /// Users are processed one at a time. Each gets its own
        /// Communications/&lt;UniqueNickname&gt; folder in both the json and html trees, so users
        /// with the same display name do not share a folder.
        /// </summary>
        private async Task ExportChatsAndTopicsWithAllUsers(RyverApi api, User[] users)
        {
            this.progressOutputLog.AddBlankLine();
            this.progressOutputLog.Add("Private Chats and Topics with other people");
            var commsJsonExportPath = this.rootJsonExportPath.Child("Communications");
            var commsHtmlExportPath = this.rootHtmlExportPath.Child("Communications");

            foreach (var user in users)
            {
                var userJsonExportPath = commsJsonExportPath.Child(user.UniqueNickname);
                var userHtmlExportPath = commsHtmlExportPath.Child(user.UniqueNickname);
                await this.ExportChatsAndTopicsWithUser(api, user, userJsonExportPath, userHtmlExportPath);
            }
        }

        /// <summary>
        /// Exports the chats and then the topics between the member and one user, writing into that
        /// user's folders and indenting progress lines by four spaces.
        /// </summary>
        private async Task ExportChatsAndTopicsWithUser(RyverApi api, User user, JsonExportPath userJsonExportPath, HtmlExportPath userHtmlExportPath)
        {
            // The inactive marker goes only into the progress line, not into the channel passed to
            // the exporters.
            var suffix = user.Active ? string.Empty : " (Inactive)";
            {
                // This changes the Descriptor on the shared User object from the info, so later
                // readers of that user see the suffixed text.
                user.Descriptor = user.Descriptor + " (EVALUATION - Partial export)";
            }
            this.progressOutputLog.Add("  User @" + user.Username + " - " + user.Descriptor + suffix);
            // As with personal tasks, the other user is wrapped as a Channel, so the exporters
            // address the conversation by that user's id and nicknames.
            var userChannel = new Channel { Id = user.Id, Descriptor = user.Descriptor, Description = user.Description, Nickname = user.Username, UniqueNickname = user.UniqueNickname, Tabs = new string[] { } };

            await ChannelExporter.ExportChatsAndUpdateProgressLog(api, userChannel, ChannelType.User, userJsonExportPath, userHtmlExportPath, "    ", this.progressOutputLog, this.userParameters, LocaleStrings.ProducerNotice, this.chatsConverter, this.commentsConverter);
            await ChannelExporter.ExportTopicsAndUpdateProgressLog(api, userChannel, ChannelType.User, userJsonExportPath, userHtmlExportPath, "    ", this.progressOutputLog, this.userParameters, LocaleStrings.ProducerNotice, this.topicsConverter, this.commentsConverter);
        }

        /// <summary>
        /// Exports notifications as an entity through EntityExporter into UserNotifications folders
        /// under the json and html roots, indenting progress lines by two spaces.
        /// </summary>
        private async Task ExportUserNotifications(RyverApi api)
        {
            this.progressOutputLog.AddBlankLine();
            this.progressOutputLog.Add("Exporting user notifications");

            // The first value is the API path part and the second names the folders and pages; the
            // expand field names the linked record to include with each notification.
            var entityUrlPart = "userNotifications";
            var entityName = "UserNotifications";
            var entityExpandFields = "user";
            var userNotificationsJsonPath = this.rootJsonExportPath.Child(entityName);
            var userNotificationsHtmlPath = this.rootHtmlExportPath.Child(entityName);
            await EntityExporter.ExportSkipPagedEntity(userNotificationsJsonPath, userNotificationsHtmlPath, this.userNotificationConverter, entityUrlPart, entityName, entityExpandFields, api, this.progressOutputLog, "  ", LocaleStrings.ProducerNotice);

            this.progressOutputLog.AddBlankLine();
            this.progressOutputLog.Add("Finished exporting user notifications");
        }
    }
}

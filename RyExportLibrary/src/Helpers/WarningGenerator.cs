/*
 * Builds a list of data-protection warnings from the run's statistics and the user's export
 * options, then writes it to the progress log or into an HTML report. Generate puts one main
 * message in front and adds general warnings for every run, followed by warnings chosen by the
 * teams, forums and attachments counts and by two option flags. Both public methods call Generate
 * themselves, so each output reflects the statistics passed to that call. The two outputs share a
 * layout: the main message stands apart, followed by one bullet per warning.
 */
using RyExportLibrary.Models;
using System.Text;

namespace RyExportLibrary.Helpers
{
    /// <summary>
    /// Helper class to generate a list of warnings to the user about the output of the exporter
    /// </summary>
    public static class WarningGenerator
    {
        /// <summary>
        /// Set as the list's main message, shown apart from the bullets and in bold in the HTML.
        /// </summary>
        private const string MAIN_WARNING = "Please store and share the exported data with extreme care.";

        private const string GENERAL_WARNING_1 = "The exported data may contain private, confidential, personal, or sensitive data.";

        private const string GENERAL_WARNING_2 = "The data may relate to your customers, employees, and other individuals with data protection rights.";

        private const string GENERAL_WARNING_3 = "You may need to inform your Data Protection Officer about this export.";

        private const string GENERAL_WARNING_4 = "This archive may be covered by your procedures for Data Protection, Correction, and Retention.";

        private const string GENERAL_WARNING_5 = "The data and may be governed by GDPR, CCPA, CPRA, GLBA, LGPD, PPDA, PDPB, PIPEDA, PIPA, DPA, or other local laws and regulations depending on where your data is stored and processed.";

        private const string GENERAL_WARNING_6 = "Note that this export process did not route the data through any particular servers to transmit or process your data. All processing was local, and data was transferred from Ryver to the computer where you ran the application.";
        
        private const string GENERAL_WARNING_7 = "The exported data contains information about the user who performed the export, including their username, description, email address, and permissions and subscriptions on tasks and topics.";

        private const string FORUMS_WARNING_1 = "Forums - The open forums may contain confidential information. This export contains all forums in your Ryver organisation, even if you are not a member.";

        private const string TEAMS_WARNING_1 = "Teams - This export contains all the private teams which you have access to, but other people may not.";

        /// <summary>
        /// This is added only when no attachments were counted, which is why its wording says links
        /// "may" be present.
        /// </summary>
        private const string LINKS_WARNING_1 = "Links - The exported data may contain links to attached files. Anyone who has access to this export will have access to attachments stored in Ryver.";

        /// <summary>
        /// This is added together with ATTACHMENTS_WARNING_2 whenever at least one attachment was
        /// counted.
        /// </summary>
        private const string ATTACHMENTS_WARNING_1 = "Links - The exported data contains links to attached files. Anyone who has access to the json or html files in the export will have access to the files stored in Ryver, even if you do not share the downloaded attachment files.";

        private const string ATTACHMENTS_WARNING_2 = "Attachments - The exported data also contains local copies of attached files and embedded images.";

        private const string ENTITIES_WARNING = "Entities – The exported entities contain most Ryver items, including a repeat of tasks and topics, whether they are in a private team or an open forum.";

        private const string PERSONAL_WARNING = "Personal data - This export contains private communications between you and other individuals. Please be extremely careful to protect this data and careful who you share it with.";
        
        private static WarningList Generate(RunStatistics statistics, UserParameters parameters)
        {
            var list = new WarningList();


            // Warnings which always appear
            list.SetMain(MAIN_WARNING);
            // These seven general warnings are added on every run, regardless of statistics or
            // options.
            list.Add(GENERAL_WARNING_1);
            list.Add(GENERAL_WARNING_2);
            list.Add(GENERAL_WARNING_3);
            list.Add(GENERAL_WARNING_4);
            list.Add(GENERAL_WARNING_5);
            list.Add(GENERAL_WARNING_6);
            list.Add(GENERAL_WARNING_7);

            // Warnings depending upon export options
            if (parameters.ExportPersonalData)
            {
                // This is added when the user chose to export personal data.
                list.Add(PERSONAL_WARNING);
            }
            // A team or forum count of zero leaves out the matching warning.
            if (statistics.Teams > 0)
            {
                list.Add(TEAMS_WARNING_1);
            }
            if (statistics.Forums > 0)
            {
                list.Add(FORUMS_WARNING_1);
            }
            // With 3 attachments, the two attachment warnings are added. With 0 attachments, the
            // next branch adds the links warning instead. A negative count would add neither.
            if (statistics.Attachments > 0)
            {
                list.Add(ATTACHMENTS_WARNING_1);
                list.Add(ATTACHMENTS_WARNING_2);
            }
            if (statistics.Attachments == 0)
            {
                list.Add(LINKS_WARNING_1);
            }
            if (parameters.ExportEntities)
            {
                // This is added only when entities were exported, since those repeat tasks and
                // topics from teams and forums.
                list.Add(ENTITIES_WARNING);
            }

            return list;
        }
        
        public static void LogWarnings(ProgressOutput progressOutputLog, RunStatistics statistics, UserParameters parameters)
        {
            // The list is regenerated on every call rather than stored, so no state is shared
            // between the log and the HTML output.
            var list = Generate(statistics, parameters);

            progressOutputLog.AddBlankLine();
            progressOutputLog.Add("Data protection warnings:");
            progressOutputLog.AddBlankLine();
            // The main message is printed before the bullets, with a blank line on each side.
            progressOutputLog.Add(list.Main.Message);
            progressOutputLog.AddBlankLine();
            foreach (var item in list.All)
            {
                // Each warning becomes one indented bullet line.
                progressOutputLog.Add(" • " + item.Message);
            }
        }

        public static void AppendWarningsHtml(StringBuilder html, RunStatistics statistics, UserParameters parameters)
        {
            var list = Generate(statistics, parameters);

            html.Append("<h2>Data protection warnings</h2>");
            // The main message goes in a bold paragraph above the list, mirroring the log layout.
            html.Append("<p><strong>" + list.Main.Message + "</strong></p>");
            html.Append("<ul>");
            foreach (var item in list.All)
            {
                html.Append("<li>" + item.Message + "</li>");
            }
            html.Append("</ul>");
        }
    }
}

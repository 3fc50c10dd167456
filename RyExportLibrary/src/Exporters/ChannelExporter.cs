/*
 * Exports one channel's chats, topics and task boards into parallel JSON and HTML folders and
 * reports progress as indented log lines. Each public method writes a heading, runs its private
 * counterpart inside a try and writes a completion line. It turns failures into log messages, so
 * one failed section does not stop the caller from moving on to the others. The private methods
 * choose the subfolder, the SpaceExporter paging strategy, the optional per-item comment exporter
 * and the RunStatistics counter to bump. Converters, the user switches for comments and
 * attachments, and the producer notice are passed straight through.
 */
using RyExportLibrary.Exceptions;
using RyExportLibrary.Models;
using RyExportLibrary.Helpers;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RyExportLibrary.Exporters
{
    public static class ChannelExporter
    {
        /// <summary>
        /// Callers supply logPrefix as the current indentation, and nested lines get two more
        /// spaces. For example, a prefix of two spaces gives "  Chats" and then "    Chats
        /// complete".
        /// </summary>
        public static async Task ExportChatsAndUpdateProgressLog(RyverApi api,
            Channel channel, ChannelType channelType,
            JsonExportPath channelJsonExportPath, HtmlExportPath channelHtmlExportPath,
            string logPrefix, ProgressOutput progressOutputLog,
            UserParameters userParameters, string producerNotice,
            JsonToHtmlTemplatedConverter chatsConverter, JsonToHtmlTemplatedConverter commentsConverter)
        {
            // The title is the title-cased channel type followed by the channel's unique nickname,
            // and it is used only in failure messages.
            string channelTypeTitleCase = ChannelTypeInfo.ChannelTypeTitleCase(channelType);
            string channelTitle = $"{channelTypeTitleCase} {channel.UniqueNickname}";

            try
            {
                progressOutputLog.Add($"{logPrefix}Chats");
                await ExportChats(api, channel, channelType, progressOutputLog,
                    $"{logPrefix}  ",
                    channelJsonExportPath, channelHtmlExportPath,
                    userParameters, producerNotice, chatsConverter, commentsConverter);

                progressOutputLog.Add($"{logPrefix}  Chats complete");
            }
            catch (SpaceNotFoundException) when (!channel.TabEnabled("chat"))
            {
                // Chats not enabled for this channel.
                progressOutputLog.Add($"{logPrefix}  Chats are not enabled");
            }
            catch (SpaceNotFoundException ex)
            {
                // Reached when the space is missing even though the chat tab is enabled. The
                // message is logged, but ErrorCounter is not called, so missing data does not
                // count as an error.
                progressOutputLog.Add($"{logPrefix}  Data not found when exporting Chats from {channelTitle}");
                progressOutputLog.Add($"{logPrefix}    {ex.Message}");
            }
            catch (Exception ex)
            {
                // Any other failure is counted and logged, then swallowed so the caller carries on
                // with its next section.
                ErrorCounter.Error();
                progressOutputLog.Add($"{logPrefix}  ⚠ Error when exporting Chats from {channelTitle}");
                progressOutputLog.Add($"{logPrefix}    {ex.Message}");
            }
        }


        /// <summary>
        /// Has the same shape as the chats method, but the tab checked for a missing space is post
        /// and the work goes to ExportTopics.
        /// </summary>
        public static async Task ExportTopicsAndUpdateProgressLog(RyverApi api,
            Channel channel, ChannelType channelType,
            JsonExportPath channelJsonExportPath, HtmlExportPath channelHtmlExportPath,
            string logPrefix, ProgressOutput progressOutputLog,
            UserParameters userParameters, string producerNotice,
            JsonToHtmlTemplatedConverter topicsConverter, JsonToHtmlTemplatedConverter commentsConverter)
        {
            string channelTypeTitleCase = ChannelTypeInfo.ChannelTypeTitleCase(channelType);
            string channelTitle = $"{channelTypeTitleCase} {channel.UniqueNickname}";
            try
            {
                progressOutputLog.Add($"{logPrefix}Topics");
                await ExportTopics(api, channel, channelType, progressOutputLog,
                    $"{logPrefix}  ",
                    channelJsonExportPath, channelHtmlExportPath,
                    userParameters, producerNotice, topicsConverter, commentsConverter);

                progressOutputLog.Add($"{logPrefix}  Topics complete");
            }
            catch (SpaceNotFoundException) when (!channel.TabEnabled("post"))
            {
                // Topics not enabled for this channel.
                progressOutputLog.Add($"{logPrefix}  Topics are not enabled");
            }
            catch (SpaceNotFoundException ex)
            {
                progressOutputLog.Add($"{logPrefix}  Data not found when exporting Topics from {channelTitle}");
                progressOutputLog.Add($"{logPrefix}    {ex.Message}");
            }
            catch (Exception ex)
            {
                ErrorCounter.Error();
                progressOutputLog.Add($"{logPrefix}  ⚠ Error when exporting Topics from {channelTitle}");
                progressOutputLog.Add($"{logPrefix}    {ex.Message}");
            }
        }


        /// <summary>
        /// Unlike the other two methods, this one takes no indentation from the caller: the heading
        /// is fixed at two spaces and nested lines at four. The folder name comes from
        /// tasksDirectoryName rather than a literal.
        /// </summary>
        public static async Task ExportTasksAndUpdateProgressLog(RyverApi api,
            Channel channel, ChannelType channelType,
            JsonExportPath channelJsonExportPath, HtmlExportPath channelHtmlExportPath, string tasksDirectoryName,
            ProgressOutput progressOutputLog,
            UserParameters userParameters, string producerNotice,
            JsonToHtmlTemplatedConverter taskBoardConverter, JsonToHtmlTemplatedConverter taskConverter, JsonToHtmlTemplatedConverter commentsConverter)
        {
            string channelTypeTitleCase = ChannelTypeInfo.ChannelTypeTitleCase(channelType);
            string channelTitle = $"{channelTypeTitleCase} {channel.UniqueNickname}";
            try
            {
                progressOutputLog.Add("  Tasks");
                await ExportTasks(api, channel, channelType, progressOutputLog,
                    "    ",
                    channelJsonExportPath, channelHtmlExportPath, tasksDirectoryName,
                    userParameters, producerNotice, taskBoardConverter, taskConverter, commentsConverter);

                progressOutputLog.Add($"    Tasks complete");
            }
            catch (SpaceNotFoundException) when (!channel.TabEnabled("task"))
            {
                // Tasks not enabled for this channel.
                progressOutputLog.Add($"    Tasks are not enabled");
            }
            catch (SpaceNotFoundException ex)
            {
                // A missing space with the task tab enabled is logged but not counted as an error.
                progressOutputLog.Add($"    Data not found when exporting Tasks from {channelTitle}");
                progressOutputLog.Add($"      {ex.Message}");
            }
            catch (Exception ex)
            {
                ErrorCounter.Error();
                progressOutputLog.Add($"    ⚠ Error when exporting Tasks from {channelTitle}");
                progressOutputLog.Add($"      {ex.Message}");
            }
        }



        static async Task ExportChats(RyverApi api, Channel team, ChannelType channelType,
            ProgressOutput outputLog, string logPrefix,
            JsonExportPath parentJsonExportPath, HtmlExportPath parentHtmlExportPath,
            UserParameters userParameters, string producerNotice,
            JsonToHtmlTemplatedConverter chatsConverter, JsonToHtmlTemplatedConverter commentsConverter)
        {
            // Chats go into a Chats child of both the JSON and the HTML parent paths, so the two
            // trees stay in step.
            var chatsJsonExportPath = parentJsonExportPath.Child("Chats");
            var chatsHtmlExportPath = parentHtmlExportPath.Child("Chats");
            // Chats use the filter-paged export and pass null where topics pass a per-item comment
            // exporter. The lambda adds one to the run's chat count each time SpaceExporter
            // invokes it.
            await SpaceExporter.ExportFilterPagedChannelSpace(
                team, channelType, "Chats",
                api.GetTeamChats, chatsJsonExportPath, chatsHtmlExportPath,
                chatsConverter,
                outputLog, logPrefix,
                userParameters.ExportComments, userParameters.ExportAttachments,
                null,
                commentsConverter,
                api,
                () => RunStatistics.CurrentInstance.Chats++,
                producerNotice);
        }

        static async Task ExportTopics(RyverApi api, Channel team, ChannelType channelType,
            ProgressOutput outputLog, string logPrefix,
            JsonExportPath parentJsonExportPath, HtmlExportPath parentHtmlExportPath,
            UserParameters userParameters, string producerNotice,
            JsonToHtmlTemplatedConverter topicsConverter, JsonToHtmlTemplatedConverter commentsConverter)
        {
            var topicsJsonExportPath = parentJsonExportPath.Child("Topics");
            var topicsHtmlExportPath = parentHtmlExportPath.Child("Topics");
            // Topics use skip-based paging and hand CommentsExporter.ExportCommentsForEachTopic to
            // SpaceExporter, alongside the ExportComments switch.
            await SpaceExporter.ExportSkipPagedChannelSpace(
                team, channelType, "Topics",
                api.GetTeamPosts, topicsJsonExportPath, topicsHtmlExportPath,
                topicsConverter,
                outputLog, logPrefix,
                userParameters.ExportComments, userParameters.ExportAttachments,
                CommentsExporter.ExportCommentsForEachTopic,
                commentsConverter,
                api,
                () => RunStatistics.CurrentInstance.Topics++,
                producerNotice);
        }


        static async Task ExportTasks(RyverApi api, Channel team, ChannelType channelType,
            ProgressOutput outputLog, string logPrefix,
            JsonExportPath parentJsonExportPath, HtmlExportPath parentHtmlExportPath,
            string tasksDirectoryName,
            UserParameters userParameters, string producerNotice,
            JsonToHtmlTemplatedConverter taskBoardConverter, JsonToHtmlTemplatedConverter taskConverter, JsonToHtmlTemplatedConverter commentsConverter)
        {
            var tasksJsonExportPath = parentJsonExportPath.Child(tasksDirectoryName);
            var tasksHtmlExportPath = parentHtmlExportPath.Child(tasksDirectoryName);
            // Task boards take two converters, one for the board and one for each task, and two
            // counters, one for tasks and one for task categories.
            await SpaceExporter.ExportTaskBoardChannelSpace(
                team, channelType, "Tasks",
                api.GetTeamTasks, tasksJsonExportPath, tasksHtmlExportPath,
                taskBoardConverter, taskConverter, outputLog, logPrefix,
                userParameters.ExportComments, userParameters.ExportAttachments,
                commentsConverter,
                api,
                () => RunStatistics.CurrentInstance.Tasks++,
                () => RunStatistics.CurrentInstance.TaskCategories++,
                producerNotice);
        }
    }
}

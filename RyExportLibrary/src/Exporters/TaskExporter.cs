/*
 * Exports the tasks of a parsed task board, with one subdirectory and one JSON/HTML pair per task.
 * ExportEachTask walks the categories and their tasks, capped per category by the item limit, and
 * calls ExportTask for each task. ExportTask fetches the full task by id, stamps display fields,
 * optionally downloads attachments, writes the files and then exports the task's comments. A
 * failure in a single task becomes a warning file and does not stop the remaining tasks.
 */
using Newtonsoft.Json.Linq;
using RyExportLibrary.Exceptions;
using RyExportLibrary.Helpers;
using RyExportLibrary.Models;
using System;
using System.Threading.Tasks;

namespace RyExportLibrary.Exporters
{
    internal class TaskExporter
    {
        /// <summary>
        /// Returns with no output when the board has no category results. The counters are bumped
        /// once per category and once per task handed to ExportTask. incrementCountAction runs even
        /// when ExportTask wrote a warning, because that method catches its own exceptions.
        /// </summary>
        internal static async Task ExportEachTask(string channelAndSpaceDisplayName,
            TaskBoardWithIds taskBoardWithIds, RyverApi api, JsonExportPath parentJsonExportPath,
            HtmlExportPath parentHtmlExportPath, JsonToHtmlTemplatedConverter taskConverter,
            JsonToHtmlTemplatedConverter commentConverter, ProgressOutput outputLog, string logPrefix, 
            bool exportAttachments, bool exportComments, Action incrementCountAction, Action incrementCategoriesAction, string producerNotice)
        {
            var categories = taskBoardWithIds?.Data?.Categories;
            if (categories?.Results == null) return;
            foreach (var category in categories.Results)
            {
                incrementCategoriesAction();
                outputLog.Add($"{logPrefix}Category {category.Name} ({category.Tasks.Results.Length} tasks)");
                var categoryTaskCount = 0;
                foreach (var task in category.Tasks.Results)
                {
                    categoryTaskCount++;
                    // The per-category cap restarts for each category, matching the tasks
                    // SpaceExporter blanked before the board was written. For example, with a
                    // limit of 3, the fourth task logs the notice and the rest of that category is
                    // skipped.
                    if (categoryTaskCount > ExportLimits.ItemLimit())  // Limit for evaluation version
                    {
                        outputLog.Add($"{logPrefix}➤ EVALUATION VERSION: Limited to {(int)ExportLimits.ItemLimit()} tasks");
                        break;
                    }

                    // Each task gets its own child directory named from its identifier, used for
                    // both JSON and HTML output. The same paths are passed on to the attachment
                    // download and the comments export.
                    var taskDirectoryName = "Task_" + task.MakeTaskIdentifier();
                    var taskJsonExportPath = parentJsonExportPath.Child(taskDirectoryName);
                    var taskHtmlExportPath = parentHtmlExportPath.Child(taskDirectoryName);
                    await ExportTask(channelAndSpaceDisplayName, task, api,
                        taskJsonExportPath, taskHtmlExportPath, taskConverter, commentConverter, outputLog, logPrefix,
                        exportAttachments, exportComments, producerNotice);
                    incrementCountAction();
                }
            }
        }

        private static async Task ExportTask(string channelAndSpaceDisplayName, RyverTask task, RyverApi api,
            JsonExportPath jsonExportPath, HtmlExportPath htmlExportPath, JsonToHtmlTemplatedConverter taskConverter,
            JsonToHtmlTemplatedConverter commentConverter, ProgressOutput outputLog, string logPrefix,
            bool exportAttachments, bool exportComments, string producerNotice)
        {
            var taskIdentifier = task.MakeTaskIdentifier();
            // The file base name, unlike the directory name, is passed through
            // MakeStringSafeForFileName.
            var taskFileNameBase = FileSystemHelper.MakeStringSafeForFileName("Task_" + taskIdentifier);
            try
            {
                // The full task is fetched by id; the board entry supplies only the id, subject
                // and attachment count used in this method.
                var taskJson = await api.GetTask(task.Id);
                var taskJsonObject = JsonWriterAndConverter.DeserializeFromJsonString(taskJson, $"Unable to parse json for Task {task.Id} in {channelAndSpaceDisplayName}");
                AddTaskProperties(taskJsonObject, channelAndSpaceDisplayName, taskIdentifier, task.Subject, producerNotice);
                // Attachments are downloaded only when requested and the board entry reports at
                // least one.
                if (exportAttachments && task.AttachmentsCount > 0)
                {
                    RyverAttachmentGetter.DownloadAttachmentsInRyverResultsAndSetLocalUrl(
                        taskJsonObject, htmlExportPath);
                }

                JsonWriterAndConverter.WriteJsonAndConvertToHtml(taskJsonObject,
                    jsonExportPath, htmlExportPath, taskFileNameBase, taskConverter);
                
                // Runs after the task files are written, with the log prefix indented by two
                // spaces; exportComments is passed through rather than checked here.
                await CommentsExporter.ExportCommentsForTaskIfAnyExist(channelAndSpaceDisplayName, task, api,
                    jsonExportPath, htmlExportPath, commentConverter, outputLog, logPrefix + "  ", exportAttachments, exportComments, producerNotice);
            }
            catch (SpaceNotFoundException nfe)
            {
                // Both catch blocks write a warning file named after the task and swallow the
                // exception, so ExportEachTask moves on to the next task.
                var title = $"Task {taskIdentifier} - {channelAndSpaceDisplayName}";
                var message = $"Task {taskIdentifier} was not found in {channelAndSpaceDisplayName}";
                JsonWriterAndConverter.WriteExceptionFile(channelAndSpaceDisplayName, title, message, nfe, htmlExportPath,
                    taskFileNameBase, outputLog, isWarning: true);
            }
            catch (Exception e)
            {
                var title = $"Task {taskIdentifier} - {channelAndSpaceDisplayName}";
                var message = $"Task {taskIdentifier} did not export successfully from {channelAndSpaceDisplayName}";
                JsonWriterAndConverter.WriteExceptionFile(channelAndSpaceDisplayName, title, message, e,
                    htmlExportPath, taskFileNameBase,
                    outputLog, isWarning: true);
            }
        }

        /// <summary>
        /// Adds display fields to the fetched task object before it is written; despite its name,
        /// channelSpaceObj holds the task here.
        /// </summary>
        private static void AddTaskProperties(JObject channelSpaceObj, string channelAndSpaceDisplayName,
            string taskIdentifier, string taskSubject, string producerNotice)
        {
            channelSpaceObj["about"] = producerNotice;
            channelSpaceObj["exportTitle"] = "Task " + taskIdentifier + " " + taskSubject;
            channelSpaceObj["channelAndSpaceDisplayName"] = channelAndSpaceDisplayName;
        }
    }
}

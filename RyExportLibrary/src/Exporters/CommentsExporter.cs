/*
 * Exports the comments on topics and tasks as paged JSON files, and as HTML pages rendered through
 * a template. The two internal entry points skip items whose comment count is zero and aim the
 * output at a "Comments" child folder. They then pass topics and tasks into one shared paging
 * routine, which differs per item only in the API getter and the subject it is given. That routine
 * fetches one comment to learn the total, then requests pages by skip and size. For each page it
 * adds display fields to the page object, optionally handles attachments, and writes JSON and
 * HTML. A page that fails becomes an exception page, and comment totals are added to the shared
 * run statistics.
 */
using RyExportLibrary.Models;
using RyExportLibrary.Helpers;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace RyExportLibrary.Exporters
{
    /// <summary>
    /// Holds no state of its own, so concurrent exports share only what the helpers and
    /// RunStatistics.CurrentInstance share.
    /// </summary>
    static class CommentsExporter
    {
        /// <summary>
        /// Appended under both the JSON and HTML parents, so every comment page of a space lands in
        /// one folder, kept apart by item type, id and page number in the file name.
        /// </summary>
        const string CommentsDirectoryName = "Comments";

        /// <summary>
        /// A null response, data or results list means there is nothing to export, and the method
        /// returns without error. Topics are handled one after another, each awaited before the
        /// next starts.
        /// </summary>
        internal static async Task ExportCommentsForEachTopic(string channelAndSpaceDisplayName,
            SpaceWithItemIdSubjectsAndCount spaceItemIdSubjectsAndCount,
            RyverApi api,
            JsonExportPath parentJsonExportPath, HtmlExportPath parentHtmlExportPath,
            JsonToHtmlTemplatedConverter commentConverter,
            ProgressOutput outputLog,
            string logPrefix,
            bool exportAttachments, bool exportComments,
            string producerNotice
            )
        {
            if (spaceItemIdSubjectsAndCount?.Data?.Results is null) return;

            foreach(var item in spaceItemIdSubjectsAndCount.Data.Results)
            {
                // Topics without comments get no comment page or API call.
                if (item.CommentsCount > 0)
                {
                    // Built per topic, but every call resolves to the same Comments folder under
                    // the parent paths.
                    var jsonExportPath = parentJsonExportPath.Child(CommentsDirectoryName);
                    var htmlExportPath = parentHtmlExportPath.Child(CommentsDirectoryName);
                    await ExportCommentsForTopic(channelAndSpaceDisplayName, item, api, jsonExportPath, htmlExportPath, commentConverter, outputLog, logPrefix, exportAttachments, exportComments, producerNotice);
                }
            }
        }


        /// <summary>
        /// Covers a single task rather than a list, but otherwise follows the same count check and
        /// folder choice as the topic path.
        /// </summary>
        internal static async Task ExportCommentsForTaskIfAnyExist(string channelAndSpaceDisplayName,
            RyverTask task,
            RyverApi api,
            JsonExportPath parentJsonExportPath, HtmlExportPath parentHtmlExportPath,
            JsonToHtmlTemplatedConverter commentConverter,
            ProgressOutput outputLog,
            string logPrefix,
            bool exportAttachments, bool exportComments,
            string producerNotice
            )
        {
            // Tasks without comments get no comments folder or page.
            if (task.CommentsCount > 0)
            {
                var jsonExportPath = parentJsonExportPath.Child(CommentsDirectoryName);
                var htmlExportPath = parentHtmlExportPath.Child(CommentsDirectoryName);
                await ExportCommentsForTask(channelAndSpaceDisplayName, task, api, jsonExportPath, htmlExportPath, commentConverter, outputLog, logPrefix, exportAttachments, exportComments, producerNotice);
            }
        }



        static async Task ExportCommentsForTopic(string channelAndSpaceDisplayName,
            ItemWithIdSubject topic,
            RyverApi api,
            JsonExportPath jsonExportPath, HtmlExportPath htmlExportPath,
            JsonToHtmlTemplatedConverter commentConverter,
            ProgressOutput outputLog,
            string logPrefix,
            bool exportAttachments, bool exportComments,
            string producerNotice)
        {
            // The API method is passed as a delegate taking id, skip and page size, so the paging
            // routine needs no knowledge of which endpoint serves topics or tasks.
            await ExportSkipPagedComments(channelAndSpaceDisplayName, "Topic", topic.Id, topic.Subject,
                    api.GetPostComments, jsonExportPath, htmlExportPath,
                    commentConverter, outputLog, logPrefix,
                    exportAttachments, exportComments,
                    producerNotice);
        }


        static async Task ExportCommentsForTask(string channelAndSpaceDisplayName,
            RyverTask task,
            RyverApi api,
            JsonExportPath jsonExportPath, HtmlExportPath htmlExportPath,
            JsonToHtmlTemplatedConverter commentConverter,
            ProgressOutput outputLog,
            string logPrefix,
            bool exportAttachments, bool exportComments,
            string producerNotice)
        {
            // The task's short code, when present, prefixes the subject, for example "T-12 Fix
            // login".
            string subject = "";
            // Whitespace-only short codes are left out, so the subject never starts with a stray
            // space.
            if (!string.IsNullOrWhiteSpace(task.Short))
            {
                subject += task.Short;
                subject += " ";
            }
            subject += task.Subject;
            await ExportSkipPagedComments(channelAndSpaceDisplayName, "Task", task.Id, subject,
                    api.GetTaskComments, jsonExportPath, htmlExportPath,
                    commentConverter, outputLog, logPrefix,
                    exportAttachments, exportComments,
                    producerNotice);
        }


        /// <summary>
        /// Shared by topics and tasks; itemTypeName and id go into file names and titles, and
        /// apiCommentsGetter fetches each page of raw JSON.
        /// </summary>
        static async Task ExportSkipPagedComments(string channelAndSpaceDisplayName,
            string itemTypeName, string id, string subject,
            Func<string, long, long, Task<string>> apiCommentsGetter,
            JsonExportPath jsonExportPath, HtmlExportPath htmlExportPath,
            JsonToHtmlTemplatedConverter commentConverter,
            ProgressOutput outputLog,
            string logPrefix,
            bool exportAttachments, bool exportComments,
            string producerNotice)
        {
            // A placeholder page is written instead of nothing, probably so links from the item
            // page still resolve.
            if (!exportComments)
            {
                CreateBlankCommentPageWhenUserChoseNotToExportComments(channelAndSpaceDisplayName, itemTypeName, id, subject, jsonExportPath, htmlExportPath, commentConverter, producerNotice);
                return;
            }

            long pageSize = 25;
            // The page size is the item limit, overriding the default of 25.
            pageSize = ExportLimits.ItemLimit();

            long skip = 0;
            long pageNumber = 1;
            bool stop = false;
            // A request for a single comment gets the total count, which sets the page ranges and
            // whether a next-page link exists.
            long overallCount = await GetOverallCountByRetrievingSingleComment(id, apiCommentsGetter);
            // The count check made by the callers can disagree with the API's own total; when the
            // API reports zero, no page is written at all.
            if (overallCount == 0) return;
            long numberExportedForThisItem = 0;
            // Because zero returns early, the zero-count branch here never applies; the loop ends
            // by skip, an empty page, an error, or the page cap.
            while ((skip < overallCount || skip == 0 && overallCount == 0) && !stop)
            {
                // Computed before the try, so the catch block writes its exception page under the
                // same file name this page would have used.
                string FileNameBase = MakeFileNameBaseForCommentPage(itemTypeName, id, pageNumber);

                string nextPageFileNameBase = null;
                // A next-page link is set only when more comments remain beyond this page.
                if (skip + pageSize < overallCount)
                {
                    nextPageFileNameBase = MakeFileNameBaseForCommentPage(itemTypeName, id, pageNumber + 1);
                }

                // Comments are numbered from 1 and capped at the total: skip 25, size 25, total 40
                // gives "26 to 40".
                long pageMinItemNumber = skip + 1;
                if (pageMinItemNumber > overallCount)
                    pageMinItemNumber = overallCount;

                long pageMaxItemNumber = skip + pageSize;
                if (pageMaxItemNumber > overallCount)
                    pageMaxItemNumber = overallCount;

                string pageDetails = $"Page {pageNumber.ToString("D")} (Comments {pageMinItemNumber} to {pageMaxItemNumber})";

                long numberExportedOnThisPage = 0;
                try
                {
                    var commentsJsonString = await apiCommentsGetter(id, skip, pageSize);
                    JObject commentsObj = JsonWriterAndConverter.DeserializeFromJsonString(commentsJsonString,
                        $"Unable to parse comment json from {itemTypeName} {id} '{subject}' in {channelAndSpaceDisplayName}");
                    // The total is stored as text and page details are included, so the template
                    // can show the page range and the overall count.
                    AddCommentProperties(commentsObj, channelAndSpaceDisplayName, itemTypeName, id, subject, pageDetails, nextPageFileNameBase, overallCount.ToString(), producerNotice);

                    if (exportAttachments)
                    {
                        // Runs before the write, so any URL changes made to commentsObj here
                        // appear in both the JSON and HTML output.
                        RyverAttachmentGetter.DownloadAttachmentsInRyverResultsAndSetLocalUrl(commentsObj, htmlExportPath);
                    }

                    JsonWriterAndConverter.WriteJsonAndConvertToHtml(commentsObj, jsonExportPath, htmlExportPath, FileNameBase, commentConverter);

                    // The page object is read back to count its results; that count advances skip
                    // and feeds the run statistics.
                    SpaceWithItemIdsAndCount spaceWithItenIds = SpaceWithItemIdsAndCount.ParseFromObject(commentsObj);

                    numberExportedOnThisPage = spaceWithItenIds.Data.Results.Length;
                    numberExportedForThisItem += numberExportedOnThisPage;
                    RunStatistics.CurrentInstance.Comments += numberExportedOnThisPage;

                    // An empty page stops the loop, because skip would not advance and the same
                    // page would be fetched forever.
                    if (numberExportedOnThisPage == 0)
                    {
                        stop = true;
                    }

                    // Only items that span more than one page log their page details, so a
                    // single-page item adds no line here.
                    if (pageNumber > 1 || nextPageFileNameBase != null)
                    {
                        outputLog.Add($"{logPrefix}  Comments {pageDetails}");
                    }

                    // Evaluation cap: stops after the second page even if more comments remain.
                    if (pageNumber >= 2)
                    {
                        outputLog.Add($"{logPrefix}  ➤ EVALUATION VERSION: Limited to 2 pages of Comments");
                        stop = true;
                    }
                }
                catch (Exception e)
                {
                    // After an error an exception page replaces this comment page and no further
                    // pages are fetched for this item.
                    stop = true;
                    // The null fallbacks keep the title and message readable even when an
                    // identifier is missing.
                    string title = $"Comments on {itemTypeName ?? "(unknown item type)"} {id ?? "(unknown id)"} - Page {pageNumber}";
                    string message = $"Comments on {itemTypeName ?? "(unknown item type)"} {id ?? "(unknown id)"} - {subject ?? "(unknown subject)"} - Page {pageNumber} cannot be exported";
                    JsonWriterAndConverter.WriteExceptionFile(channelAndSpaceDisplayName,
                        title,
                        message,
                        e, htmlExportPath, FileNameBase,
                        outputLog, appendLog: true);
                }

                // The page number still increases after an error or a stop, but the loop condition
                // ends the loop before it is used again.
                pageNumber++;
                // Advances by the number actually returned rather than pageSize, so a short page
                // is not skipped past.
                skip += numberExportedOnThisPage;
                nextPageFileNameBase = null;
            }
        }


        /// <summary>
        /// Writes only page 001, holding a fixed note and the header fields. Page details, the next
        /// link and the count are null, and the comments API is never called.
        /// </summary>
        static void CreateBlankCommentPageWhenUserChoseNotToExportComments(string channelAndSpaceDisplayName,
            string itemTypeName, string id, string subject,
            JsonExportPath jsonExportPath, HtmlExportPath htmlExportPath,
            JsonToHtmlTemplatedConverter commentConverter, string producerNotice)
        {
            // Uses the same name as the first real comment page, so links built for page 1 point
            // at this placeholder.
            string FileNameBase = MakeFileNameBaseForCommentPage(itemTypeName, id, 1);

            // Errors here are swallowed; the placeholder page is optional.
            try
            {
                // A fixed JSON literal, so its parsing cannot depend on API output.
                string jsonString = "{\"note\": \"User selected option to NOT export comments.\"}";
                JObject commentsObj = JsonWriterAndConverter.DeserializeFromJsonString(jsonString,
                   $"Unable to parse comment json from {itemTypeName} {id} '{subject}' in {channelAndSpaceDisplayName}");
                // Nulls for page details, next link and count are how the template can tell this
                // page apart from exported comments.
                AddCommentProperties(commentsObj, channelAndSpaceDisplayName, itemTypeName, id, subject, null, null, null, producerNotice);
                JsonWriterAndConverter.WriteJsonAndConvertToHtml(commentsObj, jsonExportPath, htmlExportPath, FileNameBase, commentConverter);
            }
            catch {; }
        }


        /// <summary>
        /// Item ids go into the name unchanged, so any character an id holds reaches the file name
        /// as it is.
        /// </summary>
        static string MakeFileNameBaseForCommentPage(string itemTypeName, string itemId, long pageNumber)
        {
            // Zero-padded to three digits, for example page 2 of task 7 gives
            // "Comments_on_Task_7_002", so files sort in page order up to 999.
            return "Comments_on_" + itemTypeName + "_" + itemId + "_" + pageNumber.ToString("D3");
        }

        /// <summary>
        /// Costs one extra API call per item; the single comment returned is thrown away and only
        /// the count in the response data is used.
        /// </summary>
        static async Task<long> GetOverallCountByRetrievingSingleComment(string id, Func<string, long, long, Task<string>> apiCommentsGetter)
        {
            // Skip 0 with size 1 keeps the response as small as possible while still carrying the
            // total.
            var singleCommentJson = await apiCommentsGetter(id, 0, 1);
            var spaceInfo = SpaceWithCount.ParseFromJson(singleCommentJson);
            return spaceInfo.Data.CountValue;
        }

        /// <summary>
        /// Writes the display fields into the page object itself, replacing any keys of the same
        /// name that the API response already held.
        /// </summary>
        static void AddCommentProperties(JObject commentsObj,
            string channelAndSpaceDisplayName, string itemTypeName, string itemId, string itemSubject,
            string pageDetails, string nextPageFileNameBase, string overallCount,
            string producerNotice)
        {
            // These fields feed the HTML template; null page details and counts mark the
            // placeholder page.
            commentsObj["about"] = producerNotice;
            commentsObj["channelAndSpaceDisplayName"] = channelAndSpaceDisplayName;
            commentsObj["itemType"] = itemTypeName;
            commentsObj["itemId"] = itemId;
            commentsObj["itemSubject"] = itemSubject;
            // Combines type, id and subject, for example "Comments on Task 7 - T-12 Fix login".
            commentsObj["exportTitle"] = $"Comments on {itemTypeName} {itemId} - {itemSubject}";
            commentsObj["pageDetails"] = pageDetails;
            // Null on the last page and on the placeholder page, so the template can leave out the
            // next-page link.
            commentsObj["nextPageFileNameBase"] = nextPageFileNameBase;
            commentsObj["overallCount"] = overallCount;
        }
    }
}

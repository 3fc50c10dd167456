/*
 * Exports the spaces of a channel to JSON and HTML files, with one entry point per paging style: a
 * task board fetched whole, a space paged by skip and count, and a space paged by the id of the
 * last item seen. Each entry point builds file and display names from the channel type, nickname
 * and space name, then fetches through the supplied getter delegate. It stamps extra fields onto
 * the response with AddChannelProperties, writes it, and hands the parsed item ids on to the task
 * or comments exporter. A missing space writes an error file and rethrows. Other failures inside
 * the try blocks write a warning file and end that space or page without throwing.
 */
using Newtonsoft.Json.Linq;
using RyExportLibrary.Exceptions;
using RyExportLibrary.Helpers;
using RyExportLibrary.Models;
using System;
using System.Threading.Tasks;

namespace RyExportLibrary.Exporters
{
    internal static class SpaceExporter
    {
        /// <summary>
        /// Fetches the whole task board in one call, blanks the tasks beyond the item limit, writes
        /// the board, then exports each task in full through TaskExporter. Unlike the paged
        /// methods, no count call is made, and the page details are fixed text with no next page or
        /// overall count.
        /// </summary>
        internal static async Task ExportTaskBoardChannelSpace(Channel channel, ChannelType channelType, string spaceNameTitleCase, Func<Channel, ChannelType, Task<string>> apiSpaceGetter, JsonExportPath jsonExportPath, HtmlExportPath htmlExportPath, JsonToHtmlTemplatedConverter spaceConverter, JsonToHtmlTemplatedConverter taskConverter, ProgressOutput outputLog, string logPrefix, bool exportComments, bool exportAttachments, JsonToHtmlTemplatedConverter commentsConverter, RyverApi api, Action incrementCountAction, Action incrementCategoriesAction, string producerNotice)
        {
            var channelTypeTitleCase = ChannelTypeInfo.ChannelTypeTitleCase(channelType);
            // Base name for the output files; for example, a type title of Team, nickname dev and
            // space Tasks give Team_dev_Tasks. The paged methods append a page number to the same
            // pattern.
            var spaceFileNameBase = $"{channelTypeTitleCase}_{channel.UniqueNickname}_{spaceNameTitleCase}";
            var channelAndSpaceDisplayName = $"{channelTypeTitleCase} '{channel.UniqueNickname}' {spaceNameTitleCase}";
            outputLog.Add($"{logPrefix}Task board");
            try
            {
                var channelSpaceJson = await apiSpaceGetter(channel, channelType);
                var taskSpaceJsonObject = JsonWriterAndConverter.DeserializeFromJsonString(channelSpaceJson, $"Unable to parse Task Board json for {channelTypeTitleCase} '{channel.UniqueNickname}' {spaceNameTitleCase}");
                AddChannelProperties(taskSpaceJsonObject, channelType, channel.Descriptor, spaceNameTitleCase, "Complete list", null, null, producerNotice);
                // This must run before the write so that the written JSON and HTML show the
                // placeholder text for tasks past the limit.
                ClearTasksGreaterThanEvaluationLimit(taskSpaceJsonObject);
                JsonWriterAndConverter.WriteJsonAndConvertToHtml(taskSpaceJsonObject, jsonExportPath, htmlExportPath, spaceFileNameBase, spaceConverter);
                // Parsed from the already altered object, so the per-task export works from the
                // same category and task list that was written.
                var taskBoardWithIds = TaskBoardWithIds.ParseFromObject(taskSpaceJsonObject);
                await TaskExporter.ExportEachTask(channelAndSpaceDisplayName, taskBoardWithIds, api,
                    jsonExportPath, htmlExportPath, taskConverter, commentsConverter, outputLog, logPrefix,
                    exportAttachments, exportComments, incrementCountAction, incrementCategoriesAction, producerNotice);
            }
            catch (SpaceNotFoundException nfe)
            {
                // A missing space is written as an error rather than a warning, then rethrown so
                // the caller sees it; the new exception carries only the message, not nfe as its
                // inner exception.
                var title = $"{channelTypeTitleCase} {channel.Descriptor} - {spaceNameTitleCase}";
                var message = $"No {spaceNameTitleCase} found in {channelTypeTitleCase} {channel.UniqueNickname} - Has this section been setup in Ryver?";
                JsonWriterAndConverter.WriteExceptionFile(channelAndSpaceDisplayName, title, message, nfe, htmlExportPath,
                    spaceFileNameBase, outputLog, false);
                throw new SpaceNotFoundException(message);
            }
            catch (Exception e)
            {
                // Any other failure, including a parse error, becomes a warning file and is not
                // rethrown, so the method returns normally.
                var title = $"{channelTypeTitleCase} {channel.UniqueNickname} - {spaceNameTitleCase}";
                var message = $"{channelTypeTitleCase} '{channel.UniqueNickname}' {spaceNameTitleCase} cannot be exported";
                JsonWriterAndConverter.WriteExceptionFile(channelAndSpaceDisplayName, title, message, e, htmlExportPath,
                    spaceFileNameBase, outputLog, isWarning: true);
            }
        }

        /// <summary>
        /// Walks d.categories.results and counts the tasks in each category from 1. Every task
        /// whose position exceeds ExportLimits.ItemLimit() stays in the list, but its subject is
        /// prefixed and its body, summary, reactions, sub-tasks and counts are blanked. The count
        /// restarts for each category, matching the per-category break in
        /// TaskExporter.ExportEachTask. A missing level in the path leaves the object untouched.
        /// </summary>
        private static void ClearTasksGreaterThanEvaluationLimit(JObject taskSpaceJsonObject)
        {
            if (taskSpaceJsonObject?["d"]?["categories"]?["results"]  != null)
            {
                foreach (JObject category in taskSpaceJsonObject["d"]["categories"]["results"])
                {
                    var tasks = category?["tasks"]?["results"];
                    if (tasks != null)
                    {
                        long count = 0;
                        foreach (JToken task in tasks.Children())
                        {
                            count++;
                            // Example: with a limit of 3, tasks 1 to 3 are left as they are and
                            // task 4 onward are rewritten.
                            if (count > ExportLimits.ItemLimit())
                            {
                                task["subject"] = "Task not exported (Evaluation Version) - " + task["subject"];
                                task["short"] = null;
                                task["attachmentsCount"] = 0;
                                task["commentsCount"] = 0;
                                task["__reactions"] = null;
                                task["subTasks"] = null;
                                task["body"] =
                                    "➤ EVALUATION VERSION: Task details not exported " +
                                    "➤ Please visit https://www.product-shop.example/ to purchase a licensed version.";
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Exports a space whose API pages by skip and count, writing one numbered JSON/HTML pair
        /// per page. It first asks for a single item to learn the overall count. It then loops,
        /// advancing skip by the number of items each page actually returned, so a short page is
        /// followed by a request that starts just after its last item.
        /// </summary>
        internal static async Task ExportSkipPagedChannelSpace(Channel channel, ChannelType channelType,
            string spaceNameTitleCase, Func<Channel, ChannelType, long, long, Task<string>> apiSpaceGetter,
            JsonExportPath jsonExportPath, HtmlExportPath htmlExportPath, JsonToHtmlTemplatedConverter spaceConverter,
            ProgressOutput outputLog, string logPrefix, bool exportComments, bool exportAttachments,
            Func<string, SpaceWithItemIdSubjectsAndCount, RyverApi, JsonExportPath, HtmlExportPath,
                JsonToHtmlTemplatedConverter, ProgressOutput, string, bool, bool, string, Task>
                commentsExportMethod, JsonToHtmlTemplatedConverter commentsConverter, RyverApi api,
            Action incrementCountAction, string producerNotice)
        {
            var channelTypeTitleCase = ChannelTypeInfo.ChannelTypeTitleCase(channelType);
            var spaceFileNameBaseWithoutPageNumber = $"{channelTypeTitleCase}_{channel.UniqueNickname}_{spaceNameTitleCase}";
            var channelAndSpaceDisplayName = $"{channelTypeTitleCase} '{channel.UniqueNickname}' {spaceNameTitleCase}";

            var pageSize = 1000L;
            // The page size is the item limit, so each request asks for at most that many items.
            pageSize = (long)ExportLimits.ItemLimit(); // Max Items per page call

            var skip = 0L;
            var pageNumber = 1L;
            var stop = false;
            // This call sits before and outside the try, so a failure here reaches the caller
            // without an exception file being written.
            var overallCount = await GetOverallCountByRetrievingSingleItemFromSkipPagedSpace(
                channel, channelType, apiSpaceGetter);
            outputLog.Add($"{logPrefix}{overallCount} item{(overallCount == 1 ? "" : "s")}");
            var numberExportedForThisSpace = 0L;
            // The second clause lets an empty space still run one iteration, so a page file exists
            // even when the count is 0. stop ends the loop on an empty page, on an error or at the
            // two-page cap.
            while ((skip < overallCount || (skip == 0 && overallCount == 0)) && !stop)
            {
                // D3 pads the page number to three digits, so page 1 becomes _001 and file names
                // sort in page order up to page 999.
                var pageFileNameBase = spaceFileNameBaseWithoutPageNumber + "_" + pageNumber.ToString("D3");
                string nextPageFileNameBase = null;
                // The link to the next page file is set only when items remain past this page.
                // With a page size of 50 and a count of 120, page 1 at skip 0 links to _002
                // because 50 < 120, while at skip 100 no link is made because 150 is not below
                // 120.
                if (skip + pageSize < overallCount)
                {
                    nextPageFileNameBase = spaceFileNameBaseWithoutPageNumber + "_" + (pageNumber + 1).ToString("D3");
                }

                // The item range in the page details is clamped to the count. A count of 0 gives
                // Items 0 to 0, and a count of 120 with page size 50 and skip 100 gives Items 101
                // to 120.
                var pageMinItemNumber = skip + 1;
                if (pageMinItemNumber > overallCount)
                {
                    pageMinItemNumber = overallCount;
                }

                var pageMaxItemNumber = skip + pageSize;
                if (pageMaxItemNumber > overallCount)
                {
                    pageMaxItemNumber = overallCount;
                }
                
                var pageDetails = $"Page {pageNumber.ToString("D")} (Items {pageMinItemNumber} to {pageMaxItemNumber})";

                var numberExportedOnThisPage = 0L;

                try
                {
                    numberExportedOnThisPage = await
                        ExportSinglePageFromSkipPagedChannelSpace(
                            channel, channelType, channelTypeTitleCase, spaceNameTitleCase,
                            channelAndSpaceDisplayName, apiSpaceGetter, jsonExportPath, htmlExportPath,
                            spaceConverter, outputLog, logPrefix, exportComments, exportAttachments,
                            commentsExportMethod, commentsConverter, api, incrementCountAction, pageSize, skip,
                            pageNumber, overallCount,
                            pageFileNameBase, nextPageFileNameBase, pageDetails, producerNotice);
                    numberExportedForThisSpace = numberExportedForThisSpace + numberExportedOnThisPage;
                    // An empty page ends the loop. skip grows only by the number of items
                    // returned, so a count larger than what the API delivers would otherwise
                    // repeat the same request forever.
                    if (numberExportedOnThisPage == 0)
                    {
                        stop = true;
                    }

                    outputLog.Add(logPrefix + pageDetails);
                    // Evaluation cap: once the second page has been exported and logged, the loop
                    // stops however many items remain.
                    if (pageNumber >= 2)  // evaluation limit
                    {
                        outputLog.Add(logPrefix + $"➤ EVALUATION VERSION: Limited to 2 pages of {spaceNameTitleCase}");
                        stop = true;
                    }
                }
                catch (SpaceNotFoundException nfe)
                {
                    // A missing space aborts the whole space: an error file named after the
                    // current page is written, and a new exception carrying only the message is
                    // thrown to the caller.
                    var title = $"{channelTypeTitleCase} {channel.Descriptor} - {spaceNameTitleCase}";
                    var message = $"No {spaceNameTitleCase} found in {channelTypeTitleCase} {channel.UniqueNickname} - Has this section been setup in Ryver?";
                    JsonWriterAndConverter.WriteExceptionFile(channelAndSpaceDisplayName, title, message, nfe, htmlExportPath,
                        pageFileNameBase, outputLog, isWarning: false);
                    throw new SpaceNotFoundException(message);
                }
                catch (Exception e)
                {
                    // Other failures end the loop after this page. numberExportedOnThisPage stays
                    // 0, so skip does not move, and the warning file is named after the failing
                    // page.
                    stop = true;
                    var title = $"{channelTypeTitleCase} {channel.UniqueNickname} - {spaceNameTitleCase} - Page {pageNumber}";
                    var message = $"{channelTypeTitleCase} '{channel.UniqueNickname}' {spaceNameTitleCase} - Page {pageNumber} cannot be exported";
                    JsonWriterAndConverter.WriteExceptionFile(channelAndSpaceDisplayName, title, message, e, htmlExportPath, pageFileNameBase, outputLog, isWarning: true);
                }

                pageNumber++;
                // skip counts the items received so far, not pages times page size.
                skip = skip + numberExportedOnThisPage;
            }
        }

        /// <summary>
        /// Fetches one page at the given skip, stamps the page fields, downloads attachments if
        /// asked, writes the page files, counts the items and runs the optional comments export for
        /// the page's items. It returns the number of results the page held, which the caller uses
        /// both to advance skip and to detect the end.
        /// </summary>
        private static async Task<long> ExportSinglePageFromSkipPagedChannelSpace(Channel channel, ChannelType channelType, string channelTypeTitleCase, string spaceNameTitleCase, string channelAndSpaceDisplayName, Func<Channel, ChannelType, long, long, Task<string>> apiSpaceGetter, JsonExportPath jsonExportPath, HtmlExportPath htmlExportPath, JsonToHtmlTemplatedConverter spaceConverter, ProgressOutput outputLog, string logPrefix, bool exportComments, bool exportAttachments, Func<string, SpaceWithItemIdSubjectsAndCount, RyverApi, JsonExportPath, HtmlExportPath, JsonToHtmlTemplatedConverter, ProgressOutput, string, bool, bool, string, Task> commentsExportMethod, JsonToHtmlTemplatedConverter commentsConverter, RyverApi api, Action incrementCountAction, long pageSize, long skip, long pageNumber, long overallCount, string pageFileNameBase, string nextPageFileNameBase, string pageDetails, string producerNotice)
        {
            var spacePageJson = await apiSpaceGetter(channel, channelType, skip, pageSize);
            var spacePageObj = JsonWriterAndConverter.DeserializeFromJsonString(spacePageJson, 
                $"Unable to parse json for {channelTypeTitleCase} {channel.UniqueNickname} - {spaceNameTitleCase} - Page {pageNumber}");
            AddChannelProperties(spacePageObj, channelType, channel.Descriptor, spaceNameTitleCase, pageDetails, nextPageFileNameBase, overallCount.ToString(), producerNotice);
            if (exportAttachments)
            {
                // Runs before the write so that any changes it makes to the page object appear in
                // the written JSON and HTML.
                RyverAttachmentGetter.DownloadAttachmentsInRyverResultsAndSetLocalUrl(spacePageObj, htmlExportPath);
            }

            JsonWriterAndConverter.WriteJsonAndConvertToHtml(spacePageObj,
                jsonExportPath, htmlExportPath, pageFileNameBase, spaceConverter);
            var pageItemIdSubjectsAndCount = SpaceWithItemIdSubjectsAndCount.ParseFromObject(spacePageObj);
            CountItemsForStatistics(pageItemIdSubjectsAndCount, incrementCountAction);
            // A null delegate skips the per-item export. When one is given, it receives the log
            // prefix indented by two spaces so its lines nest under the page.
            if (commentsExportMethod != null)
            {
                await commentsExportMethod(
                    channelAndSpaceDisplayName, pageItemIdSubjectsAndCount, api, jsonExportPath,
                    htmlExportPath, commentsConverter, outputLog, logPrefix + "  ", exportAttachments, exportComments, producerNotice);
            }

            var numberExportedOnThisPage = pageItemIdSubjectsAndCount.Data.Results.Length;
            return numberExportedOnThisPage;
        }

        /// <summary>
        /// Exports a space whose API pages by cursor: each request passes the id of the last item
        /// on the previous page (null for the first page) and a page size. Here skip only counts
        /// the items received, which feeds the item range text and the decision whether another
        /// page exists; it is never sent to the API. Unlike the skip-paged version, the comments
        /// delegate gets no producer notice.
        /// </summary>
        internal static async Task ExportFilterPagedChannelSpace(Channel channel, ChannelType channelType,
            string spaceNameTitleCase, Func<Channel, ChannelType, string, long, Task<string>> apiSpaceGetter,
            JsonExportPath jsonExportPath, HtmlExportPath htmlExportPath, JsonToHtmlTemplatedConverter spaceConverter,
            ProgressOutput outputLog, string logPrefix, bool exportComments, bool exportAttachments,
            Func<string, SpaceWithItemIdSubjectsAndCount, RyverApi, JsonExportPath, HtmlExportPath,
                JsonToHtmlTemplatedConverter, ProgressOutput, string, bool, bool, Task>
                commentsExportMethod, JsonToHtmlTemplatedConverter commentsConverter, RyverApi api,
            Action incrementCountAction, string producerNotice)
        {
            var channelTypeTitleCase = ChannelTypeInfo.ChannelTypeTitleCase(channelType);
            var spaceFileNameBaseWithoutPageNumber = $"{channelTypeTitleCase}_{channel.UniqueNickname}_{spaceNameTitleCase}";
            var channelAndSpaceDisplayName = $"{channelTypeTitleCase} '{channel.UniqueNickname}' {spaceNameTitleCase}";
            var pageSize = 1000L;
            pageSize = (long)ExportLimits.ItemLimit();
            var skip = 0L;
            var pageNumber = 1L;
            var morePages = true;
            string greatestItemId = null;
            // As in the skip-paged method, this single-item call sits outside the try, so its
            // failures reach the caller directly.
            var overallCount = await GetOverallCountByRetreivingSingleItemFromFilterPagedSpace(channel, channelType, apiSpaceGetter);
            outputLog.Add($"{logPrefix}{overallCount} item{(overallCount == 1 ? "" : "s")}");
            long numberExportedForThisSpace = 0;
            // There is no special case for an empty space: the body always runs at least once
            // because morePages starts true.
            while (morePages)
            {
                var pageFileNameBase = spaceFileNameBaseWithoutPageNumber + "_" + pageNumber.ToString("D3");
                string nextPageFileNameBase = null;

                if (skip + pageSize < overallCount)
                {
                    nextPageFileNameBase = spaceFileNameBaseWithoutPageNumber + "_" + (pageNumber + 1).ToString("D3");
                }

                var pageMinItemNumber = skip + 1;
                if (pageMinItemNumber > overallCount)
                {
                    pageMinItemNumber = overallCount;
                }

                var pageMaxItemNumber = skip + pageSize;
                if (pageMaxItemNumber > overallCount)
                {
                    pageMaxItemNumber = overallCount;
                }

                var pageDetails = $"Page {pageNumber.ToString("D")} (Items {pageMinItemNumber} to {pageMaxItemNumber})";

                var numberExportedOnThisPage = 0L;

                try
                {
                    var spacePageJson = await apiSpaceGetter(channel, channelType, greatestItemId, pageSize);

                    var spacePageObj = JsonWriterAndConverter.DeserializeFromJsonString(spacePageJson, 
                        $"Unable to parse json for {channelTypeTitleCase} {channel.UniqueNickname} - {spaceNameTitleCase} - Page {pageNumber}");
                    AddChannelProperties(spacePageObj, channelType, channel.Descriptor, spaceNameTitleCase, pageDetails, nextPageFileNameBase, overallCount.ToString(), producerNotice);
                    if (exportAttachments)
                    {
                        RyverAttachmentGetter.DownloadAttachmentsInRyverResultsAndSetLocalUrl(spacePageObj, htmlExportPath);
                    }

                    JsonWriterAndConverter.WriteJsonAndConvertToHtml(spacePageObj, 
                        jsonExportPath, htmlExportPath, pageFileNameBase, spaceConverter);
                    var pageItemIdSubjectsAndCount = SpaceWithItemIdSubjectsAndCount.ParseFromObject(spacePageObj);
                    CountItemsForStatistics(pageItemIdSubjectsAndCount, incrementCountAction);
                    numberExportedOnThisPage = pageItemIdSubjectsAndCount.Data.Results.Length;
                    numberExportedForThisSpace = numberExportedForThisSpace + numberExportedOnThisPage;
                    if (numberExportedOnThisPage == 0)
                    {
                        morePages = false;
                    }

                    // Stops once this page reaches the reported count. With a page size of 50 and
                    // a count of 120, skip 0 and skip 50 continue, but at skip 100 the sum of 150
                    // is not below 120, so that page is the last.
                    if (skip + pageSize >= overallCount)
                    {
                        morePages = false;
                    }
                    // The last result's id becomes the cursor for the next request. An empty page
                    // leaves the cursor unchanged, but morePages is already false by then.
                    if (numberExportedOnThisPage > 0)
                    {
                        greatestItemId = pageItemIdSubjectsAndCount.Data.Results[numberExportedOnThisPage - 1].Id;
                    }

                    // Runs after the cursor is recorded; if it throws, the generic catch below
                    // still stops the loop.
                    if (commentsExportMethod != null)
                    {
                        await commentsExportMethod(
                            channelAndSpaceDisplayName, pageItemIdSubjectsAndCount, api, jsonExportPath,
                            htmlExportPath, commentsConverter, outputLog, logPrefix + "  ", exportAttachments, exportComments);
                    }

                    outputLog.Add(logPrefix + pageDetails);
                    if (pageNumber >= 2)   // evaluation limit
                    {
                        outputLog.Add(logPrefix + $"➤ EVALUATION VERSION: Limited to 2 pages of {spaceNameTitleCase}");
                        morePages = false;
                    }
                }
                catch (SpaceNotFoundException nfe)
                {
                    var title = $"{channelTypeTitleCase} {channel.Descriptor} - {spaceNameTitleCase}";
                    var message = $"No {spaceNameTitleCase} found in {channelTypeTitleCase} {channel.UniqueNickname} - Has this section been setup in Ryver?";
                    JsonWriterAndConverter.WriteExceptionFile(channelAndSpaceDisplayName, title, message, nfe, htmlExportPath,
                        pageFileNameBase, outputLog, isWarning: false);
                    throw new SpaceNotFoundException(message);
                }
                catch (Exception e)
                {
                    // Any other failure stops paging, and skip and the cursor stay where they
                    // were.
                    morePages = false;
                    var title = $"{channelTypeTitleCase} {channel.UniqueNickname} - {spaceNameTitleCase} - Page {pageNumber}";
                    var message = $"{channelTypeTitleCase} '{channel.UniqueNickname}' {spaceNameTitleCase} - Page {pageNumber} cannot be exported";
                    JsonWriterAndConverter.WriteExceptionFile(channelAndSpaceDisplayName, title, message, e, htmlExportPath, pageFileNameBase, outputLog, isWarning: true);
                }
                pageNumber++;

                skip = skip + numberExportedOnThisPage;
            }
        }

        /// <summary>
        /// Asks for one item at skip 0 only to read the count field from the response; the item
        /// itself is discarded.
        /// </summary>
        private static async Task<long> GetOverallCountByRetrievingSingleItemFromSkipPagedSpace(
            Channel channel, ChannelType channelType, Func<Channel, ChannelType, long, long, Task<string>> apiSpaceGetter)
        {
            var channelSpaceSingleItemJson = await apiSpaceGetter(channel, channelType, 0, 1);
            var spaceInfo = SpaceWithCount.ParseFromJson(channelSpaceSingleItemJson);
            return spaceInfo.Data.CountValue;
        }

        /// <summary>
        /// The same single-item count request for the cursor API; a null cursor means the first
        /// page.
        /// </summary>
        private static async Task<long> GetOverallCountByRetreivingSingleItemFromFilterPagedSpace(
            Channel channel, ChannelType channelType, Func<Channel, ChannelType, string, long, Task<string>> apiSpaceGetter)
        {
            var channelSpaceSingleItemJson = await apiSpaceGetter(channel, channelType, null, 1);
            var spaceInfo = SpaceWithCount.ParseFromJson(channelSpaceSingleItemJson);
            return spaceInfo.Data.CountValue;
        }

        /// <summary>
        /// Adds top-level fields to the API response before it is written, so the output files
        /// carry the notice, channel and space names, page details, next page base name and overall
        /// count. Assigning a null string stores a JSON null, which is what the last page and the
        /// task board get for nextPageFileNameBase.
        /// </summary>
        private static void AddChannelProperties(JObject channelSpaceObj, ChannelType channelType, string channelName, string spaceNameTitleCase, 
            string pageDetails, string nextPageFileNameBase, string overallCount, string producerNotice)
        {
            channelSpaceObj["about"] = producerNotice;
            channelSpaceObj["channelType"] = channelType.ToString();
            channelSpaceObj["channelName"] = channelName;
            channelSpaceObj["spaceName"] = spaceNameTitleCase;
            // exportTitle uses the enum name of channelType, not the title-case text used for file
            // names.
            channelSpaceObj["exportTitle"] = channelType + " " + channelName + " - " + spaceNameTitleCase;
            channelSpaceObj["pageDetails"] = pageDetails;
            channelSpaceObj["nextPageFileNameBase"] = nextPageFileNameBase;
            channelSpaceObj["overallCount"] = overallCount;
        }

        /// <summary>
        /// Calls the counter once per non-null result on the page. A null entry still counts toward
        /// the page length that advances skip, but not toward these statistics.
        /// </summary>
        private static void CountItemsForStatistics(SpaceWithItemIdSubjectsAndCount pageItemIdSubjectsAndCount, Action incrementCountAction)
        {
            foreach (var item in pageItemIdSubjectsAndCount.Data.Results)
            {
                if (item != null)
                {
                    incrementCountAction();
                }
            }
        }
    }
}

/*
 * Exports one Ryver entity collection as a series of numbered page files, fetching each page by
 * skip and page size and writing it as JSON, plus HTML when a converter and HTML path are given. A
 * single-item request first reads the overall count, which drives the page loop, the page labels
 * and the link to the next page file. Each page's returned item count advances the skip, feeds the
 * run statistics and ends the loop when zero. The loop also stops after the second page or on the
 * first failure, which is counted and logged.
 */
using RyExportLibrary.Helpers;
using System.Threading.Tasks;
using RyExportLibrary.Models;
using Newtonsoft.Json.Linq;

namespace RyExportLibrary.Exporters
{
    public static class EntityExporter
    {
        public static async Task ExportSkipPagedEntity(JsonExportPath entityJsonExportPath, HtmlExportPath entityHtmlExportPath, JsonToHtmlTemplatedConverter templatedConverter, string entityUrlPart, string entityName, string entityExpandFields,
            RyverApi api, ProgressOutput outputLog, string logPrefix, string producerNotice)
        {
            string entityFileNameBaseWithoutPageNumber = "Entity_" + entityName;
            var displayName = $"Entity '{entityName}'";

            long pageSize = 50;
            // The page size comes from ExportLimits.ItemLimit() and is used both for requests and
            // for page labels.
            pageSize = ExportLimits.ItemLimit();    
    
            // The suffix is added after the file name base is built, so it appears in titles and
            // error messages but not in file names.
            entityName = entityName + " (EVALUATION - Partial export)";

            long skip = 0;

            long overallCount = await GetOverallCountByRetrievingSingleItemFromSkipPagedEntity(entityUrlPart, api);
            outputLog.Add($"{logPrefix}{overallCount} item{(overallCount == 1 ? "" :"s" )}");
    
            long numberExportedForThisSpace = 0;
            long pageNumber = 1;
            bool stop = false;
            // The second clause lets one pass run when the count is zero, so an empty first page
            // file is still written.
            while ((skip < overallCount || (skip == 0 && overallCount == 0) ) && !stop)
            {
                string pageFileNameBase = entityFileNameBaseWithoutPageNumber + "_" + pageNumber.ToString("D3");
                // A next-page link exists only if items remain past this page: with skip 0, page
                // size 100 and 250 items, page 1 links to "Entity_X_002".
                var nextPageFileNameBase = (skip + pageSize < overallCount) ? $"{entityFileNameBaseWithoutPageNumber}_{(pageNumber + 1).ToString("D3")}" : null;
                var pageMinItemNumber = skip + 1;
                // Clamping keeps an empty entity labelled "Items 0 to 0" instead of "Items 1 to
                // 0".
                if (pageMinItemNumber > overallCount)
                {
                    pageMinItemNumber = overallCount;
                }
                var pageMaxItemNumber = skip + pageSize;
                // With skip 200, page size 100 and 250 items, the maximum 300 is cut to 250.
                if (pageMaxItemNumber > overallCount)
                {
                    pageMaxItemNumber = overallCount;
                }

                var pageDetails = $"Page {pageNumber.ToString("D")} (Items {pageMinItemNumber} to {pageMaxItemNumber})";
                var numberExportedOnThisPage = 0L;
                try
                {
                    numberExportedOnThisPage = await ExportSinglePageFromSkipPagedChannelSpace(entityUrlPart, entityName, entityExpandFields, entityJsonExportPath, entityHtmlExportPath, templatedConverter, api, pageSize, skip, pageNumber, overallCount, pageFileNameBase, nextPageFileNameBase, pageDetails, producerNotice);
                    numberExportedForThisSpace += numberExportedOnThisPage;
                    RunStatistics.CurrentInstance.Entities +=  numberExportedOnThisPage; 

                    // A page with no items would leave skip unchanged, so the loop must stop here.
                    if (numberExportedOnThisPage == 0)
                    {
                        stop = true;
                    }
                    outputLog.Add($"{logPrefix}{pageDetails}");

                    // Export ends after page 2, with a notice in the log.
                    if (pageNumber >= 2)
                    {
                        outputLog.Add($"{logPrefix}➤ EVALUATION VERSION: Limited to 2 pages of {entityUrlPart}");
                        stop = true;
                    }
                }
                catch (System.Exception e)
                {
                    // After a failure, numberExportedOnThisPage stays 0 and the loop ends without
                    // retrying.
                    stop = true;
                    ErrorCounter.Error();
                    string message = string.Format("Entity '{0}' - Page {1} cannot be exported", entityName, pageNumber);
                    outputLog.Add($"⚠ Error: {message}");
                    outputLog.Add($"Exception: {e.Message}");
                }
    
                pageNumber++;
                // Skip grows by the items actually returned, not by the page size, so a short page
                // does not skip items.
                skip += numberExportedOnThisPage;
            }
        }

        /// <summary>
        /// Fetches one page, annotates it, writes its files and returns how many results it held.
        /// </summary>
        private static async Task<long> ExportSinglePageFromSkipPagedChannelSpace(string entityUrlPart, string entityName, string entityExpandFields, JsonExportPath entityJsonExportPath, HtmlExportPath entityHtmlExportPath,
            JsonToHtmlTemplatedConverter templatedConverter,
            RyverApi api, long pageSize, long skip, long pageNumber, long overallCount, string pageFileNameBase,
            string nextPageFileNameBase, string pageDetails, string producerNotice)
        {
            string entityPageJson = await api.GetEntityAsync(entityUrlPart, entityExpandFields, skip, pageSize);
            JObject entityPageObj = JsonWriterAndConverter.DeserializeFromJsonString(entityPageJson, string.Format("Unable to parse json for entity {0} ({1}) - Page {2}", entityName, entityUrlPart, pageNumber));

            // The properties are added before writing so both the JSON and HTML outputs carry
            // them.
            AddEntityProperties(entityPageObj, entityUrlPart, entityName, entityExpandFields, pageDetails, nextPageFileNameBase, overallCount.ToString(), producerNotice);

            JsonWriterAndConverter.WriteSerializedJsonFile(entityPageObj, entityJsonExportPath, pageFileNameBase);

            if ( templatedConverter != null && entityHtmlExportPath != null )
            {
                JsonWriterAndConverter.ConvertJsonToHtml(entityPageObj, entityJsonExportPath, entityHtmlExportPath, pageFileNameBase, templatedConverter);
            }
            // The count is the length of Data.Results from the written page object.
            var pageItemIdsAndCount = SpaceWithItemIdsAndCount.ParseFromObject(entityPageObj);
            long numberExportedOnThisPage = pageItemIdsAndCount.Data.Results.Length;
            return numberExportedOnThisPage;
        }

        private static void AddEntityProperties(JObject entityObj, string entityUrlPart, string name, string entityExpandFields, string pageDetails, string nextPageFileNameBase, string overallCount, string producerNotice)
        {
            entityObj["about"] = producerNotice;
            entityObj["exportTitle"] = "Entity " + name + " (" + entityUrlPart + ")";
            entityObj["expandedFields"] = entityExpandFields;
            entityObj["pageDetails"] = pageDetails;
            entityObj["nextPageFileNameBase"] = nextPageFileNameBase;
            entityObj["overallCount"] = overallCount;
        }

        private static async Task<long> GetOverallCountByRetrievingSingleItemFromSkipPagedEntity(string entityUrlPart, RyverApi api)
        {
            // An empty expand list with skip 0 and one item keeps the request small, since only
            // its count is read.
            string channelSpaceSingleItemJson = await api.GetEntityAsync(entityUrlPart, "", 0, 1);
            SpaceWithCount spaceInfo = SpaceWithCount.ParseFromJson(channelSpaceSingleItemJson);
            return spaceInfo.Data.CountValue;
        }
    }
}

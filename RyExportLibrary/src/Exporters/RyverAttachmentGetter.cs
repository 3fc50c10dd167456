using Newtonsoft.Json.Linq;
using RyExportLibrary.Models;
using System.Collections.Generic;

namespace RyExportLibrary.Exporters
{
    /// <summary>
    /// Downloads the attachments listed in a page and points the page at the local copies.
    /// </summary>
    internal static class RyverAttachmentGetter
    {
        /// <summary>
        /// Looks at the attachments of each result, or of the single item when the page holds one.
        /// An attachment that was not downloaded keeps only its remote url.
        /// </summary>
        internal static void DownloadAttachmentsInRyverResultsAndSetLocalUrl(JObject ryverObj, HtmlExportPath htmlExportPath)
        {
            var data = ryverObj?["d"];
            IEnumerable<JToken> items = data?["results"] as JArray ?? (IEnumerable<JToken>)new[] { data };
            MediaExportPath mediaExportPath = null;
            foreach (var item in items)
            {
                if (!(item?["attachments"]?["results"] is JArray attachments)) continue;
                foreach (var attachment in attachments.Children<JObject>())
                {
                    var url = (string)attachment["url"];
                    if (string.IsNullOrEmpty(url)) continue;
                    mediaExportPath ??= htmlExportPath.MediaChild();
                    var record = AttachmentDownloader.Download(url, mediaExportPath);
                    if (record.HasValue)
                    {
                        attachment["localUrl"] = MediaExportPath.UriForFileRelativeToParent(record.Value.LocalFileName);
                    }
                }
            }
        }
    }
}

/*
 * Builds a model of every attachment record collected so far and passes it, with both export paths
 * and the converter, to JsonWriterAndConverter.WriteJsonAndConvertToHtml. The attachment count is
 * formatted as text in the current culture. The results are the library's live list, not a copy.
 */
using System.Collections.Generic;
using System.Globalization;
using RyExportLibrary.Models;

namespace RyExportLibrary.Helpers;

public class AttachmentsListWriter
{
    public static void WriteAndConvert(JsonExportPath jsonExportPath, HtmlExportPath htmlExportPath, string fileNameBase
        , JsonToHtmlTemplatedConverter attachmentsListConverter, string displayName
        , AttachmentLibrary attachmentLibrary, string producerNotice)
    {
        // The count becomes a string through CultureInfo.CurrentCulture, so its digit formatting
        // follows the machine's culture settings.
        var model = new AttachmentsListModel(producerNotice, displayName, attachmentLibrary.Count.ToString(CultureInfo.CurrentCulture), attachmentLibrary.GetCollection());

        JsonWriterAndConverter.WriteJsonAndConvertToHtml(model, jsonExportPath, htmlExportPath, fileNameBase, attachmentsListConverter);
    }

    public class AttachmentsListModel
    {
        public string About { get; set; }
        public string ExportTitle { get; set; }
        public string OverallCount { get; set; }
        public IEnumerable<AttachmentRecord> Results { get; set; }

        public AttachmentsListModel(string aboutNotice, string displayName, string overallCount, IEnumerable<AttachmentRecord> collection)
        {
            About = aboutNotice;
            // The title is the display name plus a fixed suffix, e.g. "Acme" gives "Acme -
            // Attachments List".
            ExportTitle = displayName + " - Attachments List";
            OverallCount = overallCount;
            Results = collection;
        }
    }
}

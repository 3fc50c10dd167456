/*
 * Keeps one process-wide list of attachment records that the export fills and the attachments list
 * later reads. Lookup scans for a record with the same URL-decoded address and the same path. Add
 * silently drops records once the count passes the cap from ExportLimits. Reset replaces the whole
 * instance.
 */
using RyExportLibrary.Extensions;
using RyExportLibrary.Helpers;
using System;
using System.Collections.Generic;
using System.Net;

namespace RyExportLibrary.Models
{
    public sealed class AttachmentLibrary
    {
        /// <summary>
        /// Reset swaps in a new object instead of clearing this one, so any caller still holding
        /// the old instance keeps the old list.
        /// </summary>
        public static AttachmentLibrary CurrentInstance { get; private set; } = new AttachmentLibrary();
        public static void Reset()
        {
            CurrentInstance = new AttachmentLibrary();
        }

        private IList<AttachmentRecord> attachmentLookup;

        internal int Count { get { return attachmentLookup.Count; } }

        private AttachmentLibrary()
        {
            attachmentLookup = new List<AttachmentRecord>();
        }

        /// <summary>
        /// Finds the record already added for the same decoded URL and path, or null
        /// </summary>
        internal AttachmentRecord? FindExisting(string originalUrl, string pathFromHtmlRoot)
        {
            string originalUrlDecoded = WebUtility.UrlDecode(originalUrl);
            // Linear scan, so each lookup costs time proportional to the number of stored records.
            foreach (var item in attachmentLookup)
            {
                // Comparing decoded forms makes "a%20b" and "a b" match. The same URL under a
                // different path counts as a separate record. Both comparisons are ordinal and
                // case-sensitive.
                if (item.OriginalUrlDecoded.Equals(originalUrlDecoded)
                    && item.PathFromHtmlRoot.Equals(pathFromHtmlRoot))
                    return item;
            }
            return null;
        }

        internal void Add(AttachmentRecord attachmentRecord)
        {
            // The limit char is compared by its numeric value. Because the test is greater-than,
            // adds still succeed while the count equals the limit, so the list stops at limit plus
            // one entries.
            if (attachmentLookup.Count > ExportLimits.AttachmentLimit())
                return;
            attachmentLookup.Add(attachmentRecord);
        }

        internal IEnumerable<AttachmentRecord> GetCollection()
        {
            // Returns the live list, so later Adds show through, and adding while a caller
            // enumerates it throws.
            return attachmentLookup;
        }
    }

    /// <summary>
    /// The decoded URL is computed once at construction, so FindExisting decodes only the incoming
    /// URL and not every stored one.
    /// </summary>
    public struct AttachmentRecord
    {
        public string OriginalUrlDecoded { get; }
        public string OriginalUrl { get; }
        public string LocalFileName { get; }
        public string LocalUrlFromHtmlRoot { get; }
        public string PathFromHtmlRoot { get; }

        public AttachmentRecord(string originalUrl, string localFileName
            , string localUrlFromHtmlRoot
            , string relativeFilePathFromHtmlRoot)
        {
            OriginalUrlDecoded = WebUtility.UrlDecode(originalUrl);
            OriginalUrl = originalUrl;
            LocalFileName = localFileName;
            LocalUrlFromHtmlRoot = localUrlFromHtmlRoot;
            PathFromHtmlRoot = relativeFilePathFromHtmlRoot;
        }
    }
}

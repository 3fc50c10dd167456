/*
 * Turns a remote attachment URL into a locally stored copy and returns a record of it, or null
 * when the URL should stay as it is. Download passes data and file URLs through, reuses a record
 * already held by the shared AttachmentLibrary, and respects the export's attachment limit.
 * Otherwise it fetches the file into the media folder under a name built from the URL's last
 * segment. Successful downloads update run statistics and join the library. Failures are counted
 * and written to an optional static progress log, which must be set with SetProgressOutputLog
 * before it can be seen.
 */
using RyExportLibrary.Models;
using RyExportLibrary.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace RyExportLibrary.Exporters
{
    public static class AttachmentDownloader
    {
        /// <summary>
        /// Stays null until SetProgressOutputLog is called, in which case download errors are still
        /// counted but are written nowhere.
        /// </summary>
        static ProgressOutput progressOutputLog = null;
        public static void SetProgressOutputLog(ProgressOutput progressOutput) =>
            progressOutputLog = progressOutput;

        internal static AttachmentRecord? Download(string originalUrl, MediaExportPath mediaExportPath)
        {
            string urlProtocol = GetUrlProtocol(originalUrl);
            if (urlProtocol.Equals("data"))
            {
                // An embedded image, we leave it as is
                return null;
            }
            else if (urlProtocol.Equals("file"))
            {
                // already a local or relative path.
                return null;
            }

            var attachments = AttachmentLibrary.CurrentInstance;

            // The lookup passes both the URL and the relative path, so a repeated URL for the same
            // target path reuses the earlier file instead of downloading it again.
            var existingAttachment = attachments.FindExisting(originalUrl, mediaExportPath.RelativeFilePath);
            if (existingAttachment.HasValue) return existingAttachment.Value;

            // Once the store holds AttachmentLimit attachments, new URLs are skipped and left unchanged
            // while already stored ones are still reused.
            if (!(attachments.Count < ExportLimits.AttachmentLimit())) return null;

            try
            {
                var record = DownloadAttachment(originalUrl, mediaExportPath);
                attachments.Add(record);
                return record;
            }
            catch (Exception e)
            {
                // Errors raised inside this try are not rethrown; returning null makes callers
                // keep the original URL.
                ErrorCounter.Error();
                progressOutputLog?.Add($"    ⚠ Error when downloading attachment {originalUrl}");
                progressOutputLog?.Add($"      {e.Message}");
                return null;
            }
        }


        static AttachmentRecord DownloadAttachment(string originalUrl, MediaExportPath mediaExportPath)
        {
            string localFilePath = MakeSafeUniqueLocalFilePathFromUrl(originalUrl, mediaExportPath);
            using (var webclient = new WebClient())
            {
                webclient.DownloadFile(originalUrl, localFilePath);
            }

            // The recorded name is read from the path actually written, so it matches the file on
            // disk whatever the path helpers changed.
            string downloadedFileName = Path.GetFileName(localFilePath);
            string localUri = mediaExportPath.UriForFileRelativeToRoot(downloadedFileName);

            // The size is read after DownloadFile returns, so it reflects the bytes on disk.
            RunStatistics.CurrentInstance.AttachmentBytes += FileSystemHelper.GetFileSize(localFilePath);
            RunStatistics.CurrentInstance.Attachments++;

            var record = new AttachmentRecord(originalUrl, downloadedFileName, localUri, mediaExportPath.RelativeFilePath);
            return record;
        }


        static string MakeSafeUniqueLocalFilePathFromUrl(string originalUrl, MediaExportPath mediaExportPath)
        {
            string lastSegmentOfUrl = GetLastSegmentOfUrl(originalUrl);
            string lastSegmentSafeForFileNames = FileSystemHelper.MakeStringSafeForFileName(lastSegmentOfUrl);

            string localFilePath = Path.Combine(mediaExportPath.FilePath, lastSegmentSafeForFileNames);

            string uniqueLocalFilePath = FileSystemHelper.MakeLocalFilePathUnique(localFilePath);
            return uniqueLocalFilePath;
        }


        static string GetUrlProtocol(string originalUrl)
        {
            Uri uri = new Uri(originalUrl);
            return uri.Scheme;
        }

        static string GetLastSegmentOfUrl(string originalUrl)
        {
            Uri uri = new Uri(originalUrl);
            string lastUrlSegment = uri.Segments.Last();
            return WebUtility.UrlDecode(lastUrlSegment);
        }
    }
}

/*
 * Hooks into a Markdig pipeline so that, after each Markdown document is parsed, every image link
 * is passed to AttachmentDownloader. When a local copy results, the link is repointed at that
 * copy. The target folder is held in a static field shared by all instances, so
 * SetAttachmentExportPath must be called before documents are processed.
 */
using RyExportLibrary.Exporters;
using RyExportLibrary.Models;
using Markdig;
using Markdig.Parsers;
using Markdig.Renderers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using System.Linq;

namespace RyExportLibrary.Extensions
{
    class ImageDownloadingMarkdownExtension : IMarkdownExtension
    {
        internal ImageDownloadingMarkdownExtension() { }

        static MediaExportPath _attachmentExportPath;
        internal static void SetAttachmentExportPath(MediaExportPath attachmentExportPath) =>
            _attachmentExportPath = attachmentExportPath;

        public void Setup(MarkdownPipelineBuilder pipeline)
        {
            if (pipeline is null) return;
            // This works on the parsed syntax tree before rendering, so the rendered output uses
            // the rewritten URLs.
            pipeline.DocumentProcessed += Pipeline_DocumentProcessed;
        }

        public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer)
        {
        }

        private void Pipeline_DocumentProcessed(MarkdownDocument document)
        {
            var linkInlines = document.Descendants().OfType<LinkInline>();
            var linkInlinesThatAreImages = linkInlines.Where(x => x.IsImage);

            foreach (var linkInline in linkInlinesThatAreImages)
            {
                string originalReferencedFile = linkInline.Url;
                AttachmentRecord? attachment = AttachmentDownloader.Download(originalReferencedFile, _attachmentExportPath);
                if (attachment.HasValue)
                {
                    // A null result leaves the link untouched. Otherwise the URL becomes a
                    // parent-relative URI built from the stored file name, not the root-relative
                    // one computed in the downloader.
                    linkInline.Url = MediaExportPath.UriForFileRelativeToParent(attachment.Value.LocalFileName);
                }
            }
        }
    }
}

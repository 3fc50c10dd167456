/*
 * Adds the image-downloading extension to a Markdig pipeline builder unless one is already
 * present, then returns the builder for chaining.
 */
using Markdig;

namespace RyExportLibrary.Extensions
{
    static class ImageDownloadingPipelineHelper
    {
        internal static MarkdownPipelineBuilder UseImageDownloadingExtension(this MarkdownPipelineBuilder pipeline)
        {
            var extension = new ImageDownloadingMarkdownExtension();
            pipeline.Extensions.AddIfNotAlready(extension);
            return pipeline;
        }
    }
}

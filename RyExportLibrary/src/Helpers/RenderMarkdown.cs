using Markdig;
using Newtonsoft.Json.Linq;
using RyExportLibrary.Extensions;
using System.Linq;

namespace RyExportLibrary.Helpers
{
    /// <summary>
    /// Renders the Markdown bodies of messages, topics, tasks and comments into HTML for the
    /// pages. The JSON files keep the raw Markdown.
    /// </summary>
    public static class RenderMarkdown
    {
        private static readonly string[] MarkdownPropertyNames = { "body", "comment" };

        private static MarkdownPipeline _pipeline = BuildPipeline(false);

        /// <summary>
        /// Builds this run's pipeline: custom emoji and smileys always, and with attachments the
        /// images are downloaded into the Media folder of the page being written.
        /// </summary>
        public static void Setup(bool exportAttachments)
        {
            _pipeline = BuildPipeline(exportAttachments);
        }

        private static MarkdownPipeline BuildPipeline(bool exportAttachments)
        {
            var builder = new MarkdownPipelineBuilder().UseCustomEmojiAndSmiley();
            if (exportAttachments)
            {
                builder = builder.UseImageDownloadingExtension();
            }
            return builder.Build();
        }

        /// <summary>
        /// Returns a copy of a JSON page in which every "body" and "comment" text has a rendered
        /// "bodyHtml" or "commentHtml" beside it. Anything else is returned as it is.
        /// </summary>
        internal static object AddRenderedMarkdown(object obj)
        {
            if (!(obj is JContainer container)) return obj;
            var copy = (JContainer)container.DeepClone();
            foreach (var property in copy.Descendants().OfType<JProperty>().ToList())
            {
                if (MarkdownPropertyNames.Contains(property.Name) && property.Value.Type == JTokenType.String)
                {
                    property.AddAfterSelf(new JProperty(property.Name + "Html", Markdown.ToHtml((string)property.Value, _pipeline)));
                }
            }
            return copy;
        }
    }
}

/*
 * Loads one Mustache template at construction, from disk or an embedded resource, and renders
 * objects through Stubble into HTML files under an export path. AddJNet lets Stubble read Json.NET
 * objects as render data. Before each render, the converter points
 * ImageDownloadingMarkdownExtension at the target's Media folder and passes the object through
 * RenderMarkdown.AddRenderedMarkdown. A separate static method writes a plain error page without
 * any template.
 */
using RyExportLibrary.Extensions;
using RyExportLibrary.Models;
using Stubble.Core;
using Stubble.Core.Builders;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace RyExportLibrary.Helpers
{
    public class JsonToHtmlTemplatedConverter
    {
        private readonly string template;
        private readonly StubbleVisitorRenderer stubble;
        /// <summary>
        /// The template is read once here and reused for every render by this instance, so a
        /// missing template fails at construction rather than at conversion.
        /// </summary>
        public JsonToHtmlTemplatedConverter(Assembly executingAssembly, string templatePath, string templateFileName, TemplateLocation location)
        {
            template = ReadTemplate(executingAssembly, templatePath, templateFileName, location);
            stubble = (new StubbleBuilder()).Configure(settings => settings.AddJNet()).Build();
        }

        private string ReadTemplate(Assembly executingAssembly, string templatePath, string templateFileName, TemplateLocation location)
        {
            switch (location)
            {
                case TemplateLocation.FileSystem:
                    return ReadTemplateFromFileSystem(templatePath, templateFileName);
                case TemplateLocation.EmbeddedResource:
                    return ReadTemplateFromEmbeddedResource(executingAssembly, templatePath, templateFileName);
                default:
                    // Any enum value other than the two handled locations fails at construction
                    // with the location, path and file name in the message.
                    throw new InvalidOperationException("Unknown template location: " + location.ToString() + ", '" + templatePath + "' - " + templateFileName);
            }
        }

        private string ReadTemplateFromFileSystem(string templatePath, string templateFileName)
        {
            return File.ReadAllText(Path.Combine(templatePath, templateFileName));
        }

        private string ReadTemplateFromEmbeddedResource(Assembly executingAssembly, string templatePath, string templateFileName)
        {
            // Resource names are dot-separated, so trailing dots on the path are trimmed and
            // exactly one dot joins it to the file name, e.g. "App.Templates." and "list.html"
            // give "App.Templates.list.html".
            string resourceName = templatePath.TrimEnd('.') + "." + templateFileName;
            string result = null;

            // GetManifestResourceStream returns null when no resource has this name, and the
            // StreamReader constructor then throws ArgumentNullException.
            using (Stream stream = executingAssembly.GetManifestResourceStream(resourceName))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    result = reader.ReadToEnd();
                }
            }
            return result;
        }

        public string ConvertJsonObjectToHtmlFile(object obj, HtmlExportPath htmlExportPath, string outputFilename)
        {
            // This is static state, so it must be set before Render. It stays pointed at this
            // path's Media folder for later conversions until another call changes it. MediaChild
            // also creates that folder on disk.
            ImageDownloadingMarkdownExtension.SetAttachmentExportPath(htmlExportPath.MediaChild());
            string text = stubble.Render(template, RenderMarkdown.AddRenderedMarkdown(obj));
            // Returns whatever TextFileWriter.WriteTextFile returns for the written file.
            return TextFileWriter.WriteTextFile(htmlExportPath, outputFilename, text);
        }

        internal static string WriteExceptionFile(string channelAndSpaceDisplayName, string title, string message, Exception e,
            HtmlExportPath htmlExportPath, string outputFilename)
        {
            // The 2048 is only an initial capacity; the builder grows as needed.
            var htmlBuilder = new StringBuilder(2048);
            htmlBuilder.Append("<html>");
            htmlBuilder.Append("<head>");
            // Title, name, message and exception text are HTML-encoded, since they can hold remote data.
            htmlBuilder.Append("  <title>" + WebUtility.HtmlEncode(title) + "</title>");
            htmlBuilder.Append("</head>");
            htmlBuilder.Append("<body>");
            htmlBuilder.Append("<h1>" + WebUtility.HtmlEncode(title) + "</h1>");
            htmlBuilder.Append("<p>" + WebUtility.HtmlEncode(channelAndSpaceDisplayName) + "</p>");
            htmlBuilder.Append("<p style=\"color:red\">" + WebUtility.HtmlEncode(message) + "</p>");
            // With a null exception, only the title, display name and message are written;
            // otherwise both the short message and the full ToString text with the stack trace
            // follow.
            if (e != null)
            {
                htmlBuilder.Append("<p>Exception details:</p>");
                htmlBuilder.Append("<p><pre>" + WebUtility.HtmlEncode(e.Message) + "</pre></p>");
                htmlBuilder.Append("<p><pre>" + WebUtility.HtmlEncode(e.ToString()) + "</pre></p>");
            }
            htmlBuilder.Append("</body>");
            htmlBuilder.Append("</html>");
            return TextFileWriter.WriteTextFile(htmlExportPath, outputFilename, htmlBuilder.ToString());
        }
    }
}

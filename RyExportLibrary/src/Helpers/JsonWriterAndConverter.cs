using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RyExportLibrary.Models;
using System;
using System.IO;

namespace RyExportLibrary.Helpers
{
    /// <summary>
    /// Reads the service's JSON, writes it to the json folder and renders it into the html folder.
    /// </summary>
    public static class JsonWriterAndConverter
    {
        /// <summary>
        /// Bad or empty JSON throws an InvalidDataException with the given message, carrying the
        /// parser's error as its inner exception.
        /// </summary>
        public static JObject DeserializeFromJsonString(string json, string errorMessage)
        {
            try
            {
                return JObject.Parse(json);
            }
            catch (Exception e) when (e is JsonException || e is ArgumentNullException)
            {
                throw new InvalidDataException(errorMessage, e);
            }
        }

        public static string WriteSerializedJsonFile(object obj, JsonExportPath jsonExportPath, string fileNameBase)
        {
            string json = JsonConvert.SerializeObject(obj, Formatting.Indented);
            return TextFileWriter.WriteTextFile(jsonExportPath, fileNameBase + ".json", json);
        }

        public static string ConvertJsonToHtml(JObject obj, JsonExportPath jsonExportPath, HtmlExportPath htmlExportPath, string fileNameBase,
            JsonToHtmlTemplatedConverter converter)
        {
            return converter.ConvertJsonObjectToHtmlFile(obj, htmlExportPath, fileNameBase + ".html");
        }

        public static string WriteJsonAndConvertToHtml(object obj, JsonExportPath jsonExportPath, HtmlExportPath htmlExportPath, string fileNameBase,
            JsonToHtmlTemplatedConverter converter)
        {
            WriteSerializedJsonFile(obj, jsonExportPath, fileNameBase);
            return converter.ConvertJsonObjectToHtmlFile(obj, htmlExportPath, fileNameBase + ".html");
        }

        /// <summary>
        /// Writes _ERROR_&lt;fileNameBase&gt;.html in place of the page that failed. A warning is
        /// counted as an error; a failure that is not a warning is left to the caller to decide.
        /// </summary>
        public static string WriteExceptionFile(string channelAndSpaceDisplayName, string title, string message, Exception e,
            HtmlExportPath htmlExportPath, string fileNameBase, ProgressOutput progressOutput,
            bool isWarning = true, bool appendLog = true)
        {
            if (isWarning)
            {
                ErrorCounter.Error();
            }
            if (appendLog)
            {
                progressOutput.Add((isWarning ? "⚠ " : "") + message);
                if (e != null)
                {
                    progressOutput.Add("  " + e.Message);
                }
            }
            return JsonToHtmlTemplatedConverter.WriteExceptionFile(channelAndSpaceDisplayName, title, message, e,
                htmlExportPath, "_ERROR_" + fileNameBase + ".html");
        }
    }
}

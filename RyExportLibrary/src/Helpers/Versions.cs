/*
 * Reports version information in two forms: the application's own version and the versions of four
 * libraries it uses. The library list is built by one shared method and rendered either as
 * indented log lines through ProgressOutput or as HTML list items appended to a StringBuilder. The
 * application version strings get " EVAL" appended in both the full and the short form.
 */
using Markdig;
using Newtonsoft.Json;
using RyExportLibrary.Models;
using Stubble.Core.Builders;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Text;

namespace RyExportLibrary.Helpers
{
    public static class Versions
    {
        public static void LogThirdPartyAssemblyNamesAndVersions(ProgressOutput progressOutputLog)
        {
            var assemblyNamesAndVersions = GetThirdPartyAssemblyNamesAndVersions();
            // The blank line separates this section from earlier log output.
            progressOutputLog.AddBlankLine();
            progressOutputLog.Add("Third party libraries:");
            foreach (var item in assemblyNamesAndVersions)
            {
                progressOutputLog.Add("  " + item);
            }
        }

        public static void AppendThirdPartyLibrariesHtml(StringBuilder html)
        {
            var assemblyNamesAndVersions = GetThirdPartyAssemblyNamesAndVersions();
            html.Append("<h2>Third party libraries</h2>");
            html.Append("<ul>");
            foreach (var item in assemblyNamesAndVersions)
            {
                html.Append("  <li>" + item + "</li>");
            }
            html.Append("</ul>");
        }

        public static string GetFullVersion(Assembly executingAssembly)
        {
            var appDescription = executingAssembly.GetName().Version.ToString();
            appDescription += " EVAL";
            return appDescription;
        }

        public static string GetMajorMinorVersion(Assembly executingAssembly)
        {
            var appDescription = executingAssembly.GetName().Version.ToString(2);
            appDescription += " EVAL";
            return appDescription;
        }

        private static List<string> GetThirdPartyAssemblyNamesAndVersions()
        {
            // The capacity matches the four entries added below, and the order of the adds sets
            // the order in both the log and the HTML.
            var list = new List<string>(4);
            list.Add(GetAssemblyNameAndVersion(typeof(JsonConvert)));           // Newtonsoft.Json
            list.Add(GetAssemblyNameAndVersion(typeof(StubbleBuilder)));        // Stubble.Core
            list.Add(GetAssemblyNameAndVersion(typeof(Markdown)));              // Markdig
            list.Add(GetAssemblyNameAndVersion(typeof(WebClient)));             // System.Net
            return list;

        }

        /// <summary>
        /// Locating an assembly through one of its types avoids loading it by name.
        /// </summary>
        private static string GetAssemblyNameAndVersion(System.Type aTypeInTheAssembly)
        {
            return aTypeInTheAssembly.Assembly.GetName().Name + ", version " + aTypeInTheAssembly.Assembly.GetName().Version.ToString(3);
        }
    }
}

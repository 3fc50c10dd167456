using RyExportLibrary.Models;
using System.IO;
using System.Text;

namespace RyExportLibrary.Helpers
{
    /// <summary>
    /// Helper class to write a text file
    /// </summary>
    public static class TextFileWriter
    {
        /// <summary>
        /// Write a text file.
        /// </summary>
        /// <param name="exportPath">export path</param>
        /// <param name="unsafeFileName">file name which may need to be safe-ified</param>
        /// <param name="contents">text to write</param>
        /// <returns>full resulting file name</returns>
        public static string WriteTextFile(ExportPath exportPath, string unsafeFileName, string contents)
        {
            // The name is made safe before combining, so separators in it cannot move the file out
            // of the export folder.
            var safeFileName = FileSystemHelper.MakeStringSafeForFileName(unsafeFileName);
            var folder = exportPath.FilePath;
            var fullFileName = Path.Combine(folder, safeFileName);

            // Any existing file with the same name is overwritten. Content is written as UTF-8.
            File.WriteAllText(fullFileName, contents, Encoding.UTF8);

            // Callers get the combined path, which may differ from the name they passed in.
            return fullFileName;
        }
    }
}

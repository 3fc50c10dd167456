/*
 * Thin wrappers over System.IO for zipping a folder, opening a file with its associated program,
 * sanitising names, finding the Documents folder, reading file sizes and creating directories. It
 * also picks a free path by appending _2, _3 and so on to the file name.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace RyExportLibrary.Helpers
{
    public static class FileSystemHelper
    {
        public static void CreateZipOfFolder(string zipFilePath, string folderPath)
        {
            // ZipFile.CreateFromDirectory throws if a file already exists at zipFilePath.
            ZipFile.CreateFromDirectory(folderPath, zipFilePath);
        }

        public static void OpenFileInSystemViewer(string filePath)
        {
            try
            {
                // Any failure to launch a viewer is swallowed, so the caller never sees an
                // exception from here.
                System.Diagnostics.Process.Start(filePath);
            }
            catch // nothing you can do, not that important
            {
            }
        }

        public static string MakeStringSafeForFileName(string str)
        {
            // Each character outside letters, digits, underscore, percent, space, parentheses, dot
            // and hyphen becomes an underscore, so the length is unchanged, e.g. "a/b:c" gives
            // "a_b_c".
            return Regex.Replace(str, @"[^a-zA-Z0-9_% )(.-]", "_");
        }

        public static string GetMyDocumentsPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        public static long GetFileSize(string filePath)
        {
            return (new FileInfo(filePath)).Length;
        }

        /// <summary>
        /// Example: if report.html exists, it tries report_2.html, then report_3.html, until one is
        /// free. Each suffix is built from the original path, so names never stack like report_2_3.
        /// </summary>
        public static string MakeLocalFilePathUnique(string localFullPath)
        {
            string path = localFullPath;
            int i = 2;
            while (FileExists(path))
            {
                path = AppendNumberToFileNameBase(localFullPath, i);
                i++;
            }
            return path;
        }

        public static void CreateDirectories(string filePath)
        {
            Directory.CreateDirectory(filePath);
        }

        private static string AppendNumberToFileNameBase(string localFilePath, int i)
        {
            // Holds the directory portion from GetDirectoryName. The name is rebuilt from
            // directory, base name, underscore, number and extension.
            string localFilePathWithoutExtension = Path.GetDirectoryName(localFilePath);
            string justTheFileNameBase = Path.GetFileNameWithoutExtension(localFilePath);
            string extension = Path.GetExtension(localFilePath);
            return Path.Combine(localFilePathWithoutExtension, justTheFileNameBase + "_" + i + extension);
        }

        private static bool FileExists(string fullPath)
        {
            return File.Exists(fullPath);
        }
    }
}

/*
 * Models export folders as a root file path plus parallel relative file and URL paths. A child
 * extends both paths, and creating any path, root or child, creates its directory on disk at once.
 * HtmlExportPath and JsonExportPath add typed root and child factories, and MediaExportPath names
 * the fixed Media subfolder and builds URLs relative to its parent.
 */
using RyExportLibrary.Helpers;
using System;
using System.IO;

namespace RyExportLibrary.Models
{
    public class HtmlExportPath : ExportPath
    {
        public static HtmlExportPath CreateRootExportPath(string rootFilePath)
        {
            // A root has empty relative parts, so its FilePath equals rootFilePath and its URLs
            // are bare encoded file names.
            return (new HtmlExportPath()).Init<HtmlExportPath>(rootFilePath, string.Empty, string.Empty);
        }

        public HtmlExportPath Child(string directoryName)
        {
            return this.Child<HtmlExportPath>(directoryName);
        }
    }

    public class JsonExportPath : ExportPath
    {
        public static JsonExportPath CreateRootExportPath(string rootFilePath)
        {
            return (new JsonExportPath()).Init<JsonExportPath>(rootFilePath, string.Empty, string.Empty);
        }

        public JsonExportPath Child(string directoryName)
        {
            return this.Child<JsonExportPath>(directoryName);
        }
    }

    public class MediaExportPath : ExportPath
    {
        public const string MediaDirectoryName = "Media";
        public static string UriForFileRelativeToParent(string localFileName)
        {
            // Example: "my pic.png" gives "Media/my%20pic.png".
            return MediaDirectoryName + "/" + UrlEncode(localFileName);
        }
    }

    public class ExportPath
    {
        private string _rootFilePath;
        private string _relativeFilePath;
        private string _relativeUrlPath;
        public string RelativeFilePath { get { return _relativeFilePath; } }
        public string FilePath
        {
            get
            {
                return Path.Combine(_rootFilePath, _relativeFilePath);
            }
        }

        public MediaExportPath MediaChild()
        {
            return this.Child<MediaExportPath>(MediaExportPath.MediaDirectoryName);
        }

        public T Child<T>(string directoryName) where T : ExportPath, new()
        {
            // Null, empty and whitespace-only names are rejected before any directory is created.
            if (string.IsNullOrWhiteSpace(directoryName))
            {
                throw new ArgumentException("When creating a child export path the directory name cannot be empty");
            }
            // The file path keeps the raw name while the URL path uses the escaped one, so "My
            // Docs" becomes folder My Docs but URL segment My%20Docs/.
            string relativeFilePath = MakeChildRelativeFilePath(directoryName);
            string childDirectoryNameEncoded = UrlEncode(directoryName);
            string relativeUrlPath = MakeChildRelativeUrlPath(childDirectoryNameEncoded);
            // The new() constraint lets it build the concrete subtype, and Init fills that
            // instance with the root and the extended relative paths.
            return new T().Init<T>(_rootFilePath, relativeFilePath, relativeUrlPath);
        }

        protected T Init<T>(string rootFilePath, string relativeFilePath, string relativeUrlPath)
            where T : ExportPath
        {
            _rootFilePath = rootFilePath;
            _relativeFilePath = relativeFilePath;
            _relativeUrlPath = relativeUrlPath;
            // Directory.CreateDirectory also creates missing parent folders and does nothing if
            // the folder already exists.
            FileSystemHelper.CreateDirectories(FilePath);

            // "as" yields null if this object is not a T; each shown caller creates a T before
            // calling Init, so the types match.
            return this as T;
        }

        public string UriForFileRelativeToRoot(string localFileName)
        {
            // Example: for a child "Team A" of a root and file "x.png", this gives
            // "Team%20A/x.png".
            return _relativeUrlPath + UrlEncode(localFileName);
        }

        public override string ToString()
        {
            return FilePath;
        }

        private string MakeChildRelativeUrlPath(string childDirectoryName)
        {
            // The slash is added only when missing, so each child segment ends in exactly one
            // slash and segments concatenate directly.
            var uriWithTrailingSlash = MakeUriWithTrailingSlashFromDirectory(childDirectoryName);
            if (string.IsNullOrWhiteSpace(_relativeUrlPath))
            {
                return uriWithTrailingSlash;
            }
            else
            {
                return _relativeUrlPath + uriWithTrailingSlash;
            }
        }

        private static string MakeUriWithTrailingSlashFromDirectory(string childDirectoryName)
        {
            string value = childDirectoryName;
            value = value.Trim();
            value = value.Replace('\\', '/');
            if (!value.EndsWith("/"))
            {
                value = value + "/";
            }
            return value;
        }

        private string MakeChildRelativeFilePath(string childDirectoryName)
        {
            if (string.IsNullOrWhiteSpace(_relativeFilePath))
            {
                return childDirectoryName;
            }
            else
            {
                // Uses the platform's directory separator, while the URL path always uses forward
                // slashes.
                return _relativeFilePath + Path.DirectorySeparatorChar + childDirectoryName;
            }
        }

        protected static string UrlEncode(string s)
        {
            // EscapeDataString escapes spaces as %20 and "/" as %2F, so a name containing a slash
            // stays a single URL segment.
            return Uri.EscapeDataString(s);
        }
    }
}

/*
 * Two places a template can come from: file system or embedded resource.
 */
namespace RyExportLibrary.Models
{
    public enum TemplateLocation { FileSystem, EmbeddedResource }
}

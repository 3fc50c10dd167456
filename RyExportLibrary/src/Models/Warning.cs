/*
 * Immutable holder for one warning message, set once in the constructor.
 */
namespace RyExportLibrary.Models
{
    class Warning
    {
        internal string Message { get; }
        internal Warning(string message)
        {
            Message = message;
        }
    }
}

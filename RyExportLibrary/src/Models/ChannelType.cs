/*
 * Three channel kinds a value can name: team, forum or user.
 */
namespace RyExportLibrary.Models
{
    public enum ChannelType
    {
        Team,
        Forum,
        User,
    }
}

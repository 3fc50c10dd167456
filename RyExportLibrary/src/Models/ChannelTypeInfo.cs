/*
 * Maps each ChannelType to a display word: title-case singular from one method, lowercase plural
 * from the other, e.g. Team gives "Team" and "teams". Any other value gives "Unknown Channel Type"
 * from both.
 */
using System;

namespace RyExportLibrary.Models
{
    public class ChannelTypeInfo
    {
        public static string ChannelTypeTitleCase(ChannelType channelType)
        {
            if (channelType == ChannelType.Forum)
                return "Forum";
            else if (channelType == ChannelType.Team)
                return "Team";
            else if (channelType == ChannelType.User)
                return "User";
            else
                return "Unknown Channel Type";
        }

        public static string ChannelTypePlural(ChannelType channelType)
        {
            if (channelType == ChannelType.Forum)
                return "forums";
            else if (channelType == ChannelType.Team)
                return "teams";
            else if (channelType == ChannelType.User)
                return "users";
            else
                return "Unknown Channel Type";
        }
    }
}

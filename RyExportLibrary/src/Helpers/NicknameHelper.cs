using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace RyExportLibrary.Helpers
{
    /// <summary>
    /// Adds "uniqueNickname" to the channels and users of the info response. The exporters use it
    /// as a folder name and in file names, so it is safe for file names and unique in its list.
    /// </summary>
    public static class NicknameHelper
    {
        private const string UniqueNicknameKey = "uniqueNickname";

        public static void AddUniqueChannelNicknames(JObject ryverInfo)
        {
            AddUniqueNicknames(ryverInfo?["d"]?["teams"] as JArray, "nickname");
            AddUniqueNicknames(ryverInfo?["d"]?["forums"] as JArray, "nickname");
        }

        public static void AddUniqueUserNicknames(JObject ryverInfo)
        {
            AddUniqueNicknames(ryverInfo?["d"]?["users"] as JArray, "username");
            if (ryverInfo?["d"]?["me"] is JObject me)
            {
                me[UniqueNicknameKey] = MakeSafeNickname(me, "username");
            }
        }

        /// <summary>
        /// A name already taken by an earlier entry, ignoring case, gets "_&lt;id&gt;" added.
        /// </summary>
        private static void AddUniqueNicknames(JArray entries, string nicknameKey)
        {
            if (entries == null) return;
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries.Children<JObject>())
            {
                string nickname = MakeSafeNickname(entry, nicknameKey);
                if (taken.Contains(nickname))
                {
                    nickname = FileSystemHelper.MakeStringSafeForFileName(nickname + "_" + (string)entry["id"]);
                }
                taken.Add(nickname);
                entry[UniqueNicknameKey] = nickname;
            }
        }

        /// <summary>
        /// The nickname, else the descriptor, else the id, made safe for file names.
        /// </summary>
        private static string MakeSafeNickname(JObject entry, string nicknameKey)
        {
            string nickname = (string)entry[nicknameKey];
            if (string.IsNullOrWhiteSpace(nickname))
            {
                nickname = (string)entry["descriptor"];
            }
            if (string.IsNullOrWhiteSpace(nickname))
            {
                nickname = (string)entry["id"];
            }
            return FileSystemHelper.MakeStringSafeForFileName(nickname ?? string.Empty);
        }
    }
}

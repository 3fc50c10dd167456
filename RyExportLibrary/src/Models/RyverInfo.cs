/*
 * Json.NET target types for the organisation info response, whose payload sits under "d" and holds
 * app preferences, the current user, teams, forums and users. Json.NET matches other property
 * names case-insensitively by default, so only names that differ carry JsonProperty. Channel adds
 * helpers that describe and test its enabled tab list.
 */
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RyExportLibrary.Models;

public class RyverInfo
{
    public static RyverInfo? ParseFromObject(JObject fullRyverInfo)
    {
        // Must be given a non-null JObject. Fields absent from the JSON leave properties at their
        // defaults.
        return fullRyverInfo.ToObject<RyverInfo>();
    }

    [JsonProperty(PropertyName = "d")]
    public RyverData Data { get; set; }
}

public class RyverData
{
    public App App { get; set; }
    public MeData Me { get; set; }
    public Channel[] Teams { get; set; }
    public Channel[] Forums { get; set; }
    public User[] Users { get; set; }
}

public class App
{
    public Prefs Prefs { get; set; }
}

public class Prefs
{
    /// <summary>
    /// The key contains dots, so Json.NET matches it as one literal property name, not as a nested
    /// path.
    /// </summary>
    [JsonProperty(PropertyName = "ryver.app.displayName")]
    public string OrganisationDisplayName { get; set; }
}

public class MeData
{
    public long Id { get; set; }
    public string UserName { get; set; }
    public string Descriptor { get; set; }
    public string UniqueNickname { get; set; }
    public string Description { get; set; }
    public string EmailAddress { get; set; }
}

public class User
{
    public long Id { get; set; }
    public bool Active { get; set; }
    public string Username { get; set; }
    public string Descriptor { get; set; }
    public string UniqueNickname { get; set; }
    public string Description { get; set; }
    public string AvatarUrl { get; set; }
}

public class Channel
{
    public long Id { get; set; }
    public string Nickname { get; set; }
    public string UniqueNickname { get; set; }
    public string Descriptor { get; set; }
    public string Description { get; set; }

    public string[] Tabs { get; set; }
    public string TabsReadableFormat
    {
        get
        {
            // A null tab list means no restriction: it is shown as "All", and TabEnabled reports
            // every tab as enabled.
            if (Tabs == null)
            {
                return "All";
            }
            else
            {
                return string.Join(", ", Tabs);
            }
        }
    }

    public bool TabEnabled(string tabName)
    {
        if (Tabs is null) return true;
        // The query is lowercased before an exact Contains, so only stored tab names in lowercase
        // can match, e.g. "Tasks" matches a stored "tasks" but not a stored "Tasks".
        return Tabs.Contains(tabName.ToLower());
    }
}

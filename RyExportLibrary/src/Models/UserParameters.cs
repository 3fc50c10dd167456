/*
 * Holds export options and login settings, raising PropertyChanged for the auth modes,
 * organisation name and cookies. Setting CurlRequest parses a pasted curl command: it normalises
 * quotes and escaped percent signs, then takes the organisation from the text between the URL
 * scheme and ".ryver.com/" and the value of the Cookie header. The organisation's words are then
 * capitalised. IsValid runs its checks in a fixed order and returns the first failure message, or
 * null when all pass.
 */
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;

namespace RyExportLibrary.Models;

public class UserParameters : INotifyPropertyChanged
{
    // Which data to export
    public bool ExportTeams { get; set; } = true;
    public bool ExportForums { get; set; } = true;
    public bool ExportComments { get; set; } = true;
    public bool ExportEntities { get; set; } = false;
    public bool ExportAttachments { get; set; } = false;
    public bool ExportPersonalData { get; set; } = false;
    public bool RequestZip { get; set; } = false;
    public string UserName { get; set; } = string.Empty;

    private string _organisationName;
    public SecureString Password { get; set; }
    private bool _authWithUserName = true;
    public bool AuthWithUserName
    {
        get { return _authWithUserName; }
        set
        {
            _authWithUserName = value;
            OnPropertyChanged(nameof(AuthWithUserName));
        }
    }

    private bool _authWithCookies = false;
    public bool AuthWithCookies
    {
        get { return _authWithCookies; }
        set
        {
            _authWithCookies = value;
            OnPropertyChanged(nameof(AuthWithCookies));
        }
    }

    public string OrganisationName
    {
        get { return _organisationName; }
        set
        {
            _organisationName = value;
            OnPropertyChanged(nameof(OrganisationName));
        }
    }

    private string _cookies;
    public string Cookies
    {
        get { return _cookies; }
        set
        {
            _cookies = value;
            OnPropertyChanged(nameof(Cookies));
        }
    }

    private string _curlRequest;
    public string CurlRequest
    {
        get { return _curlRequest; }
        set { SetCurlRequest(value); }
    }

    private void SetCurlRequest(string value)
    {
        // The raw text is kept as typed; only the local copy is normalised. A null value throws at
        // the Contains call below.
        _curlRequest = value;
        // a request quoted with single quotes is converted to use double quotes
        if (value.Contains("curl '"))
            value = value.Replace('\'', '"');
        // retain the percentage
        value = value.Replace("\"%\"", "%");
        value = value.Replace("^%^", "%");
        OrganisationName = UppercaseFirstLetters(GetOrganisationName(value));
        // The value starts right after "Cookie:", so a leading space is usually kept. It is null
        // when the command has no such header.
        Cookies = GetCookieHeader(value);
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private static string GetCookieHeader(string value)
    {
        // Matches only a header written as -H "Cookie: ...", and the value ends at the next double
        // quote.
        return StringBetween(value, "-H \"Cookie:", "\"");
    }

    private static string GetOrganisationName(string value)
    {
        // Requires a double quote straight after curl and a space, so single-quoted commands match
        // only after the earlier quote replacement.
        return StringBetween(value, "curl \"https://", ".ryver.com/");
    }

    /// <summary>
    /// The first failing check wins, so both-or-neither auth mode errors hide any missing field.
    /// Each message ends in a space so messages can be joined.
    /// </summary>
    public string ?IsValid()
    {
        if (AuthWithCookies && AuthWithUserName)
        {
            return "Both authentication methods are selected. ";
        }
        if (!AuthWithCookies && !AuthWithUserName)
        {
            return "Authentication method has not been specified. ";
        }
        if (string.IsNullOrWhiteSpace(OrganisationName))
        {
            return "Ryver organisation name has not been provided. ";
        }
        if (AuthWithCookies)
        {
            if (string.IsNullOrWhiteSpace(Cookies))
            {
                return "Cookies have not been provided. ";
            }
        }
        if (AuthWithUserName)
        {
            if (string.IsNullOrWhiteSpace(UserName))
            {
                return "User name has not been provided. ";
            }
            // Reads only the SecureString's length, never its content; a null password counts as
            // empty.
            if ((Password?.Length ?? 0) == 0)
            {
                return "Password has not been provided. ";
            }
        }
        // Personal data excludes teams, forums and entities; the comment and attachment flags do
        // not affect this check.
        if (ExportPersonalData && ((ExportTeams || ExportForums) || ExportEntities))
        {
            return "Personal data should not be exported at the same time as shared data. ";
        }
        return null;
    }

    // normally we would be case insensitive, but the result has to be presented a certain, way
    // space title case might give you the wrong result, such as FooBar becoming Foobar
    private static string UppercaseFirstLetters(string text)
    {
        // Example: "foo bar-baz" gives "Foo Bar-Baz". Letters after another letter keep their
        // case, so existing capitals stay.
        var value = new StringBuilder(text);
        char lastChar = ' ';
        for (int i = 0; i < value.Length; i++)
        {
            char thisChar = value[i];
            // lastChar starts as a space so a leading letter is capitalised, and digits count as
            // non-letters, so "2go" gives "2Go".
            if (char.IsLetter(thisChar) && !char.IsLetter(lastChar))
            {
                value[i] = char.ToUpper(thisChar, CultureInfo.CurrentCulture);
            }
            lastChar = thisChar;
        }
        return value.ToString();
    }

    private static string StringBetween(string value, string before, string after)
    {
        if (value == null)
            return null;
        if (before == null)
            return null;
        if (after == null)
            return null;
        try
        {
            // IndexOf(string) compares using the current culture and finds the first occurrence
            // only. The end marker is searched only in the text after the start marker.
            int startIndex = value.IndexOf(before);
            if (startIndex < 0)
                return null;
            string valueAfterStart = value.Substring(startIndex + before.Length);
            int endIndex = valueAfterStart.IndexOf(after);
            if (endIndex < 0)
                return null;
            string valueBetweenStartAndEnd = valueAfterStart.Substring(0, endIndex);

            return valueBetweenStartAndEnd;
        }
        catch
        {
            // Any exception during extraction yields null, the same result as a missing marker.
            return null;
        }
    }
}

/*
 * Checks UserParameters validation and the parsing of a pasted curl request. Validation reports
 * one problem at a time, in a fixed order, and a valid object gives null. The curl request fills
 * in both the organisation name and the cookies.
 */
using System.Net;
using RyExportLibrary.Models;
using Xunit;

namespace RyExportLibrary.Tests
{
    public class UserParametersTests
    {
        [Fact]
        public void IsValidNamesTheFirstProblemInOrder()
        {
            // With only AuthWithCookies set, IsValid already reports both methods, so
            // AuthWithUserName defaults to true.
            var p = new UserParameters { AuthWithCookies = true };
            Assert.Equal("Both authentication methods are selected. ", p.IsValid());
            p.AuthWithUserName = false;
            p.AuthWithCookies = false;
            Assert.Equal("Authentication method has not been specified. ", p.IsValid());
            p.AuthWithUserName = true;
            Assert.Equal("Ryver organisation name has not been provided. ", p.IsValid());
            p.OrganisationName = "acme";
            Assert.Equal("User name has not been provided. ", p.IsValid());
            p.UserName = "jdoe";
            Assert.Equal("Password has not been provided. ", p.IsValid());
            p.Password = new NetworkCredential("", "secret").SecurePassword;
            // Null means no problem was found.
            Assert.Null(p.IsValid());
            p.ExportPersonalData = true;
            // The personal-data check comes only after all credentials pass.
            Assert.Equal("Personal data should not be exported at the same time as shared data. ", p.IsValid());
            p.AuthWithUserName = false;
            p.AuthWithCookies = true;
            // Switching to cookies checks the cookies instead of the user name and password.
            Assert.Equal("Cookies have not been provided. ", p.IsValid());
        }

        [Fact]
        public void APastedCurlRequestGivesTheOrganisationAndTheCookies()
        {
            var p = new UserParameters
            {
                CurlRequest = "curl 'https://my-org.ryver.com/api/1/odata.svc/Ryver.Info()' -H 'Accept: */*' -H 'Cookie: a=1; b=x\"%\"y' --compressed"
            };

            // The organisation comes from the subdomain, capitalised on each hyphen part, so
            // "my-org" gives "My-Org". The cookies keep the space after "Cookie:", and the quoted
            // "%" becomes a plain %.
            Assert.Equal("My-Org", p.OrganisationName);
            Assert.Equal(" a=1; b=x%y", p.Cookies);

            // In the caret-escaped form, ^% becomes %, so "s=1^%^2" gives "s=1%2".
            p.CurlRequest = "curl \"https://acme.ryver.com/\" -H \"Cookie: s=1^%^2\"";
            Assert.Equal("Acme", p.OrganisationName);
            Assert.Equal(" s=1%2", p.Cookies);
        }
    }
}

// Stand-in for the Stubble.Extensions.JsonNet package, which is not served here. It lets Stubble
// render Newtonsoft.Json's JObject, JArray and JValue: values are looked up by key, arrays are
// lists, and empty or false values are falsy. Written from what JsonToHtmlTemplatedConverter needs.
using System;
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using Stubble.Core.Settings;

namespace Stubble.Core.Builders
{
    public static class JsonNetSettingsExtensions
    {
        public static RendererSettingsBuilder AddJNet(this RendererSettingsBuilder settings)
        {
            settings.AddSectionBlacklistType(typeof(JObject));
            settings.AddValueGetter(typeof(JObject), (value, key, ignoreCase) =>
            {
                var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                return Unwrap(((JObject)value).GetValue(key, comparison));
            });
            settings.AddEnumerationConversion(typeof(JArray), value => ((JArray)value).Select(Unwrap));
            settings.AddTruthyCheck<JArray>(array => array.Count > 0);
            settings.AddTruthyCheck<JValue>(jValue => IsTruthy(jValue.Value));
            return settings;
        }

        /// <summary>
        /// A JValue becomes its plain value, so text renders and false, null and "" are falsy.
        /// </summary>
        private static object Unwrap(JToken token)
        {
            return token is JValue jValue ? jValue.Value : token;
        }

        private static bool IsTruthy(object value)
        {
            switch (value)
            {
                case null: return false;
                case bool b: return b;
                case string s: return s.Length > 0;
                default: return true;
            }
        }
    }
}

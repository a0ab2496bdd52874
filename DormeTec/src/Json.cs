/*
 * Typed readers over dictionaries produced by JavaScriptSerializer; each one turns a missing or
 * unusable entry into a default value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace DormeTec
{
    static class Json
    {
        public static string Str(Dictionary<string, object> o, string key)
        {
            object v;
            // Missing keys and null values give ""; other values are converted with the invariant
            // culture, so 1.5 becomes "1.5" and true becomes "True".
            return o.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        public static int Int(Dictionary<string, object> o, string key, int fallback)
        {
            int v;
            // Parses the string form, so a fractional value such as 2.5 fails and returns
            // fallback.
            return int.TryParse(Str(o, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        public static long Long(Dictionary<string, object> o, string key)
        {
            long v;
            return long.TryParse(Str(o, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        public static Dictionary<string, object> Dict(Dictionary<string, object> o, string key)
        {
            object v;
            // Returns null when the key is missing or its value is not a JSON object.
            return o.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }

        public static DateTime? Date(Dictionary<string, object> o, string key)
        {
            DateTimeOffset d;
            // A string without an offset is taken as UTC. The result is a UTC DateTime, or null
            // when the entry is absent or unparsable.
            return DateTimeOffset.TryParse(Str(o, key), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out d)
                ? d.UtcDateTime : (DateTime?)null;
        }
    }
}

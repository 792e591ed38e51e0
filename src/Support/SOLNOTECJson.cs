/*
 * Reads JSON values as numbers and text, whatever JSON type the service sent them in.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Lenient readers of JSON values.
    /// </summary>
    public static class SOLNOTECJson
    {
        /// <summary>
        /// A value as a number, or null where it holds none.
        /// </summary>
        /// <param name="token">The value.</param>
        /// <param name="strict">Only JSON numbers count; otherwise numeric text and booleans (1 or 0) count too.</param>
        public static double? number(JToken token, bool strict)
        {
            JValue value = token as JValue;
            if (value == null || value.Value == null)
            {
                return null;
            }
            switch (value.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    return Convert.ToDouble(value.Value, CultureInfo.InvariantCulture);
                case JTokenType.Boolean:
                    return strict ? null : ((bool)value ? 1d : 0d);
                case JTokenType.String:
                    double parsed;
                    return !strict && double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                        ? parsed : null;
            }
            return null;
        }

        /// <summary>
        /// A value as text, or the fallback where it holds none.
        /// </summary>
        /// <param name="token">The value.</param>
        /// <param name="fallback">What a missing value, a JSON null, an object or an array gives.</param>
        /// <param name="trim">Trims white space off the text.</param>
        public static string text(JToken token, string fallback, bool trim)
        {
            JValue value = token as JValue;
            if (value == null || value.Value == null)
            {
                return fallback;
            }
            string s;
            switch (value.Type)
            {
                case JTokenType.Date:
                    // a date the parser recognised goes back to its round-trip form
                    s = value.Value is DateTimeOffset
                        ? ((DateTimeOffset)value.Value).ToString("o", CultureInfo.InvariantCulture)
                        : ((DateTime)value.Value).ToString("o", CultureInfo.InvariantCulture);
                    break;
                case JTokenType.Boolean:
                    s = (bool)value ? "true" : "false";
                    break;
                default:
                    s = Convert.ToString(value.Value, CultureInfo.InvariantCulture);
                    break;
            }
            return trim ? s.Trim() : s;
        }
    }
}

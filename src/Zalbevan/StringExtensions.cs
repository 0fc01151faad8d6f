/*
 * String helpers that compare ordinally and ignore case, so results don't depend on the current
 * culture.
 */
namespace Zalbevan
{
    using System;

    public static class StringExtensions
    {
        public static Boolean EqualsNoCase(this String value, String other)
        {
            return String.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        public static Boolean ContainsNoCase(this String value, String part)
        {
            // value must not be null, and an empty part always matches.
            return value.Contains(part, StringComparison.OrdinalIgnoreCase);
        }

        public static Boolean IsNullOrEmpty(this String value)
        {
            return String.IsNullOrEmpty(value);
        }
    }
}

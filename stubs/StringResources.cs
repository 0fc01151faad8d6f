// Stand-in for the program's hidden string table: it is not decoded, so Lookup gives the
// number as text, and the menu shows those numbers where hidden texts stand.
using System;
using System.Globalization;

internal static class StringResources
{
    public static String Lookup(Int32 id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}

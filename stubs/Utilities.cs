// A plain stand-in for SharePoint's utilities that src/ calls.
using System;
using System.Globalization;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime value) => value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string value) => HttpUtility.HtmlEncode(value);
    }
}

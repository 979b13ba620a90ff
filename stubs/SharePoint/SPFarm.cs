// Stands in for SharePoint (Microsoft.SharePoint.dll): the farm, as the version of SharePoint stood in for.
using System;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        private static readonly SPFarm local = new SPFarm();

        public static SPFarm Local
        {
            get { return local; }
        }

        // SharePoint Server 2016
        public Version BuildVersion
        {
            get { return new Version(16, 0, 4351, 1000); }
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPEncode
    {
        public static string HtmlEncode(string keyword)
        {
            return System.Web.HttpUtility.HtmlEncode(keyword);
        }
    }
}

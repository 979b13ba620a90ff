// Stands in for SharePoint (Microsoft.SharePoint.dll): the site, its web, user, groups and property bag
// that BrideRel reads. The site's state is plain in-memory state, set up from the application's
// appSettings (SPStandIn.*) at first use, or by a test's own code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Security.Principal;
using System.Web;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        private readonly SPWeb web = new SPWeb();

        // one per request, kept in HttpContext.Items
        public static SPContext Current
        {
            get
            {
                SPContext context = (SPContext)HttpContext.Current.Items[typeof(SPContext)];
                if (context == null)
                {
                    context = new SPContext();
                    HttpContext.Current.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }

        public SPWeb Web
        {
            get { return web; }
        }
    }

    public class SPWeb
    {
        // the web's property bag: appSettings "SPStandIn.Property.<name>"
        private static readonly Hashtable properties = new Hashtable();
        // the site groups: appSettings "SPStandIn.Group.<name>" = "<ID>|<login>;<login>"
        private static readonly Dictionary<string, SPGroup> groups = new Dictionary<string, SPGroup>(StringComparer.OrdinalIgnoreCase);

        static SPWeb()
        {
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                string value = ConfigurationManager.AppSettings[key];
                if (key.StartsWith("SPStandIn.Property."))
                {
                    properties[key.Substring(19)] = value;
                }
                else if (key.StartsWith("SPStandIn.Group."))
                {
                    string[] parts = value.Split('|');
                    groups[key.Substring(16)] = new SPGroup(int.Parse(parts[0]), parts.Length > 1 ? parts[1].Split(';') : new string[0]);
                }
            }
        }

        public string Url
        {
            get
            {
                HttpRequest request = HttpContext.Current.Request;
                return request.Url.GetLeftPart(UriPartial.Authority) + ServerRelativeUrl.TrimEnd('/');
            }
        }

        public string ServerRelativeUrl
        {
            get { return HttpContext.Current.Request.ApplicationPath; }
        }

        public SPSite Site
        {
            get { return new SPSite(ServerRelativeUrl); }
        }

        public SPUser CurrentUser
        {
            get { return new SPUser(HttpContext.Current.User.Identity.Name); }
        }

        public Hashtable AllProperties
        {
            // The bag is one static table shared by every SPWeb and request, filled once from
            // appSettings, and changes to it stay in memory only, unlike SharePoint, which keeps a
            // bag for each web in its database.
            get { return properties; }
        }

        public IDictionary<string, SPGroup> SiteGroups
        {
            get { return groups; }
        }

        public bool IsCurrentUserMemberOfGroup(int groupId)
        {
            foreach (SPGroup group in groups.Values)
            {
                if (group.ID == groupId) return group.Members.Contains(CurrentUser.LoginName);
            }
            return false;
        }

        // appSettings "SPStandIn.Language", the web's LCID (1033 where none is set)
        public uint Language
        {
            get { return uint.Parse(ConfigurationManager.AppSettings["SPStandIn.Language"] ?? "1033"); }
        }

        public CultureInfo Locale
        {
            get { return new CultureInfo((int)Language); }
        }
    }

    public class SPSite
    {
        private readonly string serverRelativeUrl;

        public SPSite(string serverRelativeUrl)
        {
            this.serverRelativeUrl = serverRelativeUrl;
        }

        public string ServerRelativeUrl
        {
            get { return serverRelativeUrl; }
        }
    }

    public class SPUser
    {
        private readonly string loginName;

        public SPUser(string loginName)
        {
            this.loginName = loginName;
        }

        public string LoginName
        {
            get { return loginName; }
        }

        // appSettings "SPStandIn.User.<login>" = the user's ID
        public int ID
        {
            get { return int.Parse(ConfigurationManager.AppSettings["SPStandIn.User." + loginName]); }
        }
    }

    public class SPGroup
    {
        private readonly int id;
        private readonly List<string> members;

        public SPGroup(int id, IEnumerable<string> members)
        {
            this.id = id;
            this.members = new List<string>(members);
        }

        public int ID
        {
            get { return id; }
        }

        public List<string> Members
        {
            get { return members; }
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            // The code runs under the caller's own identity here, while SharePoint runs it as the
            // application pool's account.
            secureCode();
        }
    }

    // Stands in for the host's Windows sign-in: every request is signed in as the login that
    // appSettings "SPStandIn.SignIn" names.
    public class SPSignInModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += delegate
            {
                string login = ConfigurationManager.AppSettings["SPStandIn.SignIn"];
                if (!string.IsNullOrEmpty(login)) application.Context.User = new GenericPrincipal(new GenericIdentity(login, "Windows"), new string[0]);
            };
        }

        public void Dispose()
        {
        }
    }
}

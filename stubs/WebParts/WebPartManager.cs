// Stands in for ASP.NET's WebPartManager, which Mono's System.Web lacks: the control on the page
// that tells parts the display mode and, as SharePoint's personalization store does, keeps the
// personalizable values that each part asked it to keep and gives them back on the next request.
using System.Collections.Generic;
using System.Reflection;

namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartManager : Control
    {
        public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode("Browse");
        public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode("Edit");

        // kept values by page and part ID, for the application's lifetime
        private static readonly Dictionary<string, Dictionary<PropertyInfo, object>> store = new Dictionary<string, Dictionary<PropertyInfo, object>>();

        /// <summary>
        /// Here any mode is stored as set, whereas ASP.NET's WebPartManager throws
        /// ArgumentException for a display mode the page does not support.
        /// </summary>
        private WebPartDisplayMode displayMode = BrowseDisplayMode;

        public WebPartDisplayMode DisplayMode
        {
            get { return displayMode; }
            set { displayMode = value; }
        }

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return (WebPartManager)page.Items[typeof(WebPartManager)];
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // A second manager on the same page silently replaces the first here, whereas
            // ASP.NET's WebPartManager throws InvalidOperationException.
            Page.Items[typeof(WebPartManager)] = this;
            Page.InitComplete += delegate { Restore(Page); };
        }

        private void Restore(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                WebPart part = control as WebPart;
                Dictionary<PropertyInfo, object> values;
                lock (store)
                {
                    if (part != null && store.TryGetValue(Key(part), out values))
                    {
                        foreach (KeyValuePair<PropertyInfo, object> value in values) value.Key.SetValue(part, value.Value, null);
                    }
                }
                Restore(control);
            }
        }

        internal void Keep(WebPart part)
        {
            Dictionary<PropertyInfo, object> values = new Dictionary<PropertyInfo, object>();
            foreach (PropertyInfo property in part.GetType().GetProperties())
            {
                if (property.CanWrite && property.IsDefined(typeof(PersonalizableAttribute), true)) values[property] = property.GetValue(part, null);
            }
            lock (store)
            {
                store[Key(part)] = values;
            }
        }

        private string Key(WebPart part)
        {
            return Page.AppRelativeVirtualPath + "|" + part.ID;
        }
    }

    /// <summary>
    /// Here this is concrete with a public constructor, whereas ASP.NET's WebPartDisplayMode is
    /// abstract.
    /// </summary>
    public class WebPartDisplayMode
    {
        private readonly string name;

        public WebPartDisplayMode(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionConsumerAttribute : Attribute
    {
        public ConnectionConsumerAttribute(string displayName, string id)
        {
            DisplayName = displayName;
            ID = id;
        }

        public string DisplayName { get; private set; }

        public string ID { get; private set; }

        public bool AllowsMultipleConnections { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionProviderAttribute : Attribute
    {
        public ConnectionProviderAttribute(string displayName, string id)
        {
            DisplayName = displayName;
            ID = id;
        }

        public string DisplayName { get; private set; }

        public string ID { get; private set; }

        public bool AllowsMultipleConnections { get; set; }
    }
}

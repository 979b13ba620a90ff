// Stands in for ASP.NET's WebPart where Mono's falls short: Mono's WebPart throws
// NotImplementedException from Direction and SetPersonalizationDirty, and has no CreateEditorParts.
extern alias MonoWeb;
using System.Web.UI.WebControls;

namespace System.Web.UI.WebControls.WebParts
{
    public class WebPart : MonoWeb::System.Web.UI.WebControls.WebParts.WebPart
    {
        private ContentDirection direction;

        public override ContentDirection Direction
        {
            get { return direction; }
            set { direction = value; }
        }

        // asks the page's manager to keep the part's [Personalizable] property values
        protected new void SetPersonalizationDirty()
        {
            // Keeps values now; ASP.NET saves them at request end.
            WebPartManager manager = WebPartManager.GetCurrentWebPartManager(Page);
            if (manager != null) manager.Keep(this);
        }

        public virtual EditorPartCollection CreateEditorParts()
        {
            return EditorPartCollection.Empty;
        }
    }
}

using System;
using System.Web.UI;

namespace BrideRel
{
    /// <summary>
    /// Editor part with no editable fields. It only writes product and version text into the tool
    /// pane.
    /// </summary>
    public class MyEditor: System.Web.UI.WebControls.WebParts.EditorPart
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            String suppressCopyright=  System.Configuration.ConfigurationSettings.AppSettings["AE_SuppressCopyright"];
            if (suppressCopyright!="1")
            {
                writer.Write("ALTEVEL SQL Query Viewer Web Part<br>&copy; 2025 <a href='http://www.contoso.example/sharepoint' title='Contoso Labs Sharepoint Homepage'>CONTOSO LABS</a><br>");
            }
            writer.Write("<span style='color:gray'>Version " + ZALRERA.version + "</span>");
            if (suppressCopyright!="1")
            {
                writer.Write("&nbsp;<a href='http://www.contoso.example/apps/page.asp?Q=5753' target=_blank>(Details..)</a>");
            }
            return;
        }
       
        public override void SyncChanges()
        {
            return;
        }

        /// <summary>
        /// Returning true reports success to the editor zone. Nothing is saved because this part
        /// holds no fields.
        /// </summary>
        public override bool ApplyChanges()
        {
            return true;
        }
    }
}

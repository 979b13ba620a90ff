namespace BrideRel
{
    using System;
    using System.Collections;
    using System.Data.SqlClient;
    using System.Data.Common;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebPartPages;

    public partial class ZALRERA : System.Web.UI.WebControls.WebParts.WebPart, ITransformableFilterValues, IWebPartRow
    {
        // HTTP runtime calls this event to allow paging in the GridView control.

        protected void gv_PageIndexChanging(Object sender,

            GridViewPageEventArgs e)
        {
            if (trace)
            {
                traceLog += "<li>PageIndexChanging";

            }
            gridView.PageIndex = e.NewPageIndex;
            gridView.PageSize = pageSize;
        }
        public override EditorPartCollection CreateEditorParts()
        {

            ArrayList ParartArrayList = new ArrayList();

            MyEditor ce = new MyEditor();
            ce.ID = this.ID + "_editorPart";
            ParartArrayList.Add(ce);

            return new EditorPartCollection(ParartArrayList);

        }
        private void Export_Click(Object sender, System.EventArgs e)
        {
            if (trace)
            {
                traceLog += "<li>Export";
            }
            ExportClicked = true;

        }
    }
}

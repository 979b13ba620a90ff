/*
 * Handles connection, grid and toolbar events for a SharePoint web part that shows data in a
 * GridView. A filter provider connects through SetConsumerFilterConnection, which keeps the
 * provider and declares the parameters it can consume. The sorting, paging and export handlers
 * only record the user's choice in ViewState and in fields such as sortExp, sortDir and
 * ExportClicked. gv_RowCreated uses AddMergedCells to place an extra grouped header row above the
 * grid's own header. When trace is on, each handler appends an HTML list item to traceLog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Security.Permissions;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Serialization;


namespace BrideRel
{
    public partial class ZALRERA : System.Web.UI.WebControls.WebParts.WebPart, ITransformableFilterValues, IWebPartRow
    {
    /// <summary>
    /// Several providers may connect, so each one is added to filterProviders. When the provider is
    /// not null, it is also given FilterNumber parameters that accept a single value, multiple
    /// values or the all value.
    /// </summary>
    [ConnectionConsumer("Filter Values", "ZALRERAFilterValuesProvider", AllowsMultipleConnections = true)]
    public void SetConsumerFilterConnection(IFilterValues filterProvider)
    {
        if (trace)
        {
            traceLog += "<li>Set Consumer Filter Connection, Set Consumer Parameters (IFilterValues).";
        }
        
        filterProviders.Add(filterProvider);

        if (filterProvider != null)
        {
            List<ConsumerParameter> list = new List<ConsumerParameter>();
            for (int c = 1; c <= FilterNumber; c++)
            {
                // Parameter names are the prefix followed by the index in braces, so a prefix of P
                // with FilterNumber 2 gives "P{1}" and "P{2}".
                list.Add(new ConsumerParameter(FilterNamePrefix + "{" + c + "}", ConsumerParameterCapabilities.SupportsSingleValue | ConsumerParameterCapabilities.SupportsMultipleValues | ConsumerParameterCapabilities.SupportsAllValue));
            }
            filterProvider.SetConsumerParameters(new ReadOnlyCollection<ConsumerParameter>(list));
        }
    }



        /// <summary>
        /// Clicking the column that is already sorted flips the direction, and any other column
        /// starts ascending. For example, if ViewState holds Name/asc, clicking Name gives desc and
        /// clicking Date gives asc. ViewState keeps the choice across postbacks.
        /// </summary>
        private void gv_Sorting(object sender, GridViewSortEventArgs e)
        {

          if (trace)
          {
            traceLog += "<li>sorting: " + e.SortExpression;
          }

            try
            {

                string strOldSortCol = "";

                if (this.ViewState["SortExpression"] != null)
                    strOldSortCol = this.ViewState["SortExpression"].ToString();

                string strOldSortDir = "asc";

                if (this.ViewState["SortDirection"] != null)
                    strOldSortDir = this.ViewState["SortDirection"].ToString();

                string strSortDir = "asc";

                if (e.SortExpression == strOldSortCol)
                    strSortDir = (strOldSortDir == "asc") ? "desc" : "asc";

                if (trace)
                {
                    traceLog += "/" + strSortDir;
                }            

                this.ViewState["SortExpression"] = e.SortExpression;
                this.ViewState["SortDirection"] = strSortDir;

                sortExp = e.SortExpression;
                sortDir = strSortDir;

            }
            catch (Exception ex)
            {
                // Errors are shown through LicenseText rather than thrown.
                LicenseText += "<br>Sort Error: " + ex.Message;
            }            
        }


        /// <summary>
        /// Each call creates a new cell, sets its text and column span, centres it and appends it
        /// to the given row.
        /// </summary>
        protected void AddMergedCells(GridViewRow objgridviewrow, TableCell objtablecell, int colspan, string celltext, string backcolor)
        {
            //Create a table cell
            objtablecell = new TableCell();
            
            //Set Merged Celltext
            objtablecell.Text = celltext;

            //Set columnspan so as to merge cell
            objtablecell.ColumnSpan = colspan;
            //Apply CSS for header (if defined)
            if (!String.IsNullOrEmpty(headerCSS))
            {
              // headerCSS goes in as a raw style attribute, and the background colour is then
              // added through Style.
              objtablecell.Attributes.Add("style", headerCSS);
            }

            //Set Backcolor & Horizontal Alignment property
            objtablecell.Style.Add("background-color", backcolor);
                        
            objtablecell.HorizontalAlign = HorizontalAlign.Center;
            //Add the created table cell to Gridviewrow object
            objgridviewrow.Cells.Add(objtablecell);
        }


        protected void gv_RowCreated(Object sender, GridViewRowEventArgs e)
        {
            //Make sure that it is a header row
            if (e.Row.RowType == DataControlRowType.Header)
            {

              // headerGrp holds semicolon-separated entries of the form name:span/colour. For
              // example, "Sales:2/yellow;Total" gives a yellow Sales cell two columns wide and a
              // silver Total cell one column wide.
              if (!String.IsNullOrEmpty(headerGrp))
              {

                //Get a reference to Gridview
                GridView grid = (GridView)sender;

                //Create a Datacontrol Header Row
                GridViewRow objgridviewrow = new GridViewRow(1, 0, DataControlRowType.Header, DataControlRowState.Insert);

                //Create a table cell
                TableCell objtablecell = new TableCell();

                //Get column names, colspan, backcolor array's
                string[] scolumnnames = headerGrp.Split(';');


                foreach (string col in scolumnnames)
                {
                    string colname = col;
                    string backcolor = "silver";
                    int colspan = 1;

                    // The colour is split off before the span, so the colour must come last. A
                    // separator in first position (idx 0) is not treated as a separator.
                    int idx = colname.IndexOf("/");

                    if (idx > 0)
                    {
                        backcolor = colname.Substring(idx + 1);
                        colname = colname.Substring(0, idx);
                    }

                    idx = colname.IndexOf(":");

                    if (idx > 0)
                    {
                        // A span that is not numeric makes int.Parse throw a FormatException, and
                        // this method does not catch it.
                        colspan = int.Parse(colname.Substring(idx + 1));
                        colname = colname.Substring(0, idx);
                    }

                    AddMergedCells(objgridviewrow, objtablecell, colspan, colname, backcolor);

                }
                //Add the newly created row to the header controls of Grid
                grid.Controls[0].Controls.AddAt(0, objgridviewrow);
              }
            }
        }

        // HTTP runtime calls this event to allow paging in the GridView control.

        protected void gv_PageIndexChanging(Object sender,

            GridViewPageEventArgs e)
        {
            if (trace)
            {
                traceLog += "<li>PageIndexChanging";

            }
            gridView.PageIndex = e.NewPageIndex;
            // The page size is applied again from the pageSize field along with the new index.
            gridView.PageSize = pageSize;
        }
        /// <summary>
        /// Supplies one MyEditor, whose ID is built from this part's ID so that each instance gets
        /// its own editor.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {

            ArrayList editorParts = new ArrayList();

            MyEditor ce = new MyEditor();
            ce.ID = this.ID + "_editorPart";
            editorParts.Add(ce);

            return new EditorPartCollection(editorParts);

        }
        private void Export_Click(Object sender, System.EventArgs e)
        {
            if (trace)
            {
                traceLog += "<li>Export";
            }
            // The handler only sets the ExportClicked flag.
            ExportClicked = true;

        }

    }
}

/*
 * Formats a GridView row by row as it is data-bound, using one handler that branches on the row
 * type. Header, data and footer rows each rewrite alignment, width, visibility, text and inline
 * style. The rules come from parallel configuration lists on the class, each matching a column by
 * name or by zero-based position to a value at the same index: ColWidthColumns/ColWidthSize,
 * ColSumNames/ColSumValue/ColSumGroupValue, ColCustomNames/ColCustomNamesAlias,
 * XformColumns/XformExpress and ColFormatMoreNames/ColFormatMoreValue. GridView raises the event
 * for the header first, then for each data row in order, then for the footer. The data-row pass
 * builds up state that later calls read: running sums, the current group key and count, and
 * rowValues. Errors inside the handler are mostly caught and appended as HTML fragments to
 * LicenseText or traceLog.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Net.Mail;
using System.Security.Principal;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
namespace BrideRel
{
    public partial class ZALRERA : System.Web.UI.WebControls.WebParts.WebPart, ITransformableFilterValues, IWebPartRow
    {
        /// <summary>
        /// Only header and data rows are handled unconditionally, and both branches return early.
        /// The footer branch runs only when totalColumns is non-empty, so pager, separator and
        /// empty-data rows, and footers without totals, pass through unchanged.
        /// </summary>
        protected void gv_RowDataBound(Object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.Header)
            {  // Column Header
                // colCount is the number of rendered header cells, which may differ from
                // dt.Columns.Count. It bounds the right-align test below.
                int colCount = e.Row.Cells.Count;
                // Trace lines are HTML list items appended to the shared traceLog string. Every
                // trace statement in this handler adds to that one buffer.
                if (trace) traceLog += "<li>Nbr. columns=" + dt.Columns.Count + "|" + colCount;
                foreach (TableCell tc in e.Row.Cells)
                {
                    // A header cell that holds controls is treated as a sortable header whose
                    // first control is a LinkButton. Its text and style are changed in place, so
                    // the sort postback GridView wired to it stays intact.
                    if (tc.HasControls())
                    {
                        LinkButton lb = (LinkButton)tc.Controls[0];
                        if (lb != null)
                        {
                            string currentText = lb.Text;
                            if (trace) traceLog += "<li>Header Name=" + currentText;
                            // The &#166; entity inside a header name marks a line break. For
                            // example, "Qty&#166;Ordered" renders as "Qty", a break, then
                            // "Ordered".
                            if (currentText.Contains("&#166;"))
                            {
                                lb.Text = currentText.Replace("&#166;", "<br>");
                            }
                            // The header style goes onto the link as well as onto the cell
                            // (below), so the link text uses it instead of the default link
                            // styling.
                            if (!string.IsNullOrEmpty(headerCSS))
                            {
                                lb.Attributes.Add("style", headerCSS);
                            }
                        }
                    }
                }
                // Header cells are indexed by the same position as the dt columns, so the handler
                // relies on the grid's cells lining up with dt's columns one to one.
                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    if (trace)
                    {
                        traceLog += "<li>Column Name='" + dt.Columns[c].ColumnName + "';" + dt.Columns[c].DataType;
                    }
                    try
                    {
                        // Non-string columns other than the one named "Edit" are right-aligned,
                        // like numeric data. Otherwise headersLeftAlign forces left alignment. Any
                        // exception from indexing a cell is caught below, so the header loop goes
                        // on.
                        if (c < colCount && dt.Columns[c].DataType != typeof(string) && dt.Columns[c].ColumnName != "Edit")
                        {
                            e.Row.Cells[c].HorizontalAlign = HorizontalAlign.Right;
                        }
                        else if (headersLeftAlign)
                        {
                            e.Row.Cells[c].HorizontalAlign = HorizontalAlign.Left;
                        }
                    }
                    catch (System.Exception ex1)
                    {
                        // Errors go into LicenseText as HTML fragments, with the stack trace added
                        // to traceLog.
                        LicenseText += "<br>RowHeader Error: " + ex1.Message;
                        traceLog += "<li>RowHeader Error: " + ex1.StackTrace;
                    }
                    // style collects the inline CSS for this header cell. It is written once at
                    // the end of the loop body, after width, version and headerCSS parts are
                    // added.
                    string style = "";
                    // A ColWidthColumns entry can hold a column's position as text ("3" for the
                    // fourth column) instead of its name. When both forms exist, the positional
                    // match decides which index is read.
                    bool colWidthByNumber = ColWidthColumns.Contains(c.ToString());
                    // Centering is applied before the width prefix is read, so a "<" or ">" prefix
                    // in the width spec can still override it for this column.
                    if (centerHeaders) e.Row.Cells[c].HorizontalAlign = HorizontalAlign.Center;
                    if (ColWidthColumns.Contains(dt.Columns[c].ColumnName) || colWidthByNumber)
                    {
                        int i = 0;
                        string bold = "";
                        bool centered = false;
                        // ColWidthSize is parallel to ColWidthColumns: the entry at the same index
                        // is this column's width spec, as a string.
                        if (colWidthByNumber) i = ColWidthColumns.IndexOf(c.ToString());
                        else i = ColWidthColumns.IndexOf(dt.Columns[c].ColumnName);
                        string width = (string)ColWidthSize[i];
                        if (trace) traceLog += "|Column Width=" + width;
                        // A spec of exactly "0" hides the header cell. The data-row and footer
                        // branches hide matching cells the same way, which keeps the columns
                        // aligned.
                        if (width == "0")
                        {
                            e.Row.Cells[c].Visible = false;
                        }
                        // A width spec may start with an alignment prefix: "<>" centers, "<"
                        // left-aligns and ">" right-aligns, and the rest is the width. "<>" must
                        // be tested first because it also starts with "<". For example, "<>120"
                        // centers the cell and leaves "120".
                        if (width.StartsWith("<>"))
                        {
                            e.Row.Cells[c].HorizontalAlign = HorizontalAlign.Center;
                            width = width.Substring(2);
                            centered = true;
                        }
                        else if (width.StartsWith("<"))
                        {
                            e.Row.Cells[c].HorizontalAlign = HorizontalAlign.Left;
                            width = width.Substring(1);
                        }
                        else if (width.StartsWith(">"))
                        {
                            e.Row.Cells[c].HorizontalAlign = HorizontalAlign.Right;
                            width = width.Substring(1);
                        }
                        // After the prefix is removed, "0" hides the cell again, so ">0" also
                        // hides it. A bare number becomes pixels and a value ending in % is kept
                        // as is: "120" gives "width:120px;" and "<25%" gives "width:25%;".
                        if (!string.IsNullOrEmpty(width))
                        {
                            if (width == "0")
                            {
                                e.Row.Cells[c].Visible = false;
                            }
                            else
                            if (!width.EndsWith("%"))
                                style = "width:" + width + "px;";
                            else
                                style = "width:" + width + ";";
                            // Centering from "<>" is also written into the inline style. This lets
                            // it survive alongside any headerCSS appended later to the same style
                            // attribute.
                            if (centered) style += "text-align:center;";
                        }
                    }
                    // With useGrouping on, column 0 holds the group key, which is shown in the
                    // inserted group rows instead, so its cell is hidden. With showOnlyCheck on, a
                    // column stays visible only if showOnlyColumns contains its name followed by
                    // ";".
                    if ((useGrouping && c == 0) || (showOnlyCheck && !showOnlyColumns.Contains(dt.Columns[c].ColumnName+";")))
                    {
                        e.Row.Cells[c].Visible = false;
                    }
                    // ColCustomNamesAlias holds, at the same index, the display title that
                    // replaces this column's header text.
                    if (ColCustomNames.Contains(dt.Columns[c].ColumnName))
                    {
                        int i = ColCustomNames.IndexOf(dt.Columns[c].ColumnName);
                        if (trace) traceLog += "<li>Custom Column Name=" + e.Row.Cells[c].Text;

                        // Setting the cell's Text replaces its LinkButton, so the sort link is
                        // rebuilt by hand. It is a __doPostBack to the grid with "Sort$" plus the
                        // column name, the same argument form GridView uses for sorting. The
                        // matching PostBackOptions are collected in poSortLinks.
                        if (_AllowSorting)
                        {
                            string hcss = "";
                            if (!string.IsNullOrEmpty(headerCSS))
                            {
                                hcss = " style='" +headerCSS + "'";
                            }
                            e.Row.Cells[c].Text = "<a" + hcss + " href=\"javascript:__doPostBack('" + gvClientId + "','Sort$" + dt.Columns[c].ColumnName + "')\">" + (string)ColCustomNamesAlias[i] + "</a>";
                            PostBackOptions pbo = new PostBackOptions(gridView, "Sort$" + dt.Columns[c].ColumnName, string.Empty, false, true, false, true, false, string.Empty);
                            poSortLinks.Add(pbo);
                        }
                        else
                        {
                            e.Row.Cells[c].Text = (string)ColCustomNamesAlias[i];
                        }
                    }
                    // When SPVersion is above 14, normal font weight is placed at the front of the
                    // style. Anything appended later, such as headerCSS, comes after it in the
                    // same attribute and can override it.
                    if (SPVersion > 14)
                    {
                        style = "font-weight:normal;" + style;
                    }
                    if (!string.IsNullOrEmpty(headerCSS))
                    {
                        style += headerCSS;
                    }
                    if (style.Length > 0) e.Row.Cells[c].Attributes.Add("style", style);
                }
                if (trace) traceLog += "<li>Header processed OK";

                // Header work ends here. None of the data-row logic below applies to the header
                // row.
                return;
            }

            else if (e.Row.RowType == DataControlRowType.DataRow)
            {
                if (trace) traceLog += "<br><li><b>Row="+e.Row.DataItemIndex+"</b>";
                // Top vertical alignment keeps multi-line cells, such as those with newlines
                // turned into <br>, from centering their neighbours vertically.
                e.Row.VerticalAlign = VerticalAlign.Top;
                // Before any cell is rewritten, rowValues captures every cell's bound text for
                // this row. Later placeholder substitution ({Column}, {n}, addnewpopup params,
                // newflag, template) therefore reads the original values, not the already
                // formatted ones. The rowValues array must have at least as many slots as the row
                // has cells.
                for (int c = 0; c < e.Row.Cells.Count; c++)
                {
                    rowValues[c] = e.Row.Cells[c].Text;
                    if (fullTrace) traceLog += "|" + rowValues[c];
                }
                for (int c = 0; c < e.Row.Cells.Count; c++)
                {
                    // Data cells reuse the header's width spec. "0" hides the cell. An explicit
                    // width is written only when showHeader is false, because otherwise the header
                    // cells carry the widths. The alignment prefixes are trimmed, so "<>120"
                    // becomes "width:120px;".
                    bool colWidthByNumber = ColWidthColumns.Contains(c.ToString());
                    if (ColWidthColumns.Contains(dt.Columns[c].ColumnName) || colWidthByNumber)
                    {
                        int i = 0;
                        if (colWidthByNumber) i = ColWidthColumns.IndexOf(c.ToString());
                        else i = ColWidthColumns.IndexOf(dt.Columns[c].ColumnName);
                        string width = (string)ColWidthSize[i];
                        if (width == "0")
                        {
                            e.Row.Cells[c].Visible = false;
                        }
                        else
                        if (!showHeader)
                        {
                            width = width.TrimStart('<', '>');
                            e.Row.Cells[c].Attributes.Add("style", "width:" + width + (width.EndsWith("%") ? ";" : "px;"));
                        }
                    }
                    // Hiding is repeated with the same rule as the header, so visible data cells
                    // stay under their headers.
                    if ((useGrouping && c == 0) || (showOnlyCheck && !showOnlyColumns.Contains(dt.Columns[c].ColumnName + ";")))
                    {
                        e.Row.Cells[c].Visible = false;
                    }
                    // ecell is the cell's bound text as GridView rendered it. Throughout this
                    // handler, "&nbsp;" is treated as the marker for an empty cell.
                    String ecell = e.Row.Cells[c].Text;
                    if (fullTrace) traceLog += "=" + ecell;

                    // With grouping on, column 0's value is the group key, kept across rows in
                    // groupValue, and the sentinel value means no group yet. When useGrouping is
                    // off, the first row seeds groupValue with its own key, so no switch happens
                    // on the first row. When useGrouping is on, the sentinel stays, so the first
                    // row triggers a switch and gets a group header, but no subtotal.
                    if (c==0 && grouping) // Group By
                    {
                        // Group Subtotals
                        if (groupValue == "AeGvNiente" && !useGrouping) groupValue = ecell;

                        // A key different from the previous row's closes the previous group. Its
                        // subtotal row is emitted first, then the new group's header row.
                        if (groupValue != ecell)
                        {
                            if (groupValue != "AeGvNiente" && ColSumGroupValue.Count>0)
                            {
                                // The current row is already the table's last row at this point,
                                // so AddAt(Count - 1) puts each inserted row directly above it.
                                Table tb = e.Row.Parent as Table;
                                if (tb!=null)
                                {
                                    GridViewRow gridviewrow1 = new GridViewRow(-1, -1, DataControlRowType.DataRow, DataControlRowState.Normal);
                                    // The subtotal row starts at column 1, skipping the group key
                                    // column. Columns whose width spec is "0" get no cell, so the
                                    // subtotal cells line up with the visible cells.
                                    for (int ce=1; ce < dt.Columns.Count; ce++)
                                    {
                                        if (ColWidthColumns.Contains(dt.Columns[ce].ColumnName))
                                        {
                                            int i = ColWidthColumns.IndexOf(dt.Columns[ce].ColumnName);
                                            string width = (string)ColWidthSize[i];
                                            if (width == "0")
                                            {
                                                continue;
                                            }
                                        }

                                        TableCell tc = new TableCell();
                                        // Sum columns, matched by name or by position, get the
                                        // group's accumulated value formatted with subTotalFormat.
                                        // For example, "N2" turns 1234.5 into "1,234.50" under
                                        // en-US. All other columns get an empty cell.
                                        bool colSumByNumberGroup = ColSumNames.Contains(ce.ToString());
                                        if (ColSumNames.Contains(dt.Columns[ce].ColumnName) || colSumByNumberGroup)
                                        {
                                            int i = 0;
                                            if (colSumByNumberGroup) i = ColSumNames.IndexOf(ce.ToString());
                                            else i = ColSumNames.IndexOf(dt.Columns[ce].ColumnName);
                                            decimal decsum = Convert.ToDecimal(ColSumGroupValue[i]);

                                            HtmlGenericControl cspan = new HtmlGenericControl("span");
                                            cspan.InnerHtml = string.Format("{0:" + subTotalFormat + "}", decsum);
                                            tc.HorizontalAlign = HorizontalAlign.Right;
                                            tc.Attributes.Add("style", subTotalStyle);
                                            tc.Controls.Add(cspan);
                                        }
                                        gridviewrow1.Cells.Add(tc);
                                    }
                                    tb.Rows.AddAt(tb.Rows.Count - 1, gridviewrow1); // add total for the group
                                    // After the subtotal is emitted, the per-group accumulators
                                    // are zeroed so the next group starts from nothing.
                                    // ColSumValue, the grand-total accumulator, is not touched.
                                    for (int ce=0;ce<ColSumGroupValue.Count;ce++) // clear totals for the group, next streak
                                    {
                                        if (trace) traceLog+="|clear "+Convert.ToDecimal(ColSumGroupValue[ce]);
                                        ColSumGroupValue[ce] = 0;
                                    }
                                }
                            }

                            // groupCount goes up on every key change and drives the alternating
                            // background below.
                            groupValue = ecell;
                            groupCount++;
                            if (trace) traceLog += "<br>- group switched:" + ecell;

                            // The group header is a single cell spanning all dt columns that shows
                            // the key HTML-decoded, since ecell holds encoded text. It is inserted
                            // after the subtotal, so the order is subtotal, header, then the
                            // current row.
                            if (useGrouping)
                            {
                                Table tb = e.Row.Parent as Table;
                                if (tb!=null)
                                {
                                    GridViewRow gridviewrow1 = new GridViewRow(-1, -1, DataControlRowType.DataRow, DataControlRowState.Normal);
                                    TableCell tc = new TableCell();
                                    tc.ColumnSpan = dt.Columns.Count;
                                    tc.Width = Unit.Percentage(100);
                                    tc.Attributes.Add("style", groupStyle);

                                    HtmlGenericControl cspan = new HtmlGenericControl("span");
                                    cspan.InnerHtml = HttpUtility.HtmlDecode(groupValue);
                                    tc.Controls.Add(cspan);

                                    gridviewrow1.Cells.Add(tc);
                                    tb.Rows.AddAt(tb.Rows.Count - 1, gridviewrow1);
                                }

                            }
                        }
                        // Rows of odd-numbered groups get alternateRowColor, so every row in a
                        // group shares one shade. ColorTranslator.FromHtml accepts forms such as
                        // "#EEEEEE" or a named colour.
                        if (groupCount % 2 != 0)
                        {
                            e.Row.BackColor = ColorTranslator.FromHtml(alternateRowColor);
                        }
                    }
                                

                    // Sum columns add each non-empty value to both the grand-total and the group
                    // accumulator at the column's index. For example, cells "10" and "2.5" raise
                    // ColSumValue[i] by 12.5. Text that Convert.ToDecimal cannot read is reported
                    // to LicenseText and left out of the sums.
                    bool colSumByNumber = ColSumNames.Contains(c.ToString());
                    if (ColSumNames.Contains(dt.Columns[c].ColumnName) || colSumByNumber)
                    {
                        if (!string.IsNullOrEmpty(ecell) && ecell != "&nbsp;")
                        {
                            try
                            {
                                int i = 0;
                                if (colSumByNumber) i = ColSumNames.IndexOf(c.ToString());
                                else i = ColSumNames.IndexOf(dt.Columns[c].ColumnName);
                                decimal decval = Convert.ToDecimal(ecell);
                                decimal decsum = Convert.ToDecimal(ColSumValue[i]);

                                ColSumValue[i] = decsum + decval;

                                decimal decsumg = Convert.ToDecimal(ColSumGroupValue[i]);
                                ColSumGroupValue[i] = decsumg + decval;

                            }
                            catch (System.Exception e2)
                            {
                                LicenseText += "<br>Column Total Error for " + dt.Columns[c].ColumnName+";" + e2.Message;
                            }
                        }
                    }



                    // When bulkEdit is on, cells whose exact type is DataControlFieldCell and that
                    // hold controls take this branch. Their first control, treated as a CheckBox,
                    // is enabled. These cells skip the alignment, image and link handling in the
                    // branches below.
                    if (e.Row.Cells[c].GetType() == typeof(DataControlFieldCell) && bulkEdit)
                    {
                        TableCell tc = e.Row.Cells[c];
                        if (tc.Controls.Count > 0)
                        {
                            CheckBox cb = (CheckBox)tc.Controls[0];
                            if (cb != null)
                            {
                                cb.Enabled = true;
                            }
                        }
                    }
                    else if (dt.Columns[c].DataType != typeof(string) && dt.Columns[c].DataType != typeof(bool))
                    {
                        e.Row.Cells[c].HorizontalAlign = HorizontalAlign.Right;
                    }
                    else if (dt.Columns[c].DataType == typeof(bool) && useCheckboxImages)
                    {
                        DataRowView dr = (DataRowView)e.Row.DataItem;
                        String cbval = dr[dt.Columns[c].ColumnName].ToString();
                        if (cbval == "True")
                        {
                            e.Row.Cells[c].Text = "<img src='"+imagePath+"true.gif' />";
                        }
                        else
                        {
                            e.Row.Cells[c].Text = "<img src='"+imagePath+"false.gif' />";
                        }
                        e.Row.Cells[c].HorizontalAlign = HorizontalAlign.Center;
                    }
                    else
                    {
                        bool linkDone = false;
                        if (!string.IsNullOrEmpty(ecell) && ecell.Length > 6)
                        {
                            if (ecell.Substring(0, 7) == "http://" || ecell.StartsWith("https://") || ecell.Substring(0, 5) == "#http")
                            {
                                if (ecell.StartsWith("#"))
                                {
                                    ecell = ecell.Trim('#');
                                }
                                int hdrMax = 7;
                                if (ecell.StartsWith("https"))
                                {
                                    hdrMax = 8;
                                }
                                e.Row.Cells[c].Text = "<a href='" + ecell + "'>" + ecell.Substring(hdrMax) + "</a>";
                                linkDone = true;
                            }

                        }
                        // Short text with "@" and ".", no spaces and under 50 characters is
                        // treated as an e-mail address and linked with mailto. Columns with a
                        // max-length rule or a transform are left unchanged here, because later
                        // steps render them.
                        if (!linkDone && !string.IsNullOrEmpty(ecell) && ecell.Contains("@") && ecell.Contains(".") && !ecell.Contains(" ") && ecell.Length < 50)
                        {
                            if (!ColFormatMoreNames.Contains(dt.Columns[c].ColumnName) && (!hasXforms || !XformColumns.Contains(dt.Columns[c].ColumnName)))
                                e.Row.Cells[c].Text = "<a href='mailto:" + ecell + "'>" + ecell + "</a>";
                        }
                        else
                        if (!linkDone && !string.IsNullOrEmpty(ecell))
                        {
                            // Any other text is HTML-decoded so stored markup renders as HTML.
                            // Newlines become <br> unless rawText is on or the column is listed in
                            // rawTextColumns. That list is matched with ";" on both sides of the
                            // name, as in ";Notes;".
                            string norm = HttpUtility.HtmlDecode(ecell);
                            if (rawText || rawTextColumns.Contains(";" + dt.Columns[c].ColumnName + ";"))
                            {
                                if (trace) traceLog += "<br>rawText";
                            }
                            else
                            {
                                norm = norm.Replace(Environment.NewLine, "<br>");
                            }
                            e.Row.Cells[c].Text = norm;
                        }

                    }

                    //formatted negative number colors
                    try
                    {
                        // When negativeStyle is set, negative numbers are wrapped in a span with
                        // that style. The value is parsed with the parser for the column's type.
                        // This rewrite uses the original ecell, so it replaces any link or
                        // decoding done above. Parse failures on formatted text land in the catch
                        // below.
                        if (ecell != "&nbsp;")
                        {
                            if (!string.IsNullOrEmpty(negativeStyle))
                            {
                                if (dt.Columns[c].DataType == typeof(decimal))
                                {
                                    decimal dec = decimal.Parse(ecell);
                                    if (dec < 0)
                                    {
                                        e.Row.Cells[c].Text = "<span style='" + negativeStyle + "'>" + ecell + "</span>";
                                    }
                                }
                                if (dt.Columns[c].DataType == typeof(float) || dt.Columns[c].DataType == typeof(double))
                                {
                                    double dec = double.Parse(ecell);
                                    if (dec < 0)
                                    {
                                        e.Row.Cells[c].Text = "<span style='" + negativeStyle + "'>" + ecell + "</span>";
                                    }
                                }
                                if (dt.Columns[c].DataType == typeof(int) || dt.Columns[c].DataType == typeof(long))
                                {
                                    long dec = long.Parse(ecell);
                                    if (dec < 0)
                                    {
                                        e.Row.Cells[c].Text = "<span style='" + negativeStyle + "'>" + ecell + "</span>";
                                    }
                                }

                            }
                            // check for embedded style
                            if (ecell.Contains("/css="))
                            {
                                int idx = ecell.IndexOf("/css=");
                                string ecss = ecell.Substring(idx + 5);
                                ecell = ecell.Substring(0, idx);
                                ecell = ecell.Replace("&lt;", "<");
                                ecell = ecell.Replace("&gt;", ">");
                                e.Row.Cells[c].Text = ecell;
                                e.Row.Cells[c].Attributes.Add("style", ecss);
                            }
                        }
                    }
                    catch (System.Exception e9)
                    {
                        LicenseText += "<br>Cell Data Conversion Error for " + dt.Columns[c].ColumnName + " in row "+e.Row.DataItemIndex+" : " + e9.Message;
                    }
                    // check for column transforms
                    bool colXformByNumber = XformColumns.Contains(c.ToString());
                    if (hasXforms && (XformColumns.Contains(dt.Columns[c].ColumnName) || colXformByNumber))
                    {
                        int i = 0;
                        if (colXformByNumber) i = XformColumns.IndexOf(c.ToString());
                        else i = XformColumns.IndexOf(dt.Columns[c].ColumnName);
                        string lkx = (string)XformExpress[i];
                        if (trace) traceLog+="<br>- Xform:"+lkx+"|"+ecell;

                        // A mail transform on an empty cell is cleared, so it falls through to the
                        // general block and renders as an empty cell instead of a mail icon.
                        if (lkx == "mail" && ecell=="&nbsp;") lkx="";
                        if (lkx == "mail")
                        {
                            string logopath = "";
                            // The mail icon comes from a layouts image when SPVersion is 15 or
                            // higher. Otherwise it comes from the embedded resource in this
                            // assembly.
                            if (SPVersion>= 15)
                            {	logopath= "/_layouts/images/msg16.gif"; }
                            else {
                                logopath=this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "BrideRel.email.png");
                            }
                            e.Row.Cells[c].Text = "<a href='mailto:" + ecell + "'><img src='"+logopath+"' hspace=9 border=0></a>";
                        }
                        else
                        if (!string.IsNullOrEmpty(menuSectionTag) && ecell.StartsWith(menuSectionTag)) {
                            if (trace) traceLog+="|menu section";
                            lkx = ecell.Substring(menuSectionTag.Length);
                            lkx = lkx.Replace("&lt;", "<");
                            lkx = lkx.Replace("&gt;", ">");
                            e.Row.Cells[c].Text = lkx;
                        }
                        else
                        if (lkx.ToLower().StartsWith("select "))
                        {
                            if (trace) traceLog+="|SELECT=";
                            SqlCommand cmd = new SqlCommand();

                            SqlConnection sqc = new SqlConnection(resolvedConnectionString);
                            sqc.Open();
                            cmd.Connection = sqc;
                            lkx = lkx.Replace("[extra]",viewExtra);
                            cmd.CommandText = lkx.Replace("'{v}'", "@v").Replace("{v}", "@v");
                            cmd.Parameters.AddWithValue("@v", ecell);
                            object ndres;
                            // The finally block closes the connection even if the query throws.
                            // The exception itself is not caught in this method.
                            try { ndres = cmd.ExecuteScalar(); } finally { sqc.Close(); }
                            if (ndres != null)
                            {
                                if (trace) traceLog+=ndres.ToString()+"]";
                                e.Row.Cells[c].Text = ndres.ToString();
                            }
                            else
                            {
                                e.Row.Cells[c].Text = "";
                            }
                        }
                        else
                        {
                            // The form "[popup:URL,w=W,h=H,n=TEXT]" becomes a window.open link.
                            // For example, "[popup:p.aspx?id={ID},w=400,h=300,n=Open]" takes
                            // "Open" as the link text and turns the rest into
                            // window.open('p.aspx?id={ID}', ..., width=400, height=300). Without
                            // ",n=", the link text is "{v}", filled with the cell value later.
                            // Every "]" is replaced by the closing markup, so the URL must contain
                            // none.
                            if (lkx.Contains("[popup:"))
                            {
                                string btext = "{v}";
                                int lixi = lkx.IndexOf(",n=");
                                if (lixi>0)
                                {
                                    btext = lkx.Substring(lixi+3);
                                    btext = btext.Replace("]", "");
                                    lkx =lkx.Remove(lixi)+"]";
                                }							
                                lkx = lkx.Replace("[popup:", "<a href='javascript:void(0)' onclick=\"window.open('");
                                lkx = lkx.Replace(",w=", "','aesqlwindow','toolbar=0,location=0,directories=0,status=0,menubar=0,scrollbars=0,width=");
                                lkx = lkx.Replace(",h=", ",height=");
                                lkx = lkx.Replace("]", "')\">"+btext+"</a>");
                            }
                            else
                            if (lkx.StartsWith("dialog="))
                            {
                                string btext = "{v}";
                                int lixi = lkx.IndexOf("|");
                                if (lixi>0)
                                {
                                    btext = lkx.Substring(lixi+1);
                                    lkx =lkx.Substring(0, lixi);
                                }
                                if (detailViewer=="none")
                                {
                                    lkx = ecell;
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(sqlEditUrl)) {
                                        lkx = lkx.Replace("dialog=", "dialog=" + sqlEditUrl + "?");
                                    }
                                    lkx = lkx.Replace("[viewer]", detailViewer);
                                    string extra="onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + lkx.Substring(7) + "', title:'" + dialogTitle + "'," + popupSize + " dialogReturnValueCallback:SQLRefreshCallback})}tdql1();\" href=\"#\">";
									lkx = "<a " + extra + btext + "</a>";
                                }
                            }
                            else
                            if (lkx.ToLower().StartsWith("detailpopup")) {
                                if (isEditor)
                                {
                                    string btext = dt.Columns[c].ColumnName+"..";
                                    if (SPVersion>14) btext = "<i style='font-size:14px;color:#333' class='ms-Icon ms-Icon--Edit' title='edit..'></i>";
                                    string mtitle = editRecordTitle;
                                    if (lkx.Contains("|")) {
                                        int lixi = lkx.IndexOf("|");
                                        btext = lkx.Substring(lixi+1);
                                        lkx = lkx.Substring(0, lixi);
                                        if (btext.Contains("|")) {
                                            lixi = btext.IndexOf("|");
                                            mtitle = btext.Substring(lixi+1);
                                            btext = btext.Substring(0, lixi);
                                        }
                                        
                                    }
                                    string extra="";
                                    if (lkx.ToLower().StartsWith("detailpopup=")) {
                                        extra = lkx.Substring(12);
                                    }
                                    // The detailPopup template supplies the rest of the anchor's
                                    // attributes, with [params] and [title] placeholders. Twelve
                                    // is the length of "detailpopup=", which is stripped before
                                    // the params are used.
                                    lkx = "<a title='edit..' "+detailPopup.Replace("[params]",extra) + btext+"</a>";
                                    lkx = lkx.Replace("[title]",mtitle);
                                }
                                else lkx="";
                            }
                            else
                            if (lkx.ToLower().StartsWith("addnewpopup")) {
                                string btext = dt.Columns[c].ColumnName+"..";
                                string mtitle = addRecordTitle;
                                if (lkx.Contains("|")) {
                                    int lixi = lkx.IndexOf("|");
                                    btext = lkx.Substring(lixi+1);
                                    lkx = lkx.Substring(0, lixi);
                                    if (btext.Contains("|")) {
                                        lixi = btext.IndexOf("|");
                                        mtitle = btext.Substring(lixi+1);
                                        btext = btext.Substring(0, lixi);
                                    }
                                    
                                }
                                string extra="";
                                if (lkx.ToLower().StartsWith("addnewpopup=")) {
                                    extra = lkx.Substring(12);
                                }

                                if (extra.Contains("{")) {
                                    for (int sc=0; sc<dt.Columns.Count; sc++) {
                                        if(extra.Contains("{" + dt.Columns[sc].ColumnName + "}")) {
                                            extra = extra.Replace("{" + dt.Columns[sc].ColumnName + "}", rowValues[sc]);
                                        }
                                    }
                                }
                                lkx = "<a title='add new record..' "+addNewPopup.Replace("[params]",extra) + btext+"</a>";
                                lkx = lkx.Replace("[title]",mtitle);
                            }
                            else
                            if (lkx.ToLower().StartsWith("update=")) {
                                string btext = "{v}";
                                int lixi = lkx.IndexOf("|");
                                if (lixi>0)
                                {
                                    btext = lkx.Substring(lixi+1);
                                    lkx =lkx.Substring(0, lixi);
                                }
                                lkx = "<a title='update..' "+
                                    "ONCLICK=\"javascript:__doPostBack('__AESVupdate" + this.ID + "', '" + lkx.Substring(7) + "');_spFormOnSubmitCalled = false;javascript:return false;\" "+
                                    "href='#'>"+btext+"</a>";
                            }
                            else
                            if (lkx.StartsWith("send=")) {
                                string sendURL= sendMailAspx+"?List="+lkx.Substring(5)+"&ID="+ecell;
                                string extra="onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + sendURL + "', title:'Send Item', dialogReturnValueCallback:SQLRefreshCallback2})}tdql1();\" href='#'";
                                lkx = "<a " +extra+"><img src='"+imagePath+"send.png' border=0 title='send item..'></a>";
                            }
                            else
                            if (lkx.StartsWith("map")) {
                                if (ecell!="&nbsp;") {
                                    ecell = ecell.Replace(" ", "+");
                                    string gKey="";
                                    if (!string.IsNullOrEmpty(googleApiKey))
                                    {
                                        gKey="&key="+googleApiKey;
                                    }
                                    ecell = "<iframe width='600' height='450' frameborder='0' style='border:0' src='https://www.google.com/maps/embed/v1/place?q=" + ecell + gKey + "'></iframe>";
                                    string extra="onclick=\"javascript:openAESVDetailsDialog('" + ecell.Replace("'", "&quot;") + "');\" "+"href=\"#\">";
                                    lkx = "<a " +extra + "<img src='"+imagePath+"marker.png' border=0 title='Google Map..'></a>";
                                }
                            }
                            else
                            if (lkx == "template") { // teplate catch, nothing more
                                lkx = ecell;
                                for (int hi=0; hi<dt.Columns.Count; hi++) {
                                    try {
                                        if(lkx.Contains("{"+dt.Columns[hi].ColumnName+"}")) { // example: {rawfile}
                                            lkx = lkx.Replace("{"+dt.Columns[hi].ColumnName+"}", rowValues[hi]);
                                        }
                                    } catch (System.Exception e10) {
                                        LicenseText += "<br>Column Template error '" + dt.Columns[hi].ColumnName + "': " + e10.Message;
                                    }
                                }
                            }

                            // Only the first of {url}, {urlN} and {fullurl} found is expanded.
                            // {url} is the page URL without its query string.
                            if (lkx.Contains("{url}"))
                            {
                                string lparts=HttpContext.Current.Request.Url.AbsoluteUri;
                                if (lparts.Contains("?")) {
                                    lparts = lparts.Remove(lparts.IndexOf("?"));
                                }
                                lkx = lkx.Replace("{url}", lparts);
                            }
                            else
                            if (lkx.Contains("{url"))
                            {
                                // For {urlN}, the URL after "://" is split on "/". {url0} is the
                                // host and {url1} the first path segment. Any query string stays
                                // attached to the last segment.
                                string neurl = HttpContext.Current.Request.Url.AbsoluteUri;
                                int poi = neurl.IndexOf("://");
                                if (poi > 0)
                                {
                                    neurl = neurl.Substring(poi + 3);
                                }
                                string[] parts = neurl.Split('/');
                                for (int pi = 0; pi < parts.Length; pi++)
                                {
                                    lkx = lkx.Replace("{url" + pi + "}", parts[pi]);
                                }

                            }
                            else
                            if (lkx.Contains("{fullurl}"))
                            {
                                // {fullurl} keeps the URL up to the first "&", so only the first
                                // query parameter survives.
                                string lparts=HttpContext.Current.Request.Url.AbsoluteUri;
                                if (lparts.Contains("&")) {
                                    lparts = lparts.Remove(lparts.IndexOf("&"));
                                }
                                lkx = lkx.Replace("{fullurl}", lparts);
                            }
                            // {more=N} replaces the whole expression with the value cut to N
                            // characters plus an ellipsis, with the full text as a tooltip. For
                            // example, with {more=20}, a 35-character value shows its first 20
                            // characters. Shorter values are shown whole.
                            if (lkx.Contains("{more="))
                            {
                                i = lkx.IndexOf("{more=");
                                if (i >= 0)
                                {
                                    int j = lkx.IndexOf("}", i + 1);
                                    int k = int.Parse(lkx.Substring(i + 6, j - i - 6));

                                    lkx = ecell;
                                    if (ecell.Length > k)
                                    {
                                        lkx = "<span title='" + ecell.Replace("'","&rsquo;") + "' style='cursor:hand'>" + ecell.Substring(0, k) + "&hellip;</span>";
                                    }
                                }
                                var pageUrl=HttpContext.Current.Request.Url.AbsoluteUri;
                                if (pageUrl.Contains("?")) {
                                    pageUrl = pageUrl.Remove(pageUrl.IndexOf("?"));
                                }
                                lkx = lkx.Replace("{url}", pageUrl);
                            }
                            // {date=FORMAT} parses the value as a DateTime and formats it with the
                            // .NET format string, so {date=yyyy} gives the four-digit year. Text
                            // that cannot be parsed gives "Error:<value>!", and an empty cell
                            // gives an empty result.
                            if (lkx.Contains("{date="))
                            {
                                if (ecell != "&nbsp;")
                                {
                                    try
                                    {
                                        i = lkx.IndexOf("{date=");
                                        int j = lkx.IndexOf("}", i + 1);
                                        if (j > 0)
                                        {
                                            string dateFormat = lkx.Substring(i + 6, j - i - 6);
                                            DateTime date = DateTime.Parse(ecell);
                                            lkx = lkx.Substring(0, i) + date.ToString(dateFormat) + lkx.Substring(j + 1);
                                        }
                                    }
                                    catch
                                    {
                                        lkx = "Error:" + ecell + "!";
                                    }
                                }
                                else
                                {
                                    lkx = "";
                                }
                            }
                            // A leading "[cond=repl|cond=repl...]" compares each cond with the
                            // cell value, and the first match wins. "~text" replaces the value.
                            // "rowprop:value" adds a style to the whole row, as in
                            // "rowbackground-color:yellow". Anything else becomes the cell style.
                            // For example, with "[Late=color:red|Done=~OK]", "Done" shows "OK" and
                            // "Late" shows in red.
                            if (lkx.StartsWith("["))
                            {
                                int ko = lkx.IndexOf("]");
                                if (ko > 0)
                                {
                                    string values = lkx.Substring(1, ko - 1);
                                    if (trace) traceLog+="<li>Conditional="+values;
                                    string[] part=values.Split('|');
                                    string repl="";
                                    for (int gw=0; gw<part.Length; gw++) {
                                        int mm = part[gw].IndexOf("=");
                                        if (mm>0) {
                                            string condition = part[gw].Substring(0,mm);
                                            string replacement = part[gw].Substring(mm+1);
                                            if (condition==ecell) {
                                                if (replacement.StartsWith("~")) {
                                                    repl = replacement.Substring(1);
                                                    break;
                                                }
                                                else
                                                if (replacement.StartsWith("row")) { // it's a row style
                                                    replacement = replacement.Substring(3);
                                                    mm=replacement.IndexOf(":");
                                                    e.Row.Style.Add(replacement.Substring(0,mm), replacement.Substring(mm+1));
                                                    break;
                                                }
                                                else  {
                                                    e.Row.Cells[c].Attributes.Add("style",replacement);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    // Without a "~" replacement, the bracket part is removed. If
                                    // nothing is left, the cell value is shown.
                                    if (string.IsNullOrEmpty(repl)) {
                                        lkx=lkx.Replace("["+values+"]","");
                                        if (string.IsNullOrEmpty(lkx)) {
                                            lkx = ecell;
                                        }
                                    }
                                    else lkx=lkx.Replace("["+values+"]",repl);
                                    
                                    // A trailing "/edit" adds an edit icon that opens
                                    // ZALRERAEdit.aspx in a modal dialog, with a .txt template
                                    // named after the column. The {_IDColumn} placeholder it adds
                                    // is filled by the column substitution further down.
                                    if (lkx.EndsWith("/edit")) {
                                        lkx = lkx.Replace("/edit","");
                                        string extra = SPContext.Current.Web.Url+"/_layouts/ZALRERAEditWebpart/ZALRERAEdit.aspx?AESEId={"+_IDColumn+"}&template="+dt.Columns[c].ColumnName+ ".txt";
                                        extra = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + extra + "', title:'Edit',"+popupSize+" dialogReturnValueCallback:SQLRefreshCallback})}tdql1();\"";
                                        lkx = lkx + "&nbsp;<img "+extra+" src='/_layouts/images/wpedit.gif' style='cursor:pointer' title='edit..' />";
                                    }
                                }
                            }
                            // The form "boolean[TRUE|FALSE|TEXT]" picks its first part when the
                            // underlying value is "True" and its second part otherwise, so it
                            // needs at least two parts. A part ending in .gif becomes an image
                            // under imagePath. A detailpopup part becomes an edit link, with the
                            // optional third part as its text.
                            if (lkx.StartsWith("boolean[")) {
                                DataRowView dr = (DataRowView)e.Row.DataItem;
                                String cbval = dr[dt.Columns[c].ColumnName].ToString();
                                if (trace) traceLog+="<li>Boolean="+cbval;
                                int ko = lkx.IndexOf("]");
                                if (ko>0) {
                                    string bvals=lkx.Substring(8,ko-8);
                                    if (trace) traceLog+=":"+bvals;
                                    string[] bvs=bvals.Split('|');
                                    string rvs=bvs[1];
                                    if (cbval == "True")
                                    {
                                        rvs=bvs[0];
                                    }
                                    if (rvs.EndsWith(".gif")) {
                                        rvs="<img src='"+imagePath+rvs+"' />";
                                    } 
                                    else
                                    if (rvs.StartsWith("detailpopup")) { // boolean links
                                        
                                        string cmtx = dt.Columns[c].ColumnName + "..";
                                        if (bvs.Length>2) {
                                            cmtx = bvs[2];
                                        }
                                        string extras="";
                                        if (rvs.ToLower().StartsWith("detailpopup=")) {
                                            extras = rvs.Substring(12);
                                        }
                                        rvs = "<a title='edit..' "+detailPopup.Replace("[params]",extras) + cmtx+"</a>";
                                    }
                                    lkx = lkx.Replace("boolean["+bvals+"]",rvs);
                                }
                            }
                            // {globalformat} gives the cell the style of every globalFormats entry
                            // "value:style" whose value equals the cell value. The token is then
                            // removed, and the value is shown if nothing else is left.
                            if (lkx.Contains("{globalformat}")) {
                                if (!string.IsNullOrEmpty(globalFormat)) {
                                    for(int gg=0; gg<globalFormats.Length; gg++) {
                                        int mm=globalFormats[gg].IndexOf(":");
                                        if (mm>0) {
                                            string sstyle = globalFormats[gg].Substring(mm+1);
                                            string svalue = globalFormats[gg].Substring(0,mm);
                                            if (svalue == ecell) {
                                                e.Row.Cells[c].Attributes.Add("style", sstyle);
                                            }
                                        }
                                    }
                                }
                                lkx=lkx.Replace("{globalformat}","");
                                                   
                                if (string.IsNullOrEmpty(lkx)) {
                                    lkx = ecell;
                                }
							}
                            // Placeholder tokens are expanded only when a "{" remains. An empty
                            // cell turns the whole expression into an empty string, so none of the
                            // format tokens below match. {v} takes the value, with newlines turned
                            // into <br>.
                            if (lkx.Contains("{"))
                            {
                                if (ecell == "&nbsp;")
                                {
                                    lkx = "";
                                }
                                else
                                {
                                    lkx=lkx.Replace("{v}", ecell.Replace(Environment.NewLine, "<br>"));
                                }
                                // {i} shows the number with group separators and no decimals:
                                // 1234.6 becomes "1,235" under en-US. ecell is overwritten with
                                // the formatted text, so any later token in the same expression
                                // parses that text instead of the raw value.
                                if (lkx.Contains("{i}"))
                                {
                                    double num = 0d;
                                    if (double.TryParse(ecell, out num))
                                    {
                                        ecell = string.Format("{0:N0}", num);
                                    }
                                    lkx = lkx.Replace("{i}", ecell);
                                }
                                // {I} accepts only a plain integer and re-emits it with the "D"
                                // format. Anything else, such as "12.5", is inserted unchanged.
                                if (lkx.Contains("{I}"))
                                {
                                    int num = 0;
                                    if (int.TryParse(ecell, out num))
                                    {
                                        ecell = string.Format("{0:D}", num);
                                    }
                                    lkx = lkx.Replace("{I}", ecell);
                                }
                                // {M} gives two decimals with group separators: 1234.5 becomes
                                // "1,234.50" under en-US.
                                if (lkx.Contains("{M}"))
                                {
                                    double num = 0d;
                                    if (double.TryParse(ecell, out num))
                                    {
                                        ecell = string.Format("{0:N2}", num);
                                    }
                                    lkx = lkx.Replace("{M}", ecell);
                                }
                                // {C} formats as currency with two decimals in the current
                                // culture. Every space in the whole expression then becomes
                                // &nbsp;, so the amount and its symbol do not wrap apart.
                                if (lkx.Contains("{C}"))
                                {
                                    double num = 0d;
                                    if (double.TryParse(ecell, out num))
                                    {
                                        ecell = string.Format("{0:C2}", num);
                                    }
                                    lkx = lkx.Replace("{C}", ecell);
                                    lkx = lkx.Replace(" ", "&nbsp;");
                                }
                                // {%} treats the value as a fraction: 0.1234 becomes "12.34%",
                                // rounded to two decimals after multiplying by 100.
                                if (lkx.Contains("{%}"))
                                {
                                    double num = 0d;
                                    if (double.TryParse(ecell, out num))
                                    {
                                        ecell = Math.Round(num * 100, 2).ToString() + "%";
                                    }
                                    lkx = lkx.Replace("{%}", ecell);
                                }
                                // {num=FMT} applies a custom .NET numeric format to the first such
                                // token: {num=0.0} on "3.14159" gives "3.1". A value that is not a
                                // number leaves the token in place. A bad format string gives
                                // "Format Error:<value>!".
                                if (lkx.Contains("{num="))
                                {
                                    if (ecell != "&nbsp;")
                                    {
                                        string nfdesc = "";
                                        try
                                        {
                                            i = lkx.IndexOf("{num=");
                                            int j = lkx.IndexOf("}", i + 1);
                                            if (j > 0)
                                            {
                                                string nfo = lkx.Substring(i + 5, j - i - 5);
                                                nfdesc = nfo;
                                                double ndnum = 0d;
                                                if (double.TryParse(ecell, out ndnum))
                                                {
                                                    nfdesc += "|" + ndnum;
                                                    lkx = lkx.Substring(0, i) + string.Format("{0:" + nfo + "}", ndnum) + lkx.Substring(j + 1);
                                                }
                                            }
                                        }
                                        catch (System.Exception e2)
                                        {
                                            lkx = "Format Error:" + ecell + "!";
                                            if (trace) traceLog+="<li>" + lkx + nfdesc + "|" + e2.Message;
                                        }
                                    }
                                    else
                                    {
                                        lkx = "";
                                    }
                                }

                                // {newflag=Column} finds the named column and parses its original
                                // value as a date. If that date plus newFlagDays is today or
                                // later, the token becomes the cell value plus the newFlag marker;
                                // otherwise it becomes the value alone. For example, with
                                // newFlagDays 7, an item dated three days ago is flagged. If no
                                // column has that name, the token stays.
                                if (lkx.Contains("{newflag="))
                                {
                                    i = lkx.IndexOf("{newflag=");
                                    int j = lkx.IndexOf("}", i + 1);
                                    if (j > 0)
                                    {
                                        try
                                        {
                                            string nfields = lkx.Substring(i + 9, j - i - 9);
                                            for (int ni = 0; ni < dt.Columns.Count; ni++)
                                            {
                                                if (nfields == dt.Columns[ni].ColumnName)
                                                {
                                                    string nfval = rowValues[ni];
                                                    if (trace) traceLog+="|"+nfields+"|"+nfval;
                                                    DateTime dte = new DateTime();
                                                    if (DateTime.TryParse(nfval, out dte))
                                                    {
                                                        DateTime maxd = dte.AddDays(newFlagDays);
                                                        if (maxd >= DateTime.Today)
                                                        {
                                                            lkx = lkx.Substring(0, i) + ecell + newFlag + lkx.Substring(j + 1);
                                                            break;
                                                        }
                                                    }
                                                    lkx = lkx.Substring(0, i) + ecell + lkx.Substring(j + 1);
                                                    break;
                                                }
                                            }
                                        }
                                        catch (System.Exception e3)
                                        {
                                            LicenseText += "<br>NewFlag Formatting error '" + dt.Columns[c].ColumnName + "': " + e3.Message;
                                        }
                                    }
                                }

                                // Any remaining {ColumnName} or {n} placeholders take that
                                // column's original value. When the expression builds a modal
                                // dialog call, quotes and line breaks in the value are encoded as
                                // %27 and %0D so they cannot end the script string early.
                                if (lkx.Contains("{"))
                                {
                                    for (int hi=0; hi<dt.Columns.Count; hi++) {
                                        try {
                                            if(lkx.Contains("{"+dt.Columns[hi].ColumnName+"}") || lkx.Contains("{"+hi+"}"))
                                            {
                                                string rval = rowValues[hi];
                                                if (lkx.Contains("showModalDialog")) {
                                                    rval = rval.Replace("'", "%27");
                                                    rval = rval.Replace("&#39;", "%27");
                                                    rval = rval.Replace(Environment.NewLine, "%0D");
                                                    rval = System.Text.RegularExpressions.Regex.Replace(rval, @"\r\n?|\n", "%0D");
                                                }
                                                lkx = lkx.Replace("{"+dt.Columns[hi].ColumnName+"}", rval);
                                                lkx = lkx.Replace("{"+hi+"}", rval);
                                            }
                                        } catch (System.Exception e10) {
                                            LicenseText += "<br>Column Formatting error '" + dt.Columns[hi].ColumnName + "': " + e10.Message;
                                        }
                                    }
                                }
                                // {dbtable} and {columnname} take _DBTable and the current
                                // column's name. These run after the generic substitution, so a dt
                                // column literally named "dbtable" would take precedence.
                                lkx = lkx.Replace("{dbtable}", _DBTable);
                                lkx = lkx.Replace("{columnname}", dt.Columns[c].ColumnName);

                                // {blob=COLUMN} becomes a link to SQLBlob.aspx. The first "}"
                                // after the token is removed and then "{blob=" is replaced by the
                                // URL prefix. So "{blob=Photo}" ends as
                                // "...?blobid=<value>&key=<part ID>&blobcolumn=Photo".
                                if (lkx.Contains("{blob=")) {
                                    int poo= lkx.IndexOf("{blob=");
                                    int poj= lkx.IndexOf("}", poo+5);
                                    if (poj>0) {
                                        lkx=lkx.Remove(poj,1);
                                    };
                                    lkx=lkx.Replace("{blob=",SPContext.Current.Web.Url+"/_layouts/BrideRel/SQLBlob.aspx?blobid="+ecell+"&key="+this.ID+"&blobcolumn=");
                                }
                            }

                            // Everything after "css=" becomes the cell style, with commas turned
                            // into semicolons, and the text before it is the content. For example,
                            // "{M}css=color:red,font-weight:bold" shows the formatted amount in
                            // bold red. If nothing comes before "css=", the raw value is shown.
                            if (lkx.Contains("css="))
                            {
                                int poo = lkx.IndexOf("css=");
                                string tcss = lkx.Substring(poo + 4);
                                lkx = lkx.Substring(0, poo);
                                if (string.IsNullOrEmpty(lkx))
                                {
                                    lkx = ecell;
                                }
                                if (tcss.Length > 0)
                                {
                                    e.Row.Cells[c].Attributes.Add("style", tcss.Replace(",", ";"));
                                }
                            }

                            // A trailing "/raw" keeps &lt; and &gt; encoded so markup shows as
                            // literal text. Without it they are decoded and render as tags.
                            if (lkx.EndsWith("/raw"))
                            {
                                lkx = lkx.Replace("/raw","");
                            }
                            else
                            {
                                lkx = lkx.Replace("&lt;", "<");
                                lkx = lkx.Replace("&gt;", ">");
                            }

                            e.Row.Cells[c].Text = lkx;
                            
                        }

                    }
                    // check for columns over maxlength
                    if (ColFormatMoreNames.Contains(dt.Columns[c].ColumnName) && !string.IsNullOrEmpty(ecell))
                    {
                        int i = ColFormatMoreNames.IndexOf(dt.Columns[c].ColumnName);
                        string maxnumb = (string)ColFormatMoreValue[i];

                        int maxn = int.Parse(maxnumb);
                        if (ecell.Length > maxn)
                        e.Row.Cells[c].Text = "<span title='" + ecell.Replace("'","&rsquo;") + "' style='cursor:hand'>" + ecell.Substring(0, maxn) + "&hellip;</span>";
                    }
                }
                // Data-row work ends here. The footer branch reads the sums this pass accumulated.
                return;
            }
            else if (!string.IsNullOrEmpty(totalColumns) && e.Row.RowType == DataControlRowType.Footer)
            {
                // sgi is the index of the label cell. With grouping on, column 0 is hidden, so the
                // label moves to column 1.
                int sgi=0;
                if (useGrouping)
                {
                    e.Row.Cells[0].Visible = false;
                    sgi=1;
                }
                // The last group never sees a key change, so its subtotal is emitted here. It is
                // inserted directly above the footer row, using the same column-skipping and
                // formatting as the data-row subtotal.
                if (groupValue != "AeGvNiente" && ColSumGroupValue.Count>0)
                {
                    Table tb = e.Row.Parent as Table;
                    if (tb!=null)
                    {
                        GridViewRow gridviewrow1 = new GridViewRow(-1, -1, DataControlRowType.DataRow, DataControlRowState.Normal);
                        for (int ce=1; ce < dt.Columns.Count; ce++)
                        {
                            if (ColWidthColumns.Contains(dt.Columns[ce].ColumnName))
                            {
                                int i = ColWidthColumns.IndexOf(dt.Columns[ce].ColumnName);
                                string width = (string)ColWidthSize[i];
                                if (width == "0")
                                {
                                    continue;
                                }
                            }

                            TableCell tc = new TableCell();
                            bool colSumByNumber = ColSumNames.Contains(ce.ToString());
                            if (ColSumNames.Contains(dt.Columns[ce].ColumnName) || colSumByNumber)
                            {
                                int i = 0;
                                if (colSumByNumber) i = ColSumNames.IndexOf(ce.ToString());
                                else i = ColSumNames.IndexOf(dt.Columns[ce].ColumnName);
                                decimal decsum = Convert.ToDecimal(ColSumGroupValue[i]);

                                HtmlGenericControl cspan = new HtmlGenericControl("span");
                                cspan.InnerHtml = string.Format("{0:" + subTotalFormat + "}", decsum);
                                tc.HorizontalAlign = HorizontalAlign.Right;
                                tc.Attributes.Add("style", subTotalStyle);
                                tc.Controls.Add(cspan);
                            }
                            gridviewrow1.Cells.Add(tc);
                        }
                        tb.Rows.AddAt(tb.Rows.Count - 1, gridviewrow1); // add total for the group
                    }
                }

                // The label goes into the first visible cell. If that column is also a sum column,
                // its total overwrites the label below.
                if (averages)
                {
                    e.Row.Cells[sgi].Text = "Average:";
                }
                else
                {
                    e.Row.Cells[sgi].Text = "Total:";
                }

                // Without totalStyle the whole footer is bold. With it, the style is set on each
                // cell instead.
                if (string.IsNullOrEmpty(totalStyle))
                {
                    e.Row.Font.Bold = true;
                }
                bool jump=false;
                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    if (!string.IsNullOrEmpty(totalStyle))
                    {
                        e.Row.Cells[c].Attributes.Add("style", totalStyle);
                    }

                    // jump marks a column hidden by a "0" width for this iteration only, so its
                    // total is not written.
                    jump=false;

                    if (ColWidthColumns.Contains(dt.Columns[c].ColumnName))
                    {
                        int i = ColWidthColumns.IndexOf(dt.Columns[c].ColumnName);
                        string width = (string)ColWidthSize[i];
                        if (width == "0")
                        {
                            jump=true;
                            e.Row.Cells[c].Visible = false;
                        }
                    }

                    bool colSumByNumber = ColSumNames.Contains(c.ToString());
                    if (ColSumNames.Contains(dt.Columns[c].ColumnName) || colSumByNumber)
                    {
                        if (!jump) {

                            try
                            {
                                int i = 0;
                                if (colSumByNumber) i = ColSumNames.IndexOf(c.ToString());
                                else i = ColSumNames.IndexOf(dt.Columns[c].ColumnName);
                                bool integerSum = false;
                                string xformExpr="";

                                // rcount is the number of rows in dt.DefaultView, the filtered
                                // view, and is the divisor for averages.
                                int rcount=dt.DefaultView.Count;
                                if (trace) traceLog+="<li>Row Count="+rcount;
                                // With allTotals on, the sum is recomputed over every row of
                                // dt.DefaultView rather than only the rows that passed through
                                // this handler. Empty values, including nulls printed as empty
                                // strings, are skipped.
                                if (allTotals)
                                {
                                    decimal decv=0;
                                    for (int crow=0; crow<dt.DefaultView.Count; crow++)
                                    {
                                        string stval=dt.DefaultView[crow][dt.Columns[c].ColumnName].ToString();
                                        if (trace) traceLog+="<li>- "+stval;
                                        if (!string.IsNullOrEmpty(stval))
                                        {
                                            decimal decval = Convert.ToDecimal(stval);
                                            decv=decv+decval;
                                        }
                                    }
                                    ColSumValue[i]=decv;
                                    if (trace) traceLog+="<li>Row Total="+decv;
                                }
                                // With averages on, the sum is divided by the view's row count,
                                // which includes rows whose value was empty. For example, a sum of
                                // 30 over 4 rows gives 7.5. With zero rows the division throws,
                                // and the catch below reports it.
                                if (averages)
                                {
                                    ColSumValue[i]=Convert.ToDecimal(ColSumValue[i])/rcount;
                                }

                                // The column's transform expression also formats its total, using
                                // only the first token found in this order: {M}, {C}, {%}, {v},
                                // {num=}. Any other expression is cleared, so the type-based
                                // format below applies. {i} sets integerSum, which takes priority
                                // and prints the total with the "N0" format.
                                if (hasXforms &&XformColumns.Contains(dt.Columns[c].ColumnName)) {
                                    int j = XformColumns.IndexOf(dt.Columns[c].ColumnName);
                                    xformExpr = (string)XformExpress[j];
                                    if (xformExpr.Contains("{i}")) integerSum=true;
                                    if (trace) traceLog+="<li>Integer Sum="+integerSum;
                                    if (xformExpr.Contains("{M}")) {
                                        xformExpr = xformExpr.Replace("{M}", string.Format("{0:N2}", ColSumValue[i]));
                                    }
                                    else if (xformExpr.Contains("{C}")) {
                                        xformExpr = xformExpr.Replace("{C}", string.Format("{0:C2}", ColSumValue[i]));
                                    }
                                    else if (xformExpr.Contains("{%}")) {
                                        xformExpr = xformExpr.Replace("{%}", Math.Round((Convert.ToDouble(ColSumValue[i]) * 100), 2).ToString() + "%");
                                    }
                                    else if (xformExpr.Contains("{v}")) {
                                        xformExpr = xformExpr.Replace("{v}", ColSumValue[i].ToString());
                                    }
                                    else if (xformExpr.Contains("{num=")) {
                                        int ko = xformExpr.IndexOf("{num=");
                                        int kw = xformExpr.IndexOf("}", ko + 1);
                                        if (kw > 0)
                                        {
                                            string nfo = xformExpr.Substring(ko + 5, kw - ko - 5);
                                            xformExpr = xformExpr.Replace("{num="+nfo+"}", string.Format("{0:" + nfo + "}", ColSumValue[i]));
                                        }
                                    }
                                    else {
                                        xformExpr = "";
                                    }
                                }

                                if (integerSum) {
                                    e.Row.Cells[c].Text = string.Format("{0:N0}", ColSumValue[i]);
                                }
                                else
                                if (!string.IsNullOrEmpty(xformExpr)) {
                                    e.Row.Cells[c].Text = xformExpr;
                                }
                                else
                                if (dt.Columns[c].DataType == typeof(decimal))
                                {
                                    
                                    // Decimal columns without a transform print with the "n"
                                    // format, two decimals with group separators. Other types
                                    // print with plain ToString.
                                    e.Row.Cells[c].Text = string.Format("{0:n}", ColSumValue[i]);
                                }
                                else
                                {
                                    e.Row.Cells[c].Text = ColSumValue[i].ToString();
                                }
                            }
                            catch (System.Exception e2)
                            {
                                // A failure in one column's total is reported to LicenseText and
                                // the loop moves on to the next column.
                                LicenseText += "<br>Column Total Error 2: " + e2.Message;
                                if (trace) traceLog += "<li>" + e2.StackTrace;
                            }
                            // Sum cells are right-aligned even when their total failed, so the
                            // footer keeps the alignment of the numeric data above.
                            e.Row.Cells[c].HorizontalAlign = HorizontalAlign.Right;
                        }
                    }
                }
            }
        }
    }
}

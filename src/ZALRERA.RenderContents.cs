/*
 * Renders the web part's HTML in a fixed order: a header with its tokens resolved, then the child
 * controls, then one accumulated block of links and scripts, an optional notice and the footer.
 * Header and footer are templates whose tokens are filled from the first row of dt, the query
 * string, the clock and the search-filter controls that pair by index with sFilter. Links, client
 * scripts and dialog callbacks are appended to the LicenseText field and written in one piece
 * after the children, while trace messages collect in traceLog and print as a list near the end.
 * The sqlEditUrl field is shared state: an [addnewitem:...] header token can set it, and the
 * add-new link built later in the same render uses it. The SharePoint 2010 dialog path and the
 * SPFx iframe path each emit their own scripts.
 */
using System;
using System.Web;
using System.Data;
using System.Web.UI;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Drawing.Design;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;

namespace BrideRel
{
  public partial class ZALRERA : System.Web.UI.WebControls.WebParts.WebPart, ITransformableFilterValues, IWebPartRow
  {

    /// <summary>
    /// The header is written as soon as it is resolved, while the footer is resolved early but held
    /// back so it prints after the children and LicenseText.
    /// </summary>
    protected override void RenderContents(HtmlTextWriter writer)
    {
      // A disabled part writes nothing at all, not even the trace list or styles.
      if (disabled) { return; };
      if (trace) { traceLog += "<li><b>RenderContents</b>"; };
      // Sort-link postbacks are registered during rendering, where ASP.NET expects
      // RegisterForEventValidation calls; without this, postbacks from those links would fail
      // event validation.
      foreach (PostBackOptions p in poSortLinks) { Page.ClientScript.RegisterForEventValidation(p); };
      try
      {

        string header = _HeaderText;
        // A header query parameter replaces the configured header text after HTML encoding, and
        // its tokens are then resolved like any other header.
        if (System.Web.HttpContext.Current.Request.QueryString["header"] != null) header = SPEncode.HtmlEncode(System.Web.HttpContext.Current.Request.QueryString["header"]);
        if (!string.IsNullOrEmpty(header))
        {
          // s holds the partly resolved header; if a step throws, the catch below writes an error
          // line and s is still written with whatever substitutions had finished.
          string s = header;
          try
          {
            s = s.Replace("{uid}", uid);
            s = s.Replace("{description}", viewDescription);

            if (s.Contains("{url}")) { string currentUrl = System.Web.HttpContext.Current.Request.Url.AbsoluteUri; s = s.Replace("{url}", currentUrl); };

            // Column tokens take the form {columnN} or {columnN:Label}, N being a column index
            // into the first row of dt's default view. If column 2 of that row is 'Smith',
            // {column2:Name} becomes 'Name: <span class=AESVtoken>Smith</span>' and {column2}
            // becomes 'Smith'; a labelled token with an empty value, or any token when the view
            // has no rows, is removed.
            if (s.Contains("{column"))
            {
              DataView dv = dt.DefaultView;
              int i = 0;
              while (s.Contains("{column")) 
              {
                int pos = s.IndexOf("{column");
                // Seven is the length of '{column', so the brace search starts just after the
                // prefix and colString receives the text in between, such as '2:Name'.
                int pos1 = s.IndexOf("}", pos+7);
                string colString = s.Substring(pos+7, pos1-pos-7);
                if (trace) traceLog += "<li>Column Token=" + colString;
                string colTxt = "";
                int pos2 = colString.IndexOf(":");
                // A colon at index 0 is not treated as a separator, so a label only splits off
                // when an index part precedes it.
                if (pos2 > 0)
                {
                    colTxt = colString.Substring(pos2 + 1);
                    colString = colString.Substring(0, pos2);
                }
                if (dv.Count > 0)
                {
                    // int.Parse throws on a non-numeric index, which ends all remaining header
                    // substitution through the catch below.
                    int colNum = int.Parse(colString);
                    if (String.IsNullOrEmpty(colTxt)) s = s.Replace("{column" + colString + "}", dv[0][colNum].ToString());
                    else
                    {
                        string colText = dv[0][colNum].ToString();
                        if (String.IsNullOrEmpty(colText)) s = s.Replace("{column" + colString + ":" + colTxt + "}", "");
                        else s = s.Replace("{column" + colString + ":" + colTxt + "}", colTxt + ": <span class=AESVtoken>" + colText + "</span>");
                    };
                }
                else
                {
                    if (String.IsNullOrEmpty(colTxt)) s = s.Replace("{column" + colString + "}", "");
                    else s = s.Replace("{column" + colString + ":" + colTxt + "}", "");
                };
                // Each pass replaces every copy of one token, so the counter grows once per
                // distinct token; the loop stops after 21 passes even if tokens remain.
                i++;
                if (i>20) break; /*infinity loop check*/
              };
            };

            //QueryString handling
            foreach (string key in System.Web.HttpContext.Current.Request.QueryString)
              s = s.Replace("{" + key + "}", SPEncode.HtmlEncode(System.Web.HttpContext.Current.Request.QueryString[key]));

            // Only the first {today=format} token is resolved, matched without regard to case; the
            // text after '=' is a .NET date format, so {today=yyyy-MM-dd} becomes the current date
            // in that form.
            int datepos = s.IndexOf("{today=", StringComparison.CurrentCultureIgnoreCase);
            if (datepos >= 0)
            {
              // A missing closing brace leaves the token untouched.
              int datepos1 = s.IndexOf("}", datepos + 1);
              if (datepos1 > 0)
              {
                string dateformat = s.Substring(datepos + 7, datepos1 - datepos - 7);
                s = s.Substring(0, datepos) + DateTime.Now.ToString(dateformat) + s.Substring(datepos1 + 1);
              }
            }

            // Outside the SharePoint 2010 path the link points back to the current page with
            // addNew=1, and a custom form name in [addnewitem:...] is not parsed.
            if (s.Contains("[addnewitem]") || s.Contains("[addnewitem:"))
            {
              string aURI = System.Web.HttpContext.Current.Request.Url.AbsoluteUri;
              // The query string is cut off so that addNew=1 is the only parameter on the fallback
              // link.
              if (aURI.Contains("?")) { aURI = aURI.Remove(aURI.IndexOf("?")); };
              string anc = "href='" + aURI + "?addNew=1' target='_self'";

              bool customEditUrl = false;
              string customEditUrlPart = "";
              if (SP2010)
              {
                if (s.Contains("[addnewitem:")) 
                {
                  customEditUrl = true;
                  int posS = s.IndexOf("[addnewitem:");
                  int posF = s.IndexOf("]", posS+10);
                  // Twelve is the length of '[addnewitem:', so [addnewitem:MyForm] yields 'MyForm'
                  // and points sqlEditUrl at MyForm.aspx in the web's _layouts/ZALRERAEditWebpart
                  // folder.
                  customEditUrlPart = s.Substring(posS + 12, posF - posS - 12);
                  sqlEditUrl = SPContext.Current.Web.Url + "/_layouts/ZALRERAEditWebpart/" + customEditUrlPart + ".aspx";
                }
                else anc = SPContext.Current.Web.Url + "/_layouts/ZALRERAEditWebpart/ZALRERAEdit.aspx?key=" + this.ID+ "&";
                // A set sqlEditUrl takes precedence over the default edit page, and the '?' lets
                // addNew=1 be appended directly.
                if (!string.IsNullOrEmpty(sqlEditUrl)) anc = sqlEditUrl + "?";

                string extraQP = "";
                if (trace) extraQP = "&AEtrace=1";
                // Every current query parameter is URL-encoded and forwarded to the dialog page,
                // preceded by AEtrace=1 when tracing.
                foreach (string key in System.Web.HttpContext.Current.Request.QueryString)
                  extraQP += "&" + HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(System.Web.HttpContext.Current.Request.QueryString[key]);

                // Apostrophes are escaped because the URL ends up inside a single-quoted
                // JavaScript string in the onclick attribute.
                anc += "addNew=1" + extraQP.Replace("'", "%27");
                // popupSize is spliced into the dialog options object as it stands, so it has to
                // be empty or end with a comma; the dialog's return value goes to
                // SQLRefreshCallback, emitted further down.
                anc = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + anc + "', title:'" + newRecordTitle + "'," + popupSize + " dialogReturnValueCallback:SQLRefreshCallback})}tdql1();\" href=\"#\"";
              }

              string newRecordCaption = "Add new record";
              if (!string.IsNullOrEmpty(addNewRecordLabel)) newRecordCaption = addNewRecordLabel;
              // A custom-form token is replaced by its link whatever menuPosition is; only the
              // plain token can move to the top menu.
              if (customEditUrl) s = s.Replace("[addnewitem:" + customEditUrlPart + "]", "<a class=AESVnewlink ID='idHomePageNewLink' " + anc + ">" + newRecordCaption + "</a>");
              else
              {
                if (menuPosition == "top") //don't replace token, print in menu..
                {
                  addNewLabel.Text = "&nbsp;&nbsp;<a class='AESVnewlink' ID='idHomePageNewLink' " + anc + ">" + newRecordCaption + "</a>";
                  s = s.Replace("[addnewitem]", "");
                }
                else s = s.Replace("[addnewitem]", "<a class='AESVnewlink' ID='idHomePageNewLink' " + anc + ">" + newRecordCaption + "</a>");
              };
            };

            // Filter tokens are resolved only with a search filter and EnterpriseVersion. Each
            // sFilter entry pairs by index with combo, dtc and tbox: '@' takes the combo value,
            // '#' the date control's short date or empty when none is picked, '%' always an empty
            // value, anything else the text box. For example sFilter[1] = '@Region' with 'West'
            // selected turns [Region] into West.
            if (!string.IsNullOrEmpty(searchFilter) && EnterpriseVersion)
            {
              for (int i = 0; i < sFilter.Length; i++)
              {
                try
                {
                  string sFilterToken = sFilter[i];
                  string sFilterValue = "";
                  if (sFilterToken.StartsWith("@"))
                  {
                    sFilterValue = combo[i].SelectedValue;
                    sFilterToken = sFilterToken.Substring(1);
                  }
                  else if (sFilterToken.StartsWith("#"))
                  {
                    if (!dtc[i].IsDateEmpty)
                    {
                      DateTime d = dtc[i].SelectedDate;
                      sFilterValue = d.ToShortDateString();
                    }
                    sFilterToken = sFilterToken.Substring(1);
                  }
                  else if (!sFilterToken.StartsWith("%")) sFilterValue = tbox[i].Text;
                  if (trace) traceLog = traceLog + "<li>Filter Token:" + sFilterToken + "=" + sFilterValue;
                  s = s.Replace("[" + sFilterToken + "]", sFilterValue);
                }
                catch (System.Exception e) { LicenseText = LicenseText + "<br>Filter Token Error:" + e.Message; };
              };
            };
          }
          catch { writer.Write("<br>Header Text Error: " + header + "!<br>"); };
          // The wrapper id ends in _Header so the non-Chrome print script can find and copy this
          // block.
          if (printHeader) s = "<div id='AESVgrid" + svID + "_Header'>" + s + "</div>";
          writer.Write(s); //print resolved HeaderText..
        };

        string footer = _FooterText;
        // As with the header, a footer query parameter overrides the configured text after HTML
        // encoding.
        if (System.Web.HttpContext.Current.Request.QueryString["footer"] != null) footer = SPEncode.HtmlEncode(System.Web.HttpContext.Current.Request.QueryString["footer"]);
        if (!string.IsNullOrEmpty(footer))
        {
          // Footer tokens differ from header ones: {date} and {time} use the current culture's
          // short date and long time patterns, {footer} inserts viewFooter, and no column or
          // {today=} tokens are handled.
          footer = footer.Replace("{url}", System.Web.HttpContext.Current.Request.Url.AbsoluteUri);
          footer = footer.Replace("{uid}", uid);
          footer = footer.Replace("{date}", string.Format("{0:d}", DateTime.Today));
          footer = footer.Replace("{time}", string.Format("{0:T}", DateTime.Now));
          footer = footer.Replace("{footer}", viewFooter);
          foreach (string key in System.Web.HttpContext.Current.Request.QueryString)
            footer = footer.Replace("{" + key + "}", SPEncode.HtmlEncode(System.Web.HttpContext.Current.Request.QueryString[key]));
          // Same filter-token rules as the header, except that errors also add a stack trace to
          // the trace log; a failure earlier in footer handling falls to the method's final catch.
          if (!string.IsNullOrEmpty(searchFilter) && EnterpriseVersion)
          {
            for (int i = 0; i < sFilter.Length; i++)
            {
              try
              {
                string sFilterToken = sFilter[i];
                string sFilterValue = "";
                if (sFilterToken.StartsWith("@"))
                {
                  sFilterValue = combo[i].SelectedValue;
                  sFilterToken = sFilterToken.Substring(1);
                }
                else if (sFilterToken.StartsWith("#"))
                {
                  if (!dtc[i].IsDateEmpty)
                  {
                    DateTime d = dtc[i].SelectedDate;
                    sFilterValue = d.ToShortDateString();
                  }
                  sFilterToken = sFilterToken.Substring(1);
                }
                else if (!sFilterToken.StartsWith("%")) sFilterValue = tbox[i].Text;
                footer = footer.Replace("[" + sFilterToken + "]", sFilterValue);
              }
              catch (System.Exception e) 
              { 
                LicenseText = LicenseText + "Footer Error:" + e.Message;
                if (trace) traceLog = traceLog + "<li>Footer Error:" + e.StackTrace;
              };
            };
          };
          // The _Footer id is what the non-Chrome print script looks up.
          if (printHeader) footer = "<div id='AESVgrid" + svID + "_Footer'>" + footer + "</div>";
        };

        // Child controls are created if needed, then rendered between the header and the link
        // block.
        this.EnsureChildControls(); //render all children..
        RenderChildren(writer); //print .. grid..

        // Filter consumer debug
        if (trace && EnterpriseVersion)
        {
          // With tracing on, each connected filter provider's parameter name and values are
          // listed, telling null values, empty strings and providers without a filter apart.
          foreach (IFilterValues filterProvider in filterProviders)
          {
            if (filterProvider != null)
            {
              traceLog += "<li>Found filter provider:";
              string parameterName = filterProvider.ParameterName;
              ReadOnlyCollection<string> parameterValues = filterProvider.ParameterValues;
              if (parameterName != null && parameterValues != null)
              {
                traceLog = traceLog + "<li>" + SPEncode.HtmlEncode(parameterName) + ":";
                foreach (string parameterValue in parameterValues)
                {
                  if (parameterValue == null)
                  {
                    traceLog += "<li>&nbsp;&nbsp;&quot;(empty)&quot;/null";
                  }
                  else
                  {
                    if (parameterValue.Length == 0)
                    {
                      traceLog += "<li>&nbsp;&nbsp;empty string";
                    }
                    else
                    {
                      traceLog = traceLog + "<li>&nbsp;&nbsp;" + parameterValue;
                    }
                  }
                }
              }
              else
              {
                traceLog += "<li>No filter specified (all).";
              }
            }
            else
            {
              traceLog += "<li>Not connected.";
            }
          }; // for
        }; // trace

        if (exportEnabled)
        {
          // When export is enabled, a body-load handler sets SharePoint's
          // _spSuppressFormOnSubmitWrapper flag to true.
          LicenseText += "<script type='text/javascript'>";
          LicenseText += "_spBodyOnLoadFunctionNames.push('supressSubmitWraper');" +
            "function supressSubmitWraper(){ _spSuppressFormOnSubmitWrapper = true;}";
          LicenseText += "</script>";
        };

        // A reload function is emitted for a timed reload or a negative pageRefreshDelay; in the
        // latter case SQLRefreshCallback calls it after a dialog closes.
        if ((_PageReload > 0) || (pageRefreshDelay < 0))
        {
          string url = System.Web.HttpContext.Current.Request.Url.AbsoluteUri;
          // All trailing '#' characters are trimmed so the reload navigates to the page URL
          // itself.
          if (url.EndsWith("#")) url = url.TrimEnd(new Char[] { '#' });
          if (pageRefreshDelay < 0) //append parameter to URI..
          {
            // aeupdated=1 is appended with '&' or '?' depending on whether the URL already has a
            // query.
            if (url.Contains("?")) url = url + "&aeupdated=1"; else url = url + "?aeupdated=1";
          };
          LicenseText += "<script type=\"text/javascript\">\n";
          this.LicenseText += "function AESVpageReload" + svID + "() {\n";
          // The URL is JavaScript-string-encoded because it sits in a single-quoted literal.
          LicenseText += "  u = '" + HttpUtility.JavaScriptStringEncode(url) + "';";
          if (trace) LicenseText += "  console.log(u);";
          LicenseText += "  window.location.href = u;";
          LicenseText += "}\n";
          // _PageReload counts minutes, so 5 yields a timer of 300000 milliseconds.
          if (_PageReload>0) this.LicenseText += "AESVtimer=setTimeout(\"AESVpageReload" + svID + "();\"," + (_PageReload * 60000) + ");\n";
          LicenseText += "</script>\n";
        };

        // The print link appears only when the grid has rows, preceded by a separator when export
        // is enabled.
        if (printButton && (gridView.Rows.Count >0))
        {
          if (exportEnabled) LicenseText += "&nbsp;&nbsp;|&nbsp;";
          string printbt = "Print..";
          if (!String.IsNullOrEmpty(printButtonLabel)) printbt = printButtonLabel;
          this.LicenseText += "<a class='ms-addnew AESVprint' ID='print' href='javascript:printGrid(\"AESVgrid" + svID + "\");'>" + printbt + "</a>&nbsp;&nbsp;";

          // The Chrome variant copies the page head and the grid straight into a new window's head
          // and body; the other variant writes a whole HTML document and can also copy the _Header
          // and _Footer blocks.
          if (chromeBrowser) LicenseText += "<script type='text/javascript'>" +
                        "function printGrid(wpid) {" +
                          "var printingHead = '';" +
                          "if (document.getElementsByTagName != null) {" +
                            "var HeadData= document.getElementsByTagName('HEAD');" +
                            "if (HeadData.length > 0)" +
                            "printingHead += HeadData[0].innerHTML;" +
                          "}" +
                          "var printingHTML = '<body style=\\\"background-color:white\\\">\\n';" +
                          "printingHTML += '<style>.AESVgrid {font:13px Segoe UI}</style>\\n';" +
                          "printingHTML += '<div class=ms-WPBody>';" +
                          "var wpData = document.getElementById(wpid).innerHTML;" +
                          "printingHTML += wpData;" +
                          "printingHTML += '</div></body>';" +
                          "var printWindow = window.open('','PrintWebPart','toolbar,width=800,height=600,scrollbars,resizable,menubar');" +
                          "printWindow.document.head.innerHTML = printingHead;" +
                          "printWindow.document.body.innerHTML = printingHTML;" +
                          "printWindow.document.close();" +
                          "printWindow.focus();" +
                          "printWindow.print();" +
                        "}</script>";
          else
          {
            LicenseText += "<script type='text/javascript'>" +
                        "function printGrid(wpid) {" +
                          "var printingHTML = '<HTML><HEAD>\\n';" +
                          "if (document.getElementsByTagName != null) {" +
                            "var HeadData= document.getElementsByTagName('HEAD');" +
                            "if (HeadData.length > 0)" +
                            "printingHTML += HeadData[0].innerHTML;" +
                          "}" +
                          "printingHTML += '\\n</HEAD><BODY>\\n';" +
                          "printingHTML += '<div class=ms-WPBody>';";
            // The header block is copied only under the same conditions that gave it its wrapper
            // div, so the lookup finds an element.
            if (printHeader && (!string.IsNullOrEmpty(header))) 
              LicenseText += "printingHTML += document.getElementById(wpid + '_Header').innerHTML;\n";
            LicenseText+= "var wpData = document.getElementById(wpid).innerHTML;" +
                                  "printingHTML += wpData;";
            if (printHeader && (!string.IsNullOrEmpty(footer))) 
              LicenseText += "printingHTML += document.getElementById(wpid + '_Footer').innerHTML;\n";
            LicenseText += "printingHTML += '</div></BODY></HTML>';" +
                            "var printWindow = window.open('','PrintWebPart','toolbar,width=800,height=600,scrollbars,resizable,menubar');" +
                            "printWindow.document.open();" +
                            "printWindow.document.write(printingHTML);" +
                            "printWindow.document.close();" +
                            "printWindow.focus();" +
                            "printWindow.print();" +
                          "}</script>";
          };
        };

        // The addnewitem query parameter overrides the configured setting: '1' turns the link on,
        // any other value turns it off. A configured template shows the link even when it is off.
        bool addNewItem = _AddNewItem;
        if (System.Web.HttpContext.Current.Request.QueryString["addnewitem"] != null)
          addNewItem = (System.Web.HttpContext.Current.Request.QueryString["addnewitem"] == "1");

        if (addNewItem || !string.IsNullOrEmpty(addNewItemTemplate))
        {
          if (exportEnabled || printButton) LicenseText += "&nbsp;&nbsp;|&nbsp;";
          //Add/Edit new SQL item
          string aURI = System.Web.HttpContext.Current.Request.Url.AbsoluteUri;
          if (aURI.Contains("?")) { aURI = aURI.Remove(aURI.IndexOf("?")); };
          string anc = "href='" + aURI + "?addNew=1' target='_self'";
          if (SP2010) 
          {
            // On the dialog path the edit page receives this part's ID as key, unless sqlEditUrl,
            // possibly set moments ago by a header token, replaces it.
            anc = SPContext.Current.Web.Url + "/_layouts/ZALRERAEditWebpart/ZALRERAEdit.aspx?key=" + this.ID+ "&";
            if (!string.IsNullOrEmpty(sqlEditUrl)) anc = sqlEditUrl + "?";
            string extraQP = "";
            if (trace) extraQP = "&AEtrace=1";
            foreach (string key in System.Web.HttpContext.Current.Request.QueryString)
              extraQP += "&" + HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(System.Web.HttpContext.Current.Request.QueryString[key]);
            
            // Inside SPFx the link opens detailUrl in the current frame via openItem with IsDlg=1,
            // addNew=1 and the referrer as Source; the query parameters gathered above are not
            // used there.
            if (isSPFx) anc = "onclick=\"openItem('" + detailUrl + "&IsDlg=1&addNew=1&Source=" + referrerUrl + "');\" style='cursor:pointer'";
            else
            {
              // The template name travels to the edit page as a template parameter.
              if (!string.IsNullOrEmpty(addNewItemTemplate)) extraQP = extraQP + "&template=" + addNewItemTemplate;
              anc = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + anc + "addNew=1" + extraQP + "', title:'" + newRecordTitle + "'," + popupSize + " dialogReturnValueCallback:SQLRefreshCallback})}tdql1();\" href=\"#\"";
            };
          };
          string newRecordCaption = "Add new record";
          if (!string.IsNullOrEmpty(addNewRecordLabel)) newRecordCaption = addNewRecordLabel;
          this.LicenseText += "&nbsp;&nbsp;<a class='AESVnewlink' ID='idHomePageNewLink' " + anc + ">" + newRecordCaption + "</a>";
        };

        // These dialog helpers are emitted only on the SharePoint 2010 path; the add-new links
        // built above call SQLRefreshCallback.
        if (SP2010) {
          LicenseText += "<script type=\"text/javascript\">\n";
          // For SPVersion 15 and above the dialog script is loaded on demand through SP.SOD.
          if (SPVersion>=15) LicenseText += "SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', null);\n";
          LicenseText += "function SQLRefreshCallback(dialogResult, returnValue) {\n";
          if (jsTrace) LicenseText += "alert(returnValue);\n";
          // pageRefreshDelay is in seconds, so 3 delays the refresh by 3000 ms. A negative value
          // calls the reload function whatever the dialog returned; zero refreshes at once, but
          // only when a value came back, reloading the location inside SPFx.
          if (pageRefreshDelay>0) this.LicenseText += "  if (returnValue != null) setTimeout(function(){ SP.UI.ModalDialog.RefreshPage(dialogResult)}, " + (pageRefreshDelay * 1000) + ");\n";
          else if (pageRefreshDelay<0) this.LicenseText += "  AESVpageReload" + svID + "();\n";
          else
          {
            LicenseText += "  if (returnValue != null) {\n";
            if (isSPFx) LicenseText += "    location.reload();\n";
            else LicenseText += "    SP.UI.ModalDialog.RefreshPage(dialogResult);\n";
            LicenseText += "  };\n";
          };
          LicenseText += "};\n";
          // SQLRefreshCallback2 refreshes whatever the return value; SQLRefreshCallback3 navigates
          // to redirectUrl only when a value is returned.
          LicenseText += "function SQLRefreshCallback2(dialogResult, returnValue) {\n";
          if (pageRefreshDelay>0) this.LicenseText += "  setTimeout(function(){ SP.UI.ModalDialog.RefreshPage(dialogResult)}, " + (pageRefreshDelay * 1000) + ");\n";
          else LicenseText += "  SP.UI.ModalDialog.RefreshPage(dialogResult);\n";
          LicenseText += "};\n";
          LicenseText += "function SQLRefreshCallback3(dialogResult, returnValue) {\n";
          if (jsTrace) LicenseText += "alert(returnValue);\n";
          LicenseText += "  if (returnValue != null) window.location.href = '" + redirectUrl + "';\n";
          LicenseText += "};\n";
          // ifr names the parent page's iframe, whose id is AEIF_ followed by this value; openItem
          // enlarges it to 650 before navigating.
          string svIfr = HttpUtility.JavaScriptStringEncode(System.Web.HttpContext.Current.Request.QueryString["ifr"]);
          LicenseText += "function openItem(url) {\n";
          LicenseText += "  window.parent.document.getElementById('AEIF_" + svIfr + "').height=650;\n";
          LicenseText += "  location.href = url;\n";
          LicenseText += "};\n";
          // With a column selector, a dialog result of '1' stores the returned column list in the
          // selectedColumns field and posts back with the target __AESVcolumnselect.
          if (hasColumnSelector) 
          {
            LicenseText += "function SQLColumnsCallback(dialogResult, returnValue) {\n";
            LicenseText += " if(dialogResult == '1') {\n";
            LicenseText += "   document.getElementById('" + selectedColumns.ClientID + "').value = returnValue;\n";
            LicenseText += "   __doPostBack('__AESVcolumnselect', '');\n";
            LicenseText += " }\n";
            LicenseText += "}\n";
          };
          LicenseText += "</script>\n";
        };
        if (trace) traceLog += "<li>PropEditorFix";
        string webUrl = SPContext.Current.Web.ServerRelativeUrl;
        if (trace) traceLog += "<br>Web URL=" + webUrl;
        // A root site's '/' becomes empty so '[aesite]/_layouts' turns into '/_layouts' rather
        // than '//_layouts'.
        if (webUrl == "/") webUrl = "";
        LicenseText += "<script type=\"text/javascript\">\n";
        //** property: onclick etc.
        LicenseText += "function AESVpropEditorFix() {\n";
        // The emitted function checks every input whose value is '...', and if its onclick source
        // holds [aesite] replaces the first occurrence with the web URL. It then strips newlines,
        // the function wrapper, a 'javascript:' prefix and the first pair of braces, and sets the
        // rest back as the onclick attribute.
        LicenseText += "  var elems = document.getElementsByTagName('input');\n";
        LicenseText += "  for (i in elems){\n";
        LicenseText += "    if(elems[i].value == '...') {\n";
        LicenseText += "      var clik = elems[i].onclick.toString();\n"; //get doPostbackUri..
        LicenseText += "      if (clik.indexOf('[aesite]') > 0)\n";
        LicenseText += "      {\n";
        LicenseText += "        clik = clik.replace('[aesite]', '" + webUrl + "');\n";
        LicenseText += "        clik = clik.replace(/\\n/g, '');\n";
        LicenseText += "        clik = clik.replace('function onclick()','');\n";
        LicenseText += "        clik = clik.replace('function onclick(event)','');\n";
        LicenseText += "        clik = clik.replace('javascript:','');\n";
        LicenseText += "        clik = clik.replace('{', '');\n";
        LicenseText += "        clik = clik.replace('}', '');\n";
        if (jsTrace) LicenseText += "alert(clik);\n";
        LicenseText += "        elems[i].setAttribute('onclick', 'javascript:' + clik); \n";
        LicenseText += "      }\n";
        LicenseText += "    }\n";
        LicenseText += "  }\n";
        LicenseText += "}";
        LicenseText += "</script>\n";
        // Registration is keyed by 'AESVpfix', so however many instances render, the page calls
        // the fix once.
        if (!Page.ClientScript.IsStartupScriptRegistered("AESVpfix")) //: startup-script registered -> start after page loaded..
          Page.ClientScript.RegisterStartupScript(typeof(string), "AESVpfix", "AESVpropEditorFix();", true);
        LicenseText += "<script type='text/javascript'>";
        // openAESVDetailsDialog shows an HTML string in a SharePoint modal dialog titled Details,
        // inside a padded div of class AEPopup.
        LicenseText += "function openAESVDetailsDialog(s) {" +
                            "var htmlElement = document.createElement('p');" +
                            "var div = document.createElement('div');" +
                            "div.innerHTML = s;" +
                            "div.style.padding = '10px';" +
                            "div.className = 'AEPopup';" +
                            "htmlElement.appendChild(div);" +
                            "var options = SP.UI.$create_DialogOptions();" +
                            "options.title = 'Details';" +
                            "options.html = htmlElement;" +
                            "SP.UI.ModalDialog.showModalDialog(options);" +
                          "}";
        LicenseText += "</script>";
        if (refreshButton)
        {
          // The event target __AESVrefresh plus this part's ID keeps refreshes of different
          // instances on one page apart.
          LicenseText += "<img src='" + imagePath + "refresh.gif' title='refresh data..' style='cursor:pointer' onclick=\"javascript:__doPostBack('__AESVrefresh" + this.ID + "');\">";
        };


        // Everything appended to LicenseText during this render, including filter-token errors, is
        // written here after the children.
        writer.Write(LicenseText);

        // A tile layout with Licensed at zero gets a full-width notice block; otherwise a
        // non-empty LicenseCode is written with an inline notice.
        if ((isTile) && (Licensed==0)) writer.Write("<div style='clear:both;font-size:12px;line-height:17px;box-sizing:border-box;width:100%;margin-top:6px;background:#eee;padding:8px'><a href='http://www.torvatec.com/apps/page.asp?Q=5753' target=_blank><font color=#c00>Evaluation Version</font></a><br>&copy; 2025 <a href='http://www.torvatec.com' target=_blank>TORVATEC ENGINEERING AG</a></div>");
        else if (LicenseCode != "") writer.Write("<br>" + LicenseCode + "<br><b><a href='http://www.torvatec.com/apps/page.asp?Q=5753'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2025 <a href='http://www.torvatec.com'>TORVATEC ENGINEERING AG</a>)");

        // The footer resolved earlier is written last within the try block.
        if (!string.IsNullOrEmpty(footer)) writer.Write(footer);

      }
      catch (Exception e)
      {
        // An error skips the rest of the try block, so whatever output follows the failing step is
        // missing; the stack trace appears in the trace list below.
        writer.Write("<br>Render Error: " + e.Message);
        traceLog = traceLog + "<li>" + e.StackTrace;
      };
      // This SPFx script is written even after a render error. On load it sizes the parent iframe
      // to this control's scroll height plus 10 pixels, e.g. 410 for 400, and SPFxLink sets the
      // height to 650 before navigating.
      if (isSPFx) 
      {
        string ifr = HttpUtility.JavaScriptStringEncode(System.Web.HttpContext.Current.Request.QueryString["ifr"]);
        string s = "<script type=\"text/javascript\">\n";
        s += "window.onload=function() {window.parent.document.getElementById('AEIF_" + ifr + "').height=document.getElementById('" + this.ClientID + "').scrollHeight + 10};\n";
        s += "function SPFxLink(url) {\n";
        s += "  window.parent.document.getElementById('AEIF_" + ifr + "').height=650;\n";
        s += "  window.location.href = url;\n";
        s += "};\n";
        s += "</script>\n";
        writer.Write(s);
      };
      if (!string.IsNullOrEmpty(javaScript))
      {
        // A value ending in .js is loaded as a file under imagePath; anything else is written as
        // inline script.
        if (javaScript.EndsWith(".js")) 
          writer.Write("<script type='text/javascript' src='" + imagePath + javaScript + "'></script>");
        else writer.Write("<script type='text/javascript'>" + javaScript + "</script>");
      };
      // The trace list includes entries added during this render, including the stack trace of a
      // caught render error.
      if (trace) writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + traceLog + "</ul>");
      // The base grid rules are prepended to the cssStyle field itself, so the configured rules
      // follow and can override them; the tile rule goes before both, while button and pager rules
      // are appended.
      cssStyle = ".AESVgrid TR TD, .AESVgridHeader TH {padding-right:8px} .AESVgridHeader {background:transparent;font-size:12px;color:#777}" + cssStyle;
      if (!string.IsNullOrEmpty(buttonStyle)) cssStyle = cssStyle + " .AESVexport, .AESVprint {min-width:50px;text-align:center;padding:1px 7px 4px 7px;margin-top:5px;display:inline-block;" + buttonStyle + "}";
      if (isTile) cssStyle = ".AESVgridMyWebpart {font-size:12px} " + cssStyle;
      if (!string.IsNullOrEmpty(pagerStyle)) cssStyle = cssStyle + " .AESVpager TD {" + pagerStyle + "}";
      if (!string.IsNullOrEmpty(cssStyle)) writer.Write("<style>" + cssStyle + "</style>");

    }

  }
}

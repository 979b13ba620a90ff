/*
 * Builds the controls of the SQL grid web part for one request and fills the fields that later
 * rendering and data binding read. Settings are layered. Web part properties and appSettings come
 * first. Then comes the pipe-separated options string, taken from the property or from the
 * "options" query parameter. Then an optional mapping text file named after the web part title.
 * Last come query parameters when the page is in tile mode, while AESV_ForcedConnectionString
 * overrides every other connection source. After resolving the connection string the method caches
 * the popup edit arguments under a per-web-part key and evaluates the license key. It then adds
 * the filter bar, record count label, export button and a GridView whose sorting, paging and row
 * events go to handlers of this class, with HideSecrets masking password-like values before text
 * enters the trace log.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Security.Principal;
using System.Collections.Generic;

namespace BrideRel
{
	public partial class ZALRERA : System.Web.UI.WebControls.WebParts.WebPart, ITransformableFilterValues, IWebPartRow
	{
		/// <summary>
		/// Runs once per request before rendering. Every branch below only appends controls or sets
		/// fields, so the order in which controls are added here is the order they appear on the
		/// page.
		/// </summary>
		protected override void CreateChildControls()
		{
            // The part is switched off either by AEdisabled=1 in the query string or by a title
            // ending in "/disabled". Returning here leaves no child controls and skips all
            // configuration, so every field keeps its initial value.
            disabled = (Page.Request.QueryString["AEdisabled"] == "1" || Title.EndsWith("/disabled"));
            if (disabled) return;

            // Placeholder text for myFilterField; a reader of this field sees this message unless
            // something assigns it a real value after this point.
            myFilterField = "Value is empty, Field Connection Consumer called too early (CreateChildControls).";
            
            // Starts from the property value; in tile mode a "pagesize" query parameter can still
            // replace it further down.
            pageSize = _PageSize;
            // Any non-empty "ifr" query parameter switches the detail link to an openItem call
            // instead of a modal dialog, and stops the current query string from being copied into
            // the detail URL.
            isSPFx = !string.IsNullOrEmpty(Page.Request.QueryString["ifr"]);
            // AEtrace=2 turns on only the client-side trace and AEtrace=1 only the server trace
            // log. A "trace" entry in the options string below replaces both flags.
            jsTrace = System.Web.HttpContext.Current.Request.QueryString["AEtrace"] == "2";
            trace = System.Web.HttpContext.Current.Request.QueryString["AEtrace"] == "1";
            // These appSettings give installation-wide defaults; the matching entries in the
            // options string (negativestyle, totalstyle, sqlediturl, timeout) override them for
            // this web part.
            negativeStyle = System.Configuration.ConfigurationSettings.AppSettings["AESV_NegativeStyle"];
            totalStyle = System.Configuration.ConfigurationSettings.AppSettings["AESV_TotalStyle"];
            sqlEditUrl = System.Configuration.ConfigurationSettings.AppSettings["AESV_EditUrl"];
            commandTimeout = System.Configuration.ConfigurationSettings.AppSettings["AESV_CommandTimeout"];

            // Only a non-empty setting replaces emptyComboValue, so a missing key keeps the
            // field's own initial value.
            string emptyCombo = System.Configuration.ConfigurationSettings.AppSettings["AESV_EmptyCombo"];
            if (!string.IsNullOrEmpty(emptyCombo)) emptyComboValue = emptyCombo;

            rowsMessage = System.Configuration.ConfigurationSettings.AppSettings["AESV_NbrRecords"];
            // Default record count text; the {total} token is left in the string for the code that
            // fills the rows label.
            if (string.IsNullOrEmpty(rowsMessage)) rowsMessage = "{total} record(s)";

            // Locals that are set only from the options string and used only inside this method,
            // for pager, popup size, cache and editor group settings.
            string sqlEditCache = "";
            string wpClass = "";
            string pagerPosition = "";
            string pagerMode = System.Configuration.ConfigurationSettings.AppSettings["AESV_PageMode"];
            string pagerAlignment = "";
            string popupWidth = "";
            string popupHeight = "";
            int pagerButtonCount = 10;
            string gridColorName = "";
            string pagerButtons = System.Configuration.ConfigurationSettings.AppSettings["AESV_PageButtons"];
            // Four pager labels separated by semicolons, in the order first, previous, next, last;
            // they are split and assigned by position when the pager mode is set.
            if (string.IsNullOrEmpty(pagerButtons)) pagerButtons = "<<;<;>;>>";
            // Lifetime in minutes of the cached edit arguments, used as an absolute expiry.
            int cacheTimeout = 60;
            bool sqlEditUTC = System.Configuration.ConfigurationSettings.AppSettings["AESV_CacheUTC"] == "1";
            string userGroup = "";

            // The "options" query parameter replaces the whole options property rather than
            // merging with it.
            string localOptions = _Options;
            if (System.Web.HttpContext.Current.Request.QueryString["options"] != null)
            {
                localOptions = System.Web.HttpContext.Current.Request.QueryString["options"];
            }

            // Each segment has the form name=value and only the first '=' splits it, so
            // "filter=a=b" gives name "filter" and value "a=b". A segment with no '=' or with '='
            // at position 0 is taken whole as the name with an empty value. Names are matched in
            // lower case and unknown names change nothing but are still written to the trace log.
            foreach (string ss in localOptions.Split('|'))
            {
                string par = ss;
                string val = "";

                int i = par.IndexOf("=");
                if (i > 0)
                {
                    val = par.Substring(i + 1);
                    par = par.Substring(0, i);
                }

               // Most flags compare against "1", so any other value, including an empty one, sets
               // them to false rather than leaving the earlier setting.
               switch (par.ToLower())
                {
                    case "printbutton":
                        printButtonLabel = val;
                        break;

                    case "addnewrecordbutton":
                        addNewRecordLabel = val;
						break;

					case "css":
						cssStyle = val;
						break;

					case "refreshdelay":
						// The value must be an integer; int.Parse throws on anything else and
						// there is no catch around this loop. The same holds for newflagdays,
						// pagebuttoncount and sqleditcachetimeout.
						pageRefreshDelay = int.Parse(val);
						break;

					case "trace":
						// Values 1, 2 and 3 all turn the server trace on, 2 adds the client trace
						// and 3 the full trace. Any other value turns all three off, overriding
						// the AEtrace query parameter.
						trace = val == "1" || val == "2" || val == "3";
                        jsTrace = val == "2";
                        fullTrace = val == "3";
						break;

                    case "globalformat":
                        globalFormat = val;
                        // Keeps both the raw string and its comma-separated parts.
                        globalFormats = globalFormat.Split(',');
                        break;

                    case "negativestyle":
                        negativeStyle = val;
                        break;

                    case "totalstyle":
                        totalStyle = val;
                        break;

                    case "sqlediturl":
                        sqlEditUrl = val;
                        break;

                    case "googlekey":
                        googleApiKey = val;
                        break;

                    case "sqleditcache":
                        sqlEditCache = val;
                        break;

                    case "boolean":
                        useCheckboxImages = val == "checkbox";
                        break;

                    case "grouping":
                        useGrouping = val == "1";
                        break;

                    case "groupstyle":
                        groupStyle = val;
                        break;

                    case "compatibility":
                        compatibility = val;
                        break;

                    case "exportskipcolumns":
                        // Stored with a trailing semicolon, so "A;B" becomes "A;B;".
                        exportSkipColumns = val + ";";
                        break;

                    case "printheader":
                        printHeader = val == "1";
                        break;

					case "errormessage":
						customErrorMessage = val;
						break;

                    case "combosort":
                        comboSort = val;
                        break;

                    case "bulkedit":
                        bulkEdit = val == "1";
                        break;

					case "newflagdays":
						newFlagDays = int.Parse(val);
						break;

					case "timeout":
						commandTimeout = val;
						break;

					case "addtitle":
						addRecordTitle = val;
						break;

					case "edittitle":
						editRecordTitle = val;
						break;

					case "wpclass":
						wpClass = val;
						break;

					case "pagerposition":
						pagerPosition = val;
						break;

					case "pagermode":
						pagerMode = val;
						break;

					case "pageralign":
						pagerAlignment = val;
						break;

					case "pagebuttoncount":
						pagerButtonCount = int.Parse(val);
						break;

					case "pagerbuttons":
						pagerButtons = val;
						break;

					case "pagerstyle":
						pagerStyle = val;
						break;

					case "menu":
						menuPosition = val;
						break;

					case "elevated":
						elevated = val == "1";
						break;

					case "showcolumns":
						// Same trailing semicolon as exportskipcolumns; showOnlyCheck records that
						// a column list was given at all.
						showOnlyColumns = val + ";";
                        showOnlyCheck = true;
						break;

					case "emptycombo":
						emptyComboValue = val;
						break;

					case "popupwidth":
						// Builds option fragments such as "width:800," and "height:600," that are
						// joined into popupSize and spliced into the showModalDialog argument
						// object, so the trailing comma is required there.
						popupWidth = "width:" + val + ",";
						break;

					case "popupheight":
						popupHeight = "height:" + val + ",";
						break;

					case "menusection":
						menuSectionTag = val;
						break;

					case "dialogtitle":
						dialogTitle = val;
						break;

					case "newrecordtitle":
						newRecordTitle = val;
						break;

					case "headeralign":
						headersLeftAlign = val == "1";
						break;

					case "sqleditcachetimeout":
						// Changes how long the edit arguments stay in the cache; the cache entry
						// is written further down.
						cacheTimeout = int.Parse(val);
						break;

					case "cacheutc":
						sqlEditUTC = val == "1";
						break;

					case "rowsmessage":
						rowsMessage = val;
                        break;

                    case "editors":
                        userGroup = val;
                        break;

                    case "columnselector":
                        // Value 1 puts the column selector button before the filters and 2 after
                        // them; any other value disables the selector.
                        hasColumnSelector = (val == "1" || val == "2");
                        columnSelectorRight = val == "2";
                        break;

                    case "columnpreset":
                        columnSelectorPreset = val;
                        break;

                    case "centerheaders":
                        centerHeaders = val == "1";
                        break;

                    case "closeafterupdate":
                        closeAfterUpdate = val == "1";
                        break;

                    case "exportboolean":
                        exportBoolean = val;
                        break;

                    case "redirect":
                        redirectUrl = val;
                        break;

                    case "rawtext":
                        rawText = val == "1";
                        // "1" renders every column raw. Any other value is taken as a column list
                        // wrapped in semicolons, so "Notes;Body" becomes ";Notes;Body;" and each
                        // name can be matched with its surrounding delimiters.
                        if (!rawText) rawTextColumns = ";" + val + ";";
                        break;

                    case "subtotalformat":
                        subTotalFormat = val;
                        break;

                    case "exportlinebreaks":
                        exportLineBreaks = val == "1";
                        break;

                    case "emptytext":
                        emptyText = val;
                        break;

                    case "gridcolor":
                        gridColorName = val;
                        break;

                    case "refreshbutton":
                        refreshButton = val == "1";
                        break;

                    case "exportheaderrow":
                        exportHeaderRow = val == "1";
                        break;

                    case "filter":
                        filterExpression = val;
                        break;

                    case "buttonstyle":
                        buttonStyle = val;
                        break;

                    case "javascript":
                        javaScript = val;
                        break;

                    case "jquery":
                        loadjQuery = val=="1";
                        break;

                    case "subtotalstyle":
                        // Appends instead of replacing, so several subtotalstyle entries
                        // accumulate in order.
                        subTotalStyle += val;
                        break;
                }

				// Every option is logged whether or not tracing is on. HideSecrets masks password
				// and key values first, and the result is HTML-encoded before joining the log
				// markup.
				traceLog += "<li>Option " + SPEncode.HtmlEncode(HideSecrets(par + "=" + val));
			}

            if (trace) traceLog += "<li><b>CreateChildControls</b>";

            // The counter moves only on the initial request, so a postback reuses the current
            // value instead of taking a new one.
            if (!Page.IsPostBack)
				SQLViewerInstanceCounter++;

			// svID keeps the last four digits, e.g. 10003 becomes 3; it names the print wrapper
			// div of the grid.
			svID = SQLViewerInstanceCounter % 10000;

            if (trace) traceLog += "<li>Instance=" + svID + "<br>Postback=" + Page.IsPostBack + "<br>WPID=" + ID;

            if (trace) traceLog += "<li>.Net Version=" + Environment.Version;
            if (trace) traceLog += "<li>Web URL=" + SPContext.Current.Web.Url;

			// The farm's major build version picks the layouts paths below and the SP 2016 and
			// 2019 license rules; the build number separates those two.
			SPVersion = SPFarm.Local.BuildVersion.Major;
			int build = SPFarm.Local.BuildVersion.Build;

			if (trace) traceLog += "<li>Version=" + version + "<li>SP Version=" + SPVersion + "|Build=" + build;

			// Version 15 and above serve images and the send-mail page from the "/_layouts/15"
			// virtual folder; older farms use the unversioned path.
			if (SPVersion >= 15)
			{
				imagePath = "/_layouts/15/images/BrideRel/";
				sendMailAspx = SPContext.Current.Web.Url + "/_layouts/15/BrideRel/AESendItem.aspx";
			} else
			{
				imagePath = "/_layouts/images/BrideRel/";
				sendMailAspx = SPContext.Current.Web.Url + "/_layouts/BrideRel/AESendItem.aspx";
			}

			// Physical path of the layouts folder. Its "\14" segment is swapped for the running
			// version so that file lookups for the property mapping and license land in the
			// matching hive.
			string libPath = HttpContext.Current.Server.MapPath("~\\_layouts");
            if (SPVersion == 15) libPath = libPath.Replace("\\14", "\\15");
            else if (SPVersion == 16) libPath = libPath.Replace("\\14", "\\16");

            // True whenever the mapped path contains a 14, 15 or 16 folder, so it covers the 2010,
            // 2013 and 2016 hives alike.
            SP2010 = (libPath.Contains("\\14\\") || libPath.Contains("\\15\\") || libPath.Contains("\\16\\"));

            if (trace) traceLog += "<li>2010/2013/2016=" + SP2010;

            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentUICulture;
            int LocaleId = culture.LCID;
            if (trace) traceLog += "<li>Current Locale=" + LocaleId;

            // Uses the current UI culture's LCID as a folder name, so a locale of 1033 yields
            // "/_layouts/1033/images/new.gif".
            newFlag = "<img src='/_layouts/" + LocaleId + "/images/new.gif' alt='New' title='New' class='ms-newgif' />";

            // Tile mode is on when a "wp" query parameter is present. It changes the mapping file
            // name, forces sorting on, enables the query parameter overrides below and fixes the
            // popup width.
            isTile = (System.Web.HttpContext.Current.Request.QueryString["wp"] != null);
            popupSize = popupWidth + popupHeight;

            // The "editors" option names a site group. A missing group makes the indexer throw;
            // the message then goes to LicenseText, which is shown to the user, and isEditor keeps
            // its earlier value.
            if (!string.IsNullOrEmpty(userGroup))
            {
                try
                {
                    SPGroup g = SPContext.Current.Web.SiteGroups[userGroup];
                    isEditor = SPContext.Current.Web.IsCurrentUserMemberOfGroup(g.ID);
                    if (trace) traceLog += "<li>IsEditor="+isEditor;
                }
                catch (Exception ex) { LicenseText += "<br><font color=red>SP Group '<b>"+userGroup+"</b>' Error:"+ex.Message+"</font>";  }
            }

            // The "useragent" query parameter replaces the real header without being lower-cased.
            // The Chrome test is therefore case-sensitive for an override, while the IE test
            // lower-cases again.
            string ua = (System.Web.HttpContext.Current.Request.UserAgent ?? "").ToLower();
            string ua2 = System.Web.HttpContext.Current.Request.QueryString["useragent"];
            if (!string.IsNullOrEmpty(ua2)) ua = ua2;
            chromeBrowser = ua.Contains("chrome/");
            IEBrowser = ua.ToLower().Contains("msie ");
            if (trace) traceLog += "<li>UserAgent="+SPEncode.HtmlEncode(ua)+"|Chrome="+chromeBrowser+"|IE="+IEBrowser;

            // The wpclass option replaces the default AESV class on the web part's outer element.
            if (!string.IsNullOrEmpty(wpClass)) CssClass = wpClass; else CssClass = "AESV";

			string jquerySrc = "https://ajax.googleapis.com/ajax/libs/jquery/1.8.2/jquery.min.js";
            // The script URL doubles as the registration key, so a second instance with the jquery
            // option does not add the same script tag again.
            if (!Page.ClientScript.IsClientScriptBlockRegistered(jquerySrc) && loadjQuery)
            {
                string sScript = string.Format("<script language='javascript' src='{0}'></script>", jquerySrc);
                Page.ClientScript.RegisterClientScriptBlock(GetType(), jquerySrc, sScript);
            }

            // Each property is copied into a local or field and may then be replaced by a query
            // parameter of the listed name, and later by the mapping file or tile parameters.
            string localConnection = _StrConnection;
            sqlQuery = _Query;
            if (string.IsNullOrEmpty(sqlQuery)) sqlQuery = System.Configuration.ConfigurationSettings.AppSettings["AESV_Query"];

            columnWidths = _ColumnWidths;
            if (System.Web.HttpContext.Current.Request.QueryString["columnwidths"] != null) columnWidths = System.Web.HttpContext.Current.Request.QueryString["columnwidths"];

            columnNames = _ColumnNames;
            if (System.Web.HttpContext.Current.Request.QueryString["columnnames"] != null) columnNames = System.Web.HttpContext.Current.Request.QueryString["columnnames"];

            xformations = _Xformations;
            if (System.Web.HttpContext.Current.Request.QueryString["columnformats"] != null) xformations = System.Web.HttpContext.Current.Request.QueryString["columnformats"];

            alternateRowColor = _AlternateRowColor;
            if (System.Web.HttpContext.Current.Request.QueryString["alternaterowcolor"] != null) alternateRowColor = System.Web.HttpContext.Current.Request.QueryString["alternaterowcolor"];

            headerCSS = _HeaderCSS;
            showNbrOfRows = _ShowNbrOfRows;
            // When the "rows" parameter is present, only "1" shows the count and any other value
            // hides it; the columnheaders parameter below works the same way.
            if (System.Web.HttpContext.Current.Request.QueryString["rows"] != null) showNbrOfRows = System.Web.HttpContext.Current.Request.QueryString["rows"] == "1";

            showHeader = _ShowHeader;
            if (System.Web.HttpContext.Current.Request.QueryString["columnheaders"] != null) showHeader = System.Web.HttpContext.Current.Request.QueryString["columnheaders"] == "1";

            showAll = _ShowAll;
            allowSorting = _AllowSorting;
            grouping = _Grouping;

            //SQL Edit properties
            string dbTable = _DBTable;
            // Edit form settings held as locals; they feed the cached edit argument string and can
            // be replaced by the mapping file or tile parameters first.
            string formColumns = _FormColumns;
            string idColumn = _IDColumn;
            string lookupColumns = _LookupColumns;

            totalColumns = _TotalColumns;
            searchFilter = _SearchFilter;
            innerPassword = _InnerPassword;
            // The AESV_Password appSetting replaces the property password; a PWD line in the
            // mapping file or a tile "pwd" parameter can still replace it afterwards.
            string PasswordQ = System.Configuration.ConfigurationSettings.AppSettings["AESV_Password"];
            if (!string.IsNullOrEmpty(PasswordQ)) innerPassword = PasswordQ;

            bool explicitUpdate = _ExplicitUpdate;
            bool allowDelete = _AllowDelete;
            printButton = _PrintButton;
            exportEnabled = _ExportEnabled;

            Gridlines ShowGrid = _Grid;

            // == PropertyMapping support (install root\\Features\\BrideRel directory) ==
            int ip = libPath.LastIndexOf("\\");
            // The mapping file lives in Features\BrideRel beside the layouts folder, named after
            // the web part title. For example, a layouts path "D:\x\y\_layouts" and title "Sales"
            // give "D:\x\y\Features\BrideRel\Sales.txt".
            string pmTitle = this.Title;

            // In tile mode the name comes from the "parameters" query value; GetFileName drops any
            // directory part, so "a\b\Sales" still yields "Sales".
            if (isTile) pmTitle = System.IO.Path.GetFileName(HttpContext.Current.Request.QueryString["parameters"]);

            String pmFile = libPath.Substring(0, ip) + "\\Features\\BrideRel\\" + pmTitle + ".txt";
            if (trace) traceLog += "<li>PropertyMapping=" + pmFile;

            if (System.IO.File.Exists(pmFile))
            {
                try
                {
                    System.IO.StreamReader pmReader = new System.IO.StreamReader(pmFile);
                    String pData = pmReader.ReadToEnd();
                    if (trace) traceLog += "<li>Property Mappings:";
                    pmReader.Close();
                    // Splitting on both newline characters turns each CRLF into an empty entry
                    // between lines. Those entries, and lines whose '=' is missing or first, leave
                    // pName empty and match no case.
                    string[] pRows = pData.Split(Environment.NewLine.ToCharArray());

                    for (int pJ = 0; pJ < pRows.Length; pJ++)
                    {
                        string pName = "", pVal = "";
                        int eqPos = pRows[pJ].IndexOf("=");
                        if (eqPos > 0)
                        {
                            pVal = pRows[pJ].Substring(eqPos + 1);
                            pName = pRows[pJ].Substring(0, eqPos);
                            if (trace) traceLog += "<br>- " + HideSecrets(pName + "=" + pVal);
                        }

                        // Names are matched case-sensitively, and yes/no settings are true only
                        // for the exact text "yes".
                        switch (pName)
                        {
                            case "StrConnection": localConnection = pVal; break;
                            case "PWD": innerPassword = pVal; break;
                            case "Query": sqlQuery = pVal; break;
                            case "SearchFilters": searchFilter = pVal; break;
                            case "ColumnFormatting": xformations = pVal; break;
                            case "ColumnWidths": columnWidths = pVal; break;
                            case "ColumnNames": columnNames = pVal; break;
                            case "AlternatingRowColor": alternateRowColor = pVal; break;
                            case "HeaderCSSStyle": headerCSS = pVal; break;
                            case "ShowNbrOfRecords": showNbrOfRows = pVal == "yes"; break;
                            case "ShowColumnHeaders": showHeader = pVal == "yes"; break;
                            case "ShowAllEntries": showAll = pVal == "yes"; break;
                            case "AllowColumnSorting": allowSorting = pVal == "yes"; break;
                            case "EnableGrouping": grouping = pVal == "yes"; break;
                            case "DatabaseTable": dbTable = pVal; break;
                            case "FormFields": formColumns = pVal; break;
                            case "UniqueIDColumn": idColumn = pVal; break;
                            case "LookupColumns": lookupColumns = pVal; break;
                            case "TotalColumns": totalColumns = pVal; break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A read failure is logged even with tracing off and leaves every setting as
                    // it was before the file was read.
                    traceLog += "<li>" + pmFile + " Error:" + ex.Message;
                }
            }

            //Read Querystring Parameters from Tile Reader Parameter List, If Tile reader mode
            if (isTile)
            {
                // Tile parameters are applied last and replace property, option and mapping file
                // values. Sorting is always enabled in this mode.
                allowSorting = true;

                if (HttpContext.Current.Request.QueryString["query"] != null)
                    sqlQuery = HttpContext.Current.Request.QueryString["query"];

                if (HttpContext.Current.Request.QueryString["connection"] != null)
                    localConnection = HttpContext.Current.Request.QueryString["connection"];

                if (HttpContext.Current.Request.QueryString["pwd"] != null)
                    innerPassword = HttpContext.Current.Request.QueryString["pwd"];

                if (HttpContext.Current.Request.QueryString["filter"] != null)
                    searchFilter = HttpContext.Current.Request.QueryString["filter"];

                if (HttpContext.Current.Request.QueryString["pagesize"] != null)
                    pageSize = int.Parse(HttpContext.Current.Request.QueryString["pagesize"]);

                if (HttpContext.Current.Request.QueryString["columnnames"] != null)
                    columnNames = HttpContext.Current.Request.QueryString["columnnames"];

                if (HttpContext.Current.Request.QueryString["formatting"] != null)
                    xformations = HttpContext.Current.Request.QueryString["formatting"];

                if (HttpContext.Current.Request.QueryString["totalcolumns"] != null)
                    totalColumns = HttpContext.Current.Request.QueryString["totalcolumns"];

                if (HttpContext.Current.Request.QueryString["dbtable"] != null)
                    dbTable = HttpContext.Current.Request.QueryString["dbtable"];

                if (HttpContext.Current.Request.QueryString["idcolumn"] != null)
                    idColumn = HttpContext.Current.Request.QueryString["idcolumn"];

                if (HttpContext.Current.Request.QueryString["formcolumns"] != null)
                    formColumns = HttpContext.Current.Request.QueryString["formcolumns"];

                if (HttpContext.Current.Request.QueryString["explicitupdate"] != null)
                    explicitUpdate = HttpContext.Current.Request.QueryString["explicitupdate"] == "1";

                if (HttpContext.Current.Request.QueryString["allowdelete"] != null)
                    allowDelete = HttpContext.Current.Request.QueryString["allowdelete"] == "1";

                if (HttpContext.Current.Request.QueryString["print"] != null)
                    printButton = HttpContext.Current.Request.QueryString["print"] == "1";

                if (HttpContext.Current.Request.QueryString["export"] != null)
                    exportEnabled = HttpContext.Current.Request.QueryString["export"] == "1";

                if (HttpContext.Current.Request.QueryString["grid"] != null)
                {
                    string gridInt = HttpContext.Current.Request.QueryString["grid"];
                    int gridNumber = 0;
                    // Any integer is cast to Gridlines as is; a non-numeric value leaves the
                    // earlier grid setting.
                    if (int.TryParse(gridInt, out gridNumber)) ShowGrid = (Gridlines)gridNumber;
                }
            }

            // A forced connection string from appSettings wins over properties, mapping file and
            // tile parameters.
            string EnterpriseConnection = System.Configuration.ConfigurationSettings.AppSettings["AESV_ForcedConnectionString"];
            if (!string.IsNullOrEmpty(EnterpriseConnection)) connectionString = EnterpriseConnection;
            else
            {
                connectionString = localConnection;
                // An empty value falls back to the AESV_ConnectionString appSetting. A value in
                // square brackets, such as "[Reports]", is looked up by name in the
                // connectionStrings section.
                if (string.IsNullOrEmpty(connectionString)) connectionString = System.Configuration.ConfigurationSettings.AppSettings["AESV_ConnectionString"];
                else if (connectionString.StartsWith("[") && connectionString.EndsWith("]"))
                {
                    string connectionStringMapping = connectionString.Substring(1, connectionString.Length - 2);
                    if (trace) traceLog += "<li>Connection String Lookup="+connectionStringMapping;
                    try
                    {
                        // A missing name makes the indexer return null, so reading
                        // ConnectionString throws. The catch logs the name, and connectionString
                        // keeps the bracketed text.
                        connectionString = System.Configuration.ConfigurationManager.ConnectionStrings[connectionStringMapping].ConnectionString;
                    }
                    catch (Exception ex)
                    {
                        LicenseText += "<br>ConnectionString not found: " + connectionStringMapping + "/" + ex.Message;
                    }
                }
            }
            // The mapping has the form "old~new" and replaces every occurrence of old in the
            // connection string. A '~' at position 0 or no '~' leaves the string unchanged.
            string connstrmap = System.Configuration.ConfigurationSettings.AppSettings["AESV_ConnectionStringMapping"];
            if (!string.IsNullOrEmpty(connstrmap) && !string.IsNullOrEmpty(connectionString))
            {
                int connstrsep = connstrmap.IndexOf("~");
                if (connstrsep > 0)
                {
                    string csReplace = connstrmap.Substring(0, connstrsep);
                    string csWith = connstrmap.Substring(connstrsep + 1);
                    connectionString = connectionString.Replace(csReplace, csWith);
                }
            }
            // Traced through HideSecrets so password keywords are masked.
            if (trace) traceLog += "<li>Connection String=" + HideSecrets(connectionString);

            //SQL Editing Options
            string sqlEditStr = connectionString;

            bool sqlEditTrace = false;
            // The edit options use the same name=value|... syntax as the main options, but only
            // connectionstring and trace are read here. The whole string is still passed on inside
            // the cached arguments.
            foreach (string ss in _SQLEditOptions.Split('|'))
            {
                string par = ss;
                string val = "";

                int i = par.IndexOf("=");
                if (i > 0)
                {
                    val = par.Substring(i + 1);
                    par = par.Substring(0, i);
                }

                switch (par.ToLower())
                {
                    case "connectionstring":
                        sqlEditStr = val;
                        break;

                    case "trace":
                        sqlEditTrace = (val == "1");
                        break;
                }

                if (trace) traceLog += "<li>SQL Edit Option " + HideSecrets(par + "=" + val);
            }

            // Builds one '¦'-separated string for the edit popup. Any code that splits it depends
            // on the position of each field, so fields must not be inserted or reordered. "/trace"
            // is appended to the submit field itself, not added as a separate field. The password
            // sits between two separators, which is the pattern HideSecrets masks.
            string sqlEditInfo = sqlEditStr;
            sqlEditInfo += "¦" + innerPassword;
            sqlEditInfo += "¦" + dbTable;
            sqlEditInfo += "¦" + formColumns;
            sqlEditInfo += "¦" + idColumn;
            sqlEditInfo += "¦" + lookupColumns;
            sqlEditInfo += "¦" + _FormStyle;
            sqlEditInfo += "¦" + _LabelStyle;
            sqlEditInfo += "¦" + _Layout;
            sqlEditInfo += "¦" + _Submit;
            if (sqlEditTrace) sqlEditInfo += "/trace";
            sqlEditInfo += "¦" + _NbrColumns;
            sqlEditInfo += "¦" + _NbrRows;
            sqlEditInfo += "¦" + _ReadOnly;
            sqlEditInfo += "¦" + allowDelete;
            sqlEditInfo += "¦" + explicitUpdate;
            sqlEditInfo += "¦" + _SqlEditHeaderText;
            sqlEditInfo += "¦" + HttpContext.Current.Request.Url.AbsoluteUri;
            sqlEditInfo += "¦" + _SQLEditOptions;
            sqlEditInfo += "¦" + _SQLEditLicenseKey;

            if (trace) traceLog += "<li>Popup Arguments=" + HideSecrets(sqlEditInfo);
            // One cache entry per web part ID, which detailUrl passes on as "key".
            string cacheID = "ZalreRaEditArgs_" + ID;
            if (trace) traceLog += "<li>SQL Edit Cache Key=" + cacheID;

            // New entries get an absolute expiry cacheTimeout minutes from now, converted to UTC
            // when the cacheutc option is set, with no sliding expiration.
            if (HttpContext.Current.Cache[cacheID] == null)
            {
                if (sqlEditUTC) HttpContext.Current.Cache.Insert(cacheID, sqlEditInfo, null, DateTime.Now.AddMinutes(cacheTimeout).ToUniversalTime(), System.Web.Caching.Cache.NoSlidingExpiration);
                else HttpContext.Current.Cache.Insert(cacheID, sqlEditInfo, null, DateTime.Now.AddMinutes(cacheTimeout), System.Web.Caching.Cache.NoSlidingExpiration);
                if (trace) traceLog += "<li>SQL Edit parameters added to cache:" + cacheID;
            }
            else
            {
                string cacheData = (String)HttpContext.Current.Cache[cacheID];
                if (trace) traceLog += "<li>SQL Edit Cache=" + HideSecrets(cacheData);
                // An entry is rewritten only when its content changed or sqleditcache=1 forces it.
                // A rewrite also restarts the expiry, while an unchanged entry keeps its original
                // expiry.
                if (cacheData != sqlEditInfo || sqlEditCache=="1")
                {
                    HttpContext.Current.Cache.Remove(cacheID);
                    if (sqlEditUTC) HttpContext.Current.Cache.Insert(cacheID, sqlEditInfo, null, DateTime.Now.AddMinutes(cacheTimeout).ToUniversalTime(), System.Web.Caching.Cache.NoSlidingExpiration);
                    else HttpContext.Current.Cache.Insert(cacheID, sqlEditInfo, null, DateTime.Now.AddMinutes(cacheTimeout), System.Web.Caching.Cache.NoSlidingExpiration);
                    if (trace) traceLog += "<li>SQL Edit parameters updated in cache:" + cacheID;
                }
            }

            // {v} is left for the record's ID value to be filled in per row. Outside SPFx every
            // current query parameter except AESEId is appended URL-encoded, so "?a=1&AESEId=5"
            // adds only "&a=1".
            detailUrl = SPContext.Current.Web.Url + "/_layouts/ZALRERAEditWebpart/ZALRERAEdit.aspx?key=" + ID + "&AESEId={v}";
            if (!isSPFx)
            {
                foreach (String qs in HttpContext.Current.Request.QueryString)
                {
                    if (qs != "AESEId") detailUrl += "&" + HttpUtility.UrlEncode(qs) + "=" + HttpUtility.UrlEncode(HttpContext.Current.Request.QueryString[qs]);
                }
            }
            
            String popupRefresh = "";
            // When the page has an auto-refresh delay, opening a popup first clears the AESVtimer
            // timeout so the page does not reload under the dialog.
            if (_PageReload > 0) popupRefresh = "clearTimeout(AESVtimer);";

            // Tile mode ignores the popupwidth and popupheight options and fixes only the width.
            if (isTile) popupSize = "width:400,";

            // '&' and quote characters are percent-encoded so the URL survives as the Source
            // parameter inside the single-quoted JavaScript string.
            referrerUrl = HttpContext.Current.Request.Url.PathAndQuery.Replace("&", "%26").Replace("'", "%27");
            // Both popup strings are attribute fragments that end by closing the tag with '>'.
            // They contain [params] and [title] placeholders for the code that emits the links,
            // and after closing the dialog they call SQLRefreshCallback. The add-new link always
            // uses the modal dialog, even in SPFx.
            if (isSPFx)
                detailPopup = "onclick=\"openItem('" + detailUrl + "&IsDlg=1&Source=" + referrerUrl + "');\" style='cursor:pointer'>";
            else
                detailPopup = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + detailUrl + "[params]', title:'[title]'," + popupSize + " dialogReturnValueCallback:SQLRefreshCallback})} " + popupRefresh + "tdql1();\" href=\"#\">";
            addNewPopup = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + detailUrl + "&AddNew=1[params]', title:'[title]'," + popupSize + " dialogReturnValueCallback:SQLRefreshCallback})} " + popupRefresh + "tdql1();\" href=\"#\">";

            // The key is looked up in order: property, then the AESV, AESX and AEWB appSettings,
            // then License.txt beside the layouts folder, and last a tile "lk" parameter.
            string licenseKey = _LicenseKey;
            if (string.IsNullOrEmpty(licenseKey)) licenseKey = System.Configuration.ConfigurationSettings.AppSettings["AESV"];
            if (string.IsNullOrEmpty(licenseKey)) licenseKey = System.Configuration.ConfigurationSettings.AppSettings["AESX"];
            if (string.IsNullOrEmpty(licenseKey)) licenseKey = System.Configuration.ConfigurationSettings.AppSettings["AEWB"];

            if (string.IsNullOrEmpty(licenseKey))
            {
                try
                {
                    if (trace) traceLog += "<li>LicPath=" + libPath;
                    int ipos = libPath.LastIndexOf("\\");
                    string licPath = libPath.Substring(0, ipos) + "\\Features\\BrideRel\\License.txt";
                    if (trace) traceLog += "<br>LicFile=" + licPath;
                    // A missing or unreadable file is only traced; licenseKey then stays empty.
                    StreamReader sr = new StreamReader(licPath);
                    licenseKey = sr.ReadToEnd();
                    if (trace) traceLog += "<br>LicKey=[" + licenseKey + "]";
                    sr.Close();
                }
                catch (Exception ex)
                {
                    if (trace) traceLog += "<li>License File Read Error:" + ex.Message;
                }
            }

            if (string.IsNullOrEmpty(licenseKey) && isTile) licenseKey = HttpContext.Current.Request.QueryString["lk"];

            if (string.IsNullOrEmpty(licenseKey))
            {
                // Without any key, a non-tile page gets an evaluation window of FilterNumber days
                // counted from _InstallDate, and Licensed is set to 4 while it lasts. A tile page
                // without a key sets neither value.
                if (!isTile)
                {
                    TimeSpan ts = DateTime.Now - _InstallDate;

                    if (ts.Days > FilterNumber) { LicenseCode = "30 day Evaluation period has expired!"; }
                    else
                    {
                        Licensed = 4;
                        LicenseCode = "30 day Evaluation period: " + (FilterNumber - ts.Days) + " days left";
                    }
                }
            }
            else
            {
                try
                {
                    // LicenseCode starts as invalid and is cleared only when every check below
                    // passes. Any parse or index failure while reading the key's parts ends in the
                    // catch with "License Key Error".
                    LicenseCode = "Invalid License Key";
                    //AESV-2-1234-90-1217+123456576685856455635AA (90 days, 1200 uses) 
                    //AESV-3-1234-90-1217+123456576685856455635AA (90 days, 1200 uses) 
                    //AESX-2-1234-90-1217-1200+....[SharePoint 2010]
                    //AESX-3-1234-90-1217-1200+....[SharePoint 2013]
                    //AEWB-9-8234-100+123456576685856455635AA
                    string[] licString = licenseKey.Split('-');

                    // Only the listed prefix and type combinations are checked further; any other
                    // key keeps the invalid message.
                    if (licString[0] == "AESV" && licString[1] == "2" ||
                        licString[0] == "AESX" && (licString[1] == "2" || licString[1] == "3") ||
                        licString[0] == "AEWB")
                    {

                        int val1 = int.Parse(licString[2]);
                        int val2 = int.Parse(licString[3]);
                        int val3 = int.Parse(licString[4]);

                        // On version 16 farms the second numeric field must reach a build-specific
                        // threshold unless the third field is 11.
                        if (SPVersion == 16 && build > 10000 && val2 < 28130 && val3 != 11) LicenseCode = "No valid SP 2019 License Key";
                        else if (SPVersion == 16 && val2 < 27254 && val3 != 11) LicenseCode = "No valid SP 2016 License Key";
                        else
                        {

                            // A check value computed from the prefix letters and numeric fields
                            // must equal the sixth field. The AEWB and AESV prefixes use a shorter
                            // formula.
                            int changingload = (licString[0][2] - 64) * 1000 + (licString[0][3] - 64);
                            int checkval = ((val1 + val2 + val3 + changingload) % 999);

                            if (licString[0] == "AEWB" || licString[0] == "AESV") checkval = (val1 + val2) % 99;

                            // The enterprise flag is set from the third field before the check
                            // value is compared, and it decides whether the filter bar is built.
                            EnterpriseVersion = val3 > 10;

                            if (checkval == int.Parse(licString[5]))
                            {
                                // The days elapsed since the fixed base date are compared with the
                                // second field, so the key is valid up to that day count. A third
                                // field of 11 marks an evaluation key that shows the remaining
                                // days.
                                DateTime baseDate = new System.DateTime(1951, 10, 17);
                                TimeSpan ts = DateTime.Now - baseDate;
                                int days = ts.Days;

                                if (days <= val2)
                                {
                                    LicenseCode = "";
                                    Licensed = 4;
                                    if (val3 == 11)
                                    {
                                        LicenseCode = "Evaluation copy: " + (val2 - days) + " days left";
                                        EnterpriseVersion = true;
                                    }
                                }
                                else LicenseCode = "Trial License has expired!";
                            }
                        }
                    }
                }
                catch
                {
                    LicenseCode = "License Key Error";
                }

            }
            // With no install date recorded, any license message is cleared, whatever the checks
            // above set.
            if (InstallDate == DateTime.MinValue) LicenseCode = "";
            if (trace) traceLog += "<li>Licensed=" + Licensed;

            // The base class's controls come first; everything below is appended after them.
            base.CreateChildControls();

            // A header style of the form "main|group" is split at the first '|', giving the group
            // header style and the column header style.
            if (headerCSS.Contains("|"))
            {
                int grp = headerCSS.IndexOf("|");
                headerGrp = headerCSS.Substring(grp+1);
                headerCSS = headerCSS.Substring(0, grp);
            }

            // Nothing below is added without a connection string; a message goes to LicenseText
            // instead.
            if (!string.IsNullOrEmpty(connectionString))
            {

                if (!string.IsNullOrEmpty(totalColumns))
                {
                    // The suffixes "/all" and "/avg" switch on full totals and averages, and
                    // Replace removes them anywhere in the string. Each remaining name then gets
                    // entries at the same index in three parallel lists, holding the name, its
                    // running total and its group total; for example "Qty;Price/avg" yields Qty
                    // and Price with averages on.
                    allTotals = totalColumns.EndsWith("/all");
                    if (allTotals) totalColumns = totalColumns.Replace("/all", "");

                    averages = totalColumns.EndsWith("/avg");
                    if (averages) totalColumns = totalColumns.Replace("/avg", "");

                    foreach (string ss in totalColumns.Split(';'))
                    {
                        ColSumNames.Add(ss);
                        ColSumValue.Add(0);
                        ColSumGroupValue.Add(0);
                    }
                }

				if (trace) traceLog += "<li>SQL Query=" + sqlQuery;

				if (!string.IsNullOrEmpty(sqlQuery))
				{

				//
				// Build Filter
				//

				if (!string.IsNullOrEmpty(searchFilter) && EnterpriseVersion)
				{
					// The filter bar is built only for an enterprise license. A "/align" suffix
					// forces the table layout.
					bool needcell = false;
                    if (searchFilter.EndsWith("/align")) { needcell = true; searchFilter = searchFilter.Replace("/align", ""); }

					// All five arrays are split from the same string so each has one slot per
					// filter; every slot is overwritten while parsing below.
					sFilter = searchFilter.Split(';');
					sPreset = searchFilter.Split(';');
					sCompar = searchFilter.Split(';');
					sOperat = searchFilter.Split(';');
					sLookup = searchFilter.Split(';');

					for (int i = 0; i < sFilter.Length; i++)
					{
						// A date filter also forces the table layout, whether it is written as
						// "#", after a new-line "~", or after a label "|".
						if (sFilter[i].StartsWith("#") || sFilter[i].StartsWith("~#") || sFilter[i].Contains("|#"))
                            needcell = true;
					}

					// The outer div is closed after the filters, buttons, column selector and
					// hidden field have been added.
					Controls.Add(new LiteralControl("<div class=AESVFilter style='background-color:#f3f3f3; width:100%; padding-left:2px; margin-top:5px; margin-bottom:4px'>"));

					if (needcell)
					{
						Controls.Add(new LiteralControl("<table class=AESVFilter style='border-collapse:separate;border-spacing:4px;background-color:#f3f3f3'><tr>"));

						if (SPVersion == 14) cssStyle = ".ms-dtinput {padding-right:3px} " + cssStyle;
					}

                    // An empty placeholder control is added here so the column selector button
                    // appears before the filters; with the right-hand setting it is added after
                    // them instead. Its text is set elsewhere.
                    if (hasColumnSelector && !columnSelectorRight)
                    {
                        columnSelectButton = new LiteralControl();
                        Controls.Add(columnSelectButton);
                    }

					// Each filter spec is peeled in a fixed order: "~" for a new row, "Label|",
					// ":width", "\select..." lookup, "=preset", a comparison suffix, "+" for OR,
					// "!@" for an auto-postback combo, then a type prefix (@ combo, # date, % date
					// range, * password, none for text). For example "+Country>=:80" gives width
					// 80, comparison ">=", operator OR and column Country.
					for (int i = 0; i < sFilter.Length; i++)
					{
						Label lbl = new Label();
						lbl.ID = "AESQLtboxlbl" + i;

						// Every filter after the first gets leading spacing, as does the first one
						// when any filter starts a new row.
						if (i > 0 || searchFilter.Contains("~")) lbl.Text = "&nbsp;&nbsp;";

						string filter = sFilter[i];
						bool startOnNewLine = filter.StartsWith("~");
						if (startOnNewLine)
						{
							//AddNewRow
							filter = filter.Substring(1);
							if (needcell) Controls.Add(new LiteralControl("</tr><tr>"));
							else Controls.Add(new LiteralControl("<br/>"));
						}

						string misc = "";
						if (filter.Contains("|"))
						{
							int j = filter.IndexOf("|");
							misc = filter.Substring(0, j);
							filter = filter.Substring(j + 1);
						}

						string staticfilter = "";
						string width = "";
						// These per-index flags are reset here so a value left from earlier cannot
						// carry over to this filter.
						sqlFilter[i] = false;
                        comboIsCascaded[i] = false;
						if (filter.Contains(":"))
						{
							int j = filter.IndexOf(":");
							width = filter.Substring(j + 1);
							filter = filter.Substring(0, j);
						}
						sLookup[i] = "";
						// "\select" is found case-insensitively and everything after the first
						// backslash is kept as the lookup query. A '{' in it marks the combo as
						// cascaded, i.e. depending on another value.
						if (filter.ToLower().Contains("\\select"))
						{
							int j = filter.IndexOf("\\");
							sLookup[i] = filter.Substring(j + 1);
							filter = filter.Substring(0, j);

                            comboIsCascaded[i] = sLookup[i].Contains("{");
						}

						// A trailing '=' is not a preset, so ">=" and "<=" suffixes survive to the
						// comparison check. Text after the first '=' becomes the preset.
						if (filter.Contains("=") && !filter.EndsWith("="))
						{
							int j = filter.IndexOf("=");
							staticfilter = filter.Substring(j + 1);
							filter = filter.Substring(0, j);

                            if (staticfilter.Contains("{uid}"))
                            {
                                string userID = HttpContext.Current.User.Identity.Name;
                                if (trace) traceLog += "<li>User.Identity.Name=" + userID;
                                if (userID.Contains("adfs|"))
                                {
                                    j = userID.LastIndexOf("|");
                                    userID = userID.Substring(j+1);
                                }

                                if (userID.Contains("@")) userID = userID.Split('@')[0];
                                else if (userID.Contains("\\")) userID = userID.Split('\\')[1];
                                if (trace) traceLog += "<li>preset {uid}=" + userID;
                                if (!string.IsNullOrEmpty(userID)) staticfilter = staticfilter.Replace("{uid}", userID);
                            }

                            // Date tokens use unpadded numbers, so March gives "3" and the 5th
                            // gives "5".
                            if (staticfilter.Contains("{year}")) staticfilter = staticfilter.Replace("{year}", DateTime.Today.Year.ToString());
                            if (staticfilter.Contains("{month}")) staticfilter = staticfilter.Replace("{month}", DateTime.Today.Month.ToString());
                            if (staticfilter.Contains("{day}")) staticfilter = staticfilter.Replace("{day}", DateTime.Today.Day.ToString());
						
                            // The preset "cascaded" only flags the combo as cascaded and leaves it
                            // with no preset.
                            if (staticfilter == "cascaded") {staticfilter = ""; comboIsCascaded[i]=true; }
                        }
                        else if (filter.StartsWith("@") && HttpContext.Current.Request.QueryString[filter.Substring(1)] != null)
                        {
                            // A combo filter with no preset takes its preset from the query
                            // parameter named after it, so "@Region" reads "Region".
                            staticfilter = HttpContext.Current.Request.QueryString[filter.Substring(1)];
                        }


						// The two-character suffixes are tested after the one-character ones.
						// "X>=" ends in '=', so it skips the '>' test and is caught by the ">="
						// test.
						sCompar[i] = "=";
						string display = ":";
						if (filter.EndsWith(">"))
						{
							sCompar[i] = ">";
							filter = filter.Substring(0, filter.Length - 1);
							display = " >";
						}
						if (filter.EndsWith("<"))
						{
							sCompar[i] = "<";
							filter = filter.Substring(0, filter.Length - 1);
							display = " <";
						}
						if (filter.EndsWith(">="))
						{
							sCompar[i] = ">=";
							filter = filter.Substring(0, filter.Length - 2);
							display = " >=";
						}
						if (filter.EndsWith("<="))
						{
							sCompar[i] = "<=";
							filter = filter.Substring(0, filter.Length - 2);
							display = " <=";
						}

						// Filters are joined with AND unless the spec starts with '+'.
						sOperat[i] = "AND";
						if (filter.StartsWith("+"))
						{
							filter = filter.Substring(1);
							sOperat[i] = "OR";
						}

						// Only the '!' is removed, so the remaining '@' still selects a drop-down
						// below.
						bool autopostback = false;
						if (filter.StartsWith("!@"))
						{
							filter = filter.Substring(1);
							autopostback = true;
						}

						// The cleaned name and preset stay in the per-index fields for use after
						// this method.
						sFilter[i] = filter;
                        sPreset[i] = staticfilter;
						string col = filter;
						// The shown label drops one leading type character; a "Label|" prefix
						// replaces it entirely.
						if (filter.StartsWith("@") || filter.StartsWith("!") || filter.StartsWith("#") || filter.StartsWith("*") || filter.StartsWith("%")) col = col.Substring(1);
						if (misc != "") col = misc;

						lbl.Text += "<nobr><span class=AESVFilterLabel>" + col + display + "</span>&nbsp;</nobr>";
						lbl.EnableViewState = false;

						if (needcell) Controls.Add(new LiteralControl("<td>"));
						Controls.Add(lbl);
						if (needcell) Controls.Add(new LiteralControl("</td><td>"));

                        // One list is added for every filter, not only combos, so its index stays
                        // in step with i.
                        comboValues.Add(new ArrayList());

						if (filter.StartsWith("@"))
						{
							combo[i] = new DropDownList();
							combo[i].ID = "AESQ" + ID + "combo" + i;
							// A combo posts back on change when it was marked with "!@" or when no
							// search button is configured.
							combo[i].AutoPostBack = autopostback || string.IsNullOrEmpty(_SearchFilterButton);
							if (width != "") combo[i].Width = int.Parse(width);
							combo[i].EnableViewState = true;
							string combofilter = staticfilter;

                            // A preset applies only on the first load and not when it starts with
                            // '['. On postbacks the user's choice is restored from view state.
                            if (combofilter != "" && !combofilter.StartsWith("[") && !Page.IsPostBack)
                            {
                                combo[i].SelectedValue = combofilter;
                                if (trace) traceLog += "<li>Filter Preset=" + combofilter;
                            }

                            hasFilterCombos = true;
							Controls.Add(combo[i]);
						}
                        else if (filter.StartsWith("#"))
                        {
                            String controlID = filter.Substring(1);
                            // The date picker uses the web's locale. A "{today}" preset selects
                            // the current date and any other preset must parse as a date or is
                            // ignored.
                            dtc[i] = new DateTimeControl();
                            dtc[i].ID = "AESQ" + ID + "dtc" + i;
                            dtc[i].LocaleId = SPContext.Current.Web.Locale.LCID;
                            dtc[i].DateOnly = true;
                            dtc[i].EnableViewState = false;
                            dtc[i].CssClassTextBox = "ms-input AESVdtbox";
                            cssStyle += " .AESVdtbox {width:100px}";

                            if (staticfilter != "" && !Page.IsPostBack)
                            {
                                if (staticfilter == "{today}") dtc[i].SelectedDate = DateTime.Today;
                                else
                                {
                                    if (trace) traceLog += "<li>Date Filter Preset=" + staticfilter;
                                    DateTime dt;
                                    if (DateTime.TryParse(staticfilter, out dt)) dtc[i].SelectedDate = dt;
                                }
                            }

                            // A query parameter named after the filter without '#' overrides the
                            // preset, and is applied on postbacks too.
                            if (HttpContext.Current.Request.QueryString[controlID] != null)
                            {
                                String val = HttpContext.Current.Request.QueryString[controlID];
                                if (trace) traceLog += "<li>Date Filter QS Preset=" + val;
                                DateTime dt;
                                if (DateTime.TryParse(val, out dt)) dtc[i].SelectedDate = dt;
                            }

                            Controls.Add(dtc[i]);
                        }
                        else if (filter.StartsWith("%"))
                        {
                            // A date range combo lists the '¦'-separated tokens of the preset.
                            // Each value is "start»end", where end is the first day after the
                            // range.
                            if (trace) traceLog += "<br>DateRangeFilter=" + staticfilter;
                            combo[i] = new DropDownList();
                            combo[i].ID = "AESQ" + ID + "daterangecombo" + i;

                            combo[i].EnableViewState = true;
                            bool hascustom = false;
                            if (!string.IsNullOrEmpty(staticfilter))
                            {
                                string[] ranges = staticfilter.Split('¦');
                                for (int iri = 0; iri < ranges.Length; iri++)
                                {
                                    string rangeValue = "", rangeName = "";
                                    if (ranges[iri] == "{currentday}") 
                                    { 
                                        rangeValue = DateTime.Today.ToShortDateString() + "»" + DateTime.Today.AddDays(1).ToShortDateString();
                                        rangeName = "Today"; 
                                    }
                                    else if (ranges[iri] == "{currentmonth}") 
                                    { 
                                        // The current month runs from the 1st to the 1st of the
                                        // next month.
                                        DateTime d1 = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                                        DateTime d2 = d1.AddMonths(1);
                                        rangeValue = d1.ToShortDateString() + "»" + d2.ToShortDateString();
                                        rangeName = "Current Month";
                                    }
                                    else if (ranges[iri] == "{currentquarter}")
                                    {
                                        
                                        // Quarter start month is 3*ceil(month/3)-2; May gives
                                        // ceil(5/3)=2 and start month 4, so the range is 1 April
                                        // to 1 July.
                                        int y = DateTime.Today.Year;
                                        decimal n = Math.Ceiling((decimal)DateTime.Today.Month / 3);
                                        int m0 = (3 * (int)n - 2);
                                        DateTime d1 = new DateTime(y, m0, 1);
                                        DateTime d2 = d1.AddMonths(3);
                                        rangeValue = d1.ToShortDateString() + "»" + d2.ToShortDateString();
                                        rangeName = "Current Quarter";
                                    }
                                    else if (ranges[iri] == "{lastquarter}")
                                    {
                                        // The previous quarter is the current quarter start minus
                                        // three months. AddMonths rolls the year back, so in
                                        // January the range is 1 October to 1 January.
                                        int y = DateTime.Today.Year;
                                        decimal n = Math.Ceiling((decimal)DateTime.Today.Month / 3);
                                        int m0 = (3 * (int)n - 2);

                                        DateTime dc = new DateTime(y, m0, 1);
                                        DateTime d1 = dc.AddMonths(-3);
                                        DateTime d2 = d1.AddMonths(3);
                                        rangeValue = d1.ToShortDateString() + "»" + d2.ToShortDateString();
                                        rangeName = "Last Quarter";
                                    }
                                    else if (ranges[iri] == "{currentweek}") 
                                    {
                                        // DayOfWeek counts Sunday as 0, so the week runs from
                                        // Sunday to the following Sunday.
                                        DateTime d1 = DateTime.Today.AddDays(-((int)DateTime.Today.DayOfWeek));
                                        DateTime d2 = d1.AddDays(7);
                                        rangeValue = d1.ToShortDateString() + "»" + d2.ToShortDateString();
                                        rangeName = "Current Week";
                                    }
                                    else if (ranges[iri] == "{custom}") 
                                    {
                                        // A "{custom}" token adds an item whose value is "custom"
                                        // and also adds the calendar icon below.
                                        rangeValue = "custom";
                                        rangeName = "Custom";
                                        hascustom = true;
                                    }
                                    else if (ranges[iri].Contains("/"))
                                    {
                                        // A token containing '/' must parse as a date in the
                                        // current culture, or DateTime.Parse throws. It becomes an
                                        // open-ended range of 99 years from that date, labelled
                                        // with '>'.
                                        DateTime d1 = DateTime.Parse(ranges[iri]);
                                        DateTime d2 = d1.AddYears(99);
                                        rangeValue = d1.ToShortDateString() + "»" + d2.ToShortDateString();
                                        rangeName = ">" +ranges[iri];
                                    }
                                    else
                                    {
                                        // Any other token becomes a plain item with an empty
                                        // value, such as an "All" choice.
                                        rangeValue = "";
                                        rangeName = ranges[iri];
                                    }

                                    combo[i].Items.Add(new ListItem(rangeName, rangeValue));
                                }
                            }

                            // Date range combos never post back on change.
                            combo[i].AutoPostBack = false;
                            Controls.Add(combo[i]);
                            // The icon opens the custom range dialog with this filter's index as
                            // drinstance and refreshes through SQLRefreshCallback when it closes.
                            if (hascustom)
                            {
                                string u = SPContext.Current.Web.Url + "/_layouts/AEListSearchWebpart/AEFilter.aspx?drinstance=" + i;
                                string js = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + u + "', width:250, height:300, title:'Custom Date Range', dialogReturnValueCallback:SQLRefreshCallback})}tdql1();\" href='#'";
                                Controls.Add(new LiteralControl("&nbsp;<img src='/_layouts/images/calendar.gif' " + js + " title='Custom Date Range' style='cursor:pointer;vertical-align:sub' />"));
                            }
                        }
						else
						{
							// The default filter is a text box that posts back on change when no
							// search button exists. Although view state is off, its text still
							// comes back from the posted form.
							tbox[i] = new TextBox();
							tbox[i].ID = "AESQ" + ID + "tbox" + i;
							tbox[i].AutoPostBack = string.IsNullOrEmpty(_SearchFilterButton); //TextBox server-side event
							tbox[i].CssClass = "ms-input";
							tbox[i].Columns = 16;
                            tbox[i].EnableViewState = false;

                            // The preset is applied only on the first load so a user's edits
                            // survive postbacks.
                            if (staticfilter != "" && !Page.IsPostBack)
							{
								tbox[i].Text = staticfilter;
                                if (trace) traceLog += "<li>Filter Preset=" + staticfilter;
                            }

							if (width != "") tbox[i].Width = int.Parse(width);
							// A query parameter with the exact cleaned filter name, prefix
							// included, overrides the text even on postbacks.
							if (HttpContext.Current.Request.QueryString[filter] != null)
							{
								tbox[i].Text = HttpContext.Current.Request.QueryString[filter];
							}
							// Text still shaped like an unresolved token, such as "{uid}" with no
							// user name, is cleared instead of being shown.
							if (tbox[i].Text.StartsWith("{") && tbox[i].Text.EndsWith("}")) tbox[i].Text = "";
							if (filter.StartsWith("*")) tbox[i].TextMode = System.Web.UI.WebControls.TextBoxMode.Password;
							Controls.Add(tbox[i]);
						}

						if (needcell) Controls.Add(new LiteralControl("</td>"));

					}

					// A leading '~' on the button label puts the button on a new row or line.
					if (!string.IsNullOrEmpty(_SearchFilterButton))
					{
						String button = _SearchFilterButton;
						if (button.StartsWith("~"))
						{
							button = button.Substring(1);
							if (needcell) Controls.Add(new LiteralControl("</tr><tr>"));
							else Controls.Add(new LiteralControl("<br/>"));
						}
						if (needcell) Controls.Add(new LiteralControl("<td>"));
						Controls.Add(new LiteralControl("&nbsp;&nbsp;"));

						Button fb = new Button();
						fb.ID = "AESVFilterButton";
						fb.Text = " " + button + " ";
						fb.CssClass = "UserButton AESVButton";
						Controls.Add(fb);
						// In Chrome the button becomes the form's default, so pressing Enter in a
						// filter submits through it.
						if (chromeBrowser) Page.Form.DefaultButton = fb.UniqueID;

						if (needcell) Controls.Add(new LiteralControl("</td>"));
					}

					// The reset button is a client-side input that calls resetAESVfilter with this
					// web part's ID. A "/norefresh" suffix passes 0 so the page is not refreshed
					// after the reset.
					if (!string.IsNullOrEmpty(_SearchFilterReset))
					{
                        string rstButton = _SearchFilterReset;
                        int refreshReset = 1;
                        if (rstButton.EndsWith("/norefresh")) { rstButton = rstButton.Replace("/norefresh", ""); refreshReset = 0; }
						if (trace) traceLog += "<li>Search Filter Reset: WP Control ID=" + ID;
						if (needcell) Controls.Add(new LiteralControl("<td style='vertical-align:bottom'>"));
                        Controls.Add(new LiteralControl("&nbsp;<input class='UserButton AESVButton' type='button' style='margin-left:0' onclick='resetAESVfilter(\"" + ID + "\"," + refreshReset + ")' value='" + rstButton + "' />"));
						if (needcell) Controls.Add(new LiteralControl("</td>"));

						// The embedded reset.js resource provides resetAESVfilter.
						Page.ClientScript.RegisterClientScriptResource(GetType(), "BrideRel.reset.js");
					}

					if (needcell) Controls.Add(new LiteralControl("</tr></table>"));

                    if (columnSelectorRight)
                    {
                        columnSelectButton = new LiteralControl();
                        Controls.Add(columnSelectButton);
                    }

                    // The hidden field carries the chosen columns between client and server,
                    // starting from the columnpreset option when one is given.
                    if (hasColumnSelector)
                    {
                        if (trace) traceLog += "<li>adding column selector field";
                        selectedColumns = new System.Web.UI.WebControls.HiddenField();
                        selectedColumns.EnableViewState = false;
                        selectedColumns.ID = "AESQselectedColumns";
                        if (!string.IsNullOrEmpty(columnSelectorPreset)) selectedColumns.Value = columnSelectorPreset;
                        Controls.Add(selectedColumns);
                    }

					Controls.Add(new LiteralControl("</div>"));
				}

				// With the menu at the top, the rows label, export button and add-new label go
				// above the grid; otherwise the rows label and export button are added after it.
				if (showNbrOfRows)
				{
					rowslbl.ID = "AESQLrows";
                    rowslbl.EnableViewState = false;
					if (menuPosition == "top") Controls.Add(rowslbl);
				}
                if (exportEnabled) {
                    lbExport.ID = "ExportButton";
                    lbExport.Text = _ExportButtonText;
                    lbExport.EnableViewState = false;
                    lbExport.CssClass = "AESVexport";
                    lbExport.Click += Export_Click;
                    if (menuPosition == "top") Controls.Add(lbExport);
                }

				if (menuPosition=="top") Controls.Add(addNewLabel);

                if (menuPosition == "top") cssStyle += " .AESVgrid {margin-top:8px}";

				try
				{

					// The sort handler is attached while AllowSorting is set to false here.
					gridView = new GridView();
					gridView.AutoGenerateColumns = true;
					gridView.AllowSorting = false;
					gridView.Sorting += new GridViewSortEventHandler(gv_Sorting);

					//Paging
					if (pageSize > 0)
					{
						// Paging is enabled only for a page size above zero. Pager position "1"
						// puts the pager on top and "2" top and bottom.
						gridView.AllowPaging = true;
						gridView.PageSize = pageSize;
						gridView.PagerStyle.CssClass = "AESVpager";
						gridView.PagerSettings.PageButtonCount = pagerButtonCount;
						if (pagerPosition == "1") gridView.PagerSettings.Position = PagerPosition.Top;
						if (pagerPosition == "2") gridView.PagerSettings.Position = PagerPosition.TopAndBottom;

						if (pagerAlignment == "center") gridView.PagerStyle.HorizontalAlign = HorizontalAlign.Center;
						else if (pagerAlignment == "right") gridView.PagerStyle.HorizontalAlign = HorizontalAlign.Right;

						// The mode and the four button labels are set only when a pager mode was
						// configured; "1", "2" and "3" pick the next/previous styles and any other
						// value numeric.
						if (!string.IsNullOrEmpty(pagerMode))
						{

							switch (pagerMode)
							{
								case "1":
									gridView.PagerSettings.Mode = PagerButtons.NextPrevious;
									break;
								case "2":
									gridView.PagerSettings.Mode = PagerButtons.NextPreviousFirstLast;
									break;
								case "3":
									gridView.PagerSettings.Mode = PagerButtons.NumericFirstLast;
									break;
								default:
									gridView.PagerSettings.Mode = PagerButtons.Numeric;
									break;
							}

							string[] pb = pagerButtons.Split(';');

							gridView.PagerSettings.FirstPageText = pb[0] + "&nbsp;";
							gridView.PagerSettings.PreviousPageText = "&nbsp;" + pb[1] + "&nbsp;";
							gridView.PagerSettings.NextPageText = "&nbsp;" + pb[2] + "&nbsp;";
							gridView.PagerSettings.LastPageText = "&nbsp;" + pb[3];
						}

						// Page changes go to gv_PageIndexChanging, which is wired only when paging
						// is enabled.
						gridView.PageIndexChanging += new GridViewPageEventHandler(gv_PageIndexChanging);
					}

					gridView.HeaderStyle.CssClass = "AESVgridHeader";
					gridView.HeaderStyle.HorizontalAlign = HorizontalAlign.Left;

                    // A default alternating row color applies unless grouping is on or only
                    // horizontal lines are drawn. The rowcolor and alternaterowcolor settings
                    // below replace it when not grouping.
                    if (!grouping && ShowGrid!=Gridlines.Horizontal) gridView.AlternatingRowStyle.BackColor = System.Drawing.ColorTranslator.FromHtml("#f7f7f7");
					if (ShowGrid == Gridlines.Both)
					{
						gridView.GridLines = GridLines.Both;
                        // IE on version 15 and later gets explicit cell borders, with borders
                        // removed inside the pager.
                        if (IEBrowser && SPVersion >= 15) cssStyle += " .AESVgrid TD, TH{border: 1px solid black} .AESVpager TD {border:none}";
					}
					else if (ShowGrid == Gridlines.Vertical)
					{
						gridView.GridLines = GridLines.Vertical;
					}
					else if (ShowGrid == Gridlines.Horizontal)
					{
						gridView.GridLines = GridLines.Horizontal;
                        if (string.IsNullOrEmpty(gridColorName))
                        {
                            // Without a grid color, the outer border is removed and rows get
                            // silver separators. The rules are scoped with a class that includes
                            // the web part ID, so other grids on the page are not affected.
                            cssStyle += " .AESVgrid" + ID + " {border:none !important} .AESVgrid" + ID + " TR {border-bottom-color:silver}";
                        }
                        cssStyle = ".AESVgridHeader {border-top-color:transparent;font-size:12px} " + cssStyle;

                    }
					else
					{
						gridView.GridLines = GridLines.None;
					}

					gridView.CellPadding = 4;
                    gridView.CssClass = "AESVgrid AESVgrid"+ID;

					if (!showHeader) gridView.ShowHeader = false;
					// A footer row is shown for totals or for a query starting with
					// "view=Reports:".
					if (!string.IsNullOrEmpty(totalColumns) || sqlQuery.StartsWith("view=Reports:")) gridView.ShowFooter = true;
					if (!grouping)
					{
						if (!string.IsNullOrEmpty(_RowColor)) gridView.RowStyle.BackColor = System.Drawing.ColorTranslator.FromHtml(_RowColor);
						if (!string.IsNullOrEmpty(alternateRowColor)) gridView.AlternatingRowStyle.BackColor = System.Drawing.ColorTranslator.FromHtml(alternateRowColor);
					}

					// The row handlers are attached for every grid, whether paging or grouping is
					// on or not.
					gridView.RowDataBound += new GridViewRowEventHandler(gv_RowDataBound);
					gridView.RowCreated += new GridViewRowEventHandler(gv_RowCreated);

                    // For printing, the grid is wrapped in a div whose id ends with svID.
                    if (printButton) Controls.Add(new LiteralControl("<div id='AESVgrid" + svID + "'>"));
                    if (! string.IsNullOrEmpty(gridColorName)) gridView.Attributes.Add("bordercolor", gridColorName);
                    Controls.Add(gridView);
                    if (printButton) Controls.Add(new LiteralControl("</div>"));
                }
				catch (Exception ex)
				{
					// A failure is reported in LicenseText. Controls added before the error stay
					// in place.
					LicenseText += "<br>GridView Create Error: " + ex.Message;
				}

                if (showNbrOfRows && menuPosition!="top")
                    Controls.Add(rowslbl);

                if (exportEnabled && menuPosition != "top") Controls.Add(lbExport);

                if (exportEnabled && menuPosition != "top") Controls.Add(lbExport);

                // Fabric icon styles are registered only on version 15 and later farms.
                if (SPVersion > 14)
                {
                    Microsoft.SharePoint.WebControls.CssRegistration.Register(imagePath + "/fabric-icons.css");
                }
				}
				else
				{
					// With a connection string but no query, a message is added instead of the
					// grid.
					LicenseText += "<br>No SQL SELECT Statement specified!";
				}
            }
            else
            {
                LicenseText += "<br>No Connection string specified!";
            }
		}

        /// <summary>
        /// Masks secrets in text written to the trace log.
        /// </summary>
        private string HideSecrets(string text)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            // Matches the whole words password, pwd or googlekey in any case, followed by '=' and
            // a value up to ';' or '¦', and keeps the original keyword. For example "Server=s;Pwd
            // = abc;" becomes "Server=s;Pwd=*****;".
            text = System.Text.RegularExpressions.Regex.Replace(text, @"(?i)\b(password|pwd|googlekey)\s*=\s*[^;¦]*", "$1=*****");
            // The edit password is masked only where it sits between two '¦' separators, as it
            // does in the cached edit argument string.
            if (!string.IsNullOrEmpty(innerPassword)) text = text.Replace("¦" + innerPassword + "¦", "¦*****¦");
            return text;
        }
	}
}

/*
 * Builds the final query text from the web part's stored query, runs it or reuses a cached result,
 * then prepares the grid, the filter controls and any CSV export. Placeholders are filled in a
 * fixed order: connection values, leftover {n} slots, user, locale and URL values, search-control
 * values, and finally any remaining {name} from the query string or web properties. The query goes
 * through OLE DB, ODBC or SqlClient depending on the connection string, and the table lands in dt
 * and in the HTTP cache. A DataView row filter is then built from the search controls, and combo
 * lists are filled. Column widths, hidden columns and renames are recorded in the class's shared
 * lists for later rendering. Most failures are appended to LicenseText or traceLog instead of
 * being thrown, and execOk decides whether later steps still run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Collections;
using System.Data.Common;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.Utilities;
using System.Globalization;
using System.Threading;

namespace BrideRel {
    public partial class ZALRERA : System.Web.UI.WebControls.WebParts.WebPart, ITransformableFilterValues, IWebPartRow {
        /// <summary>
        /// Runs on every request before rendering. Each stage below reads SQL.Text as the stage
        /// before left it, so moving a substitution step changes which placeholders are still
        /// present when later steps scan for braces.
        /// </summary>
        protected override void OnPreRender(EventArgs e) {
			// A disabled part does no query, filtering or binding at all.
			if(disabled) return;
			if(trace) traceLog += "<li><b>PreRender</b>";
			// Preset so a connection consumer that reads the value before a row is known gets this
			// text; it is replaced only when a result row exists.
			myFilterField = "Value is empty, Field Connection Consumer called too early (PreRender).";
			if (myField != null && trace) traceLog = string.Concat(traceLog, "<br>Connection field value found=", myField);
            // isWebPartManager gates the SetPersonalizationDirty calls below, because those calls
            // are only made when a manager was found on the page.
            bool isWebPartManager = false;
            try {
                WebPartManager wpm = WebPartManager.GetCurrentWebPartManager(Page);
                isWebPartManager = wpm != null;
                // wpEditing later forces the combo boxes to rebind even on postback.
                if (isWebPartManager && wpm.DisplayMode == WebPartManager.EditDisplayMode) wpEditing = true;
            } catch (Exception x2) { LicenseText += "Web Part Manager:" + x2.Message; }
            // The install date is stamped once, on the first render that still holds the default
            // value, and persisted only when a manager exists.
            if (InstallDate == DateTime.MinValue) {
                InstallDate = DateTime.Now;
                if (isWebPartManager) SetPersonalizationDirty();
            }
			// Everything that follows, including export and grid binding, happens only when a
			// query is configured.
			if(!string.IsNullOrEmpty(sqlQuery)) { 
                // Decrypt Password
                if (Password != "***" && !isTile) {
                    InnerPassword = _Password;
                    _Password = "***";
                    if (isWebPartManager) SetPersonalizationDirty();
                }
				QueryHolder SQL = new QueryHolder();
				// Every "¬" in the stored query becomes a space before any other parsing.
				SQL.Text = sqlQuery.Replace("¬", " ");

                // Detect Global Query from Web.config
                if (SQL.Text.StartsWith("[") && SQL.Text.EndsWith("]")) {
                    SQL.Text = SQL.Text.Substring(1, SQL.Text.Length - 2);
                    if (trace) traceLog += "<li>Global Query=" + SQL.Text;
                    SQL.Text = ConfigurationSettings.AppSettings["GALDAZO_Query_" + SQL.Text];
                    if (trace) traceLog += ":" + SQL.Text;
                }

				//detect exec options
				bool execGetRow = SQL.Text.StartsWith("!");
				if (execGetRow) SQL.Text = SQL.Text.Substring(1);

				bool execOk = true;
				bool hasFilterValues = false;
				string uname = "";
				try {
					uname = HttpContext.Current.User.Identity.Name;
					if(trace) traceLog += "<li>User.Identity.Name=" + uname;
					if(uname.Contains("adfs|")) {
						int imail = uname.LastIndexOf("|");
						uname = uname.Substring(imail+1);
					}
					// A name with neither "@" nor a backslash makes Split('\\')[1] throw. The
					// catch only logs, so uname keeps whatever value it had reached.
					if(uname.Contains("@")) uname = uname.Split('@')[0];
					else uname = uname.Split('\\')[1];
					// Anything up to and including the first remaining "|" is dropped and the rest
					// trimmed.
					if(uname.Contains("|")) {
						int sep = uname.IndexOf("|");
						uname = uname.Substring(sep+1);
						uname = uname.Trim();
					}
				} catch(Exception xu) {
					if(trace) traceLog = string.Concat(traceLog, "<li>UserName Error: ", xu.Message);
				}
				if(trace) traceLog += "<li>User.Identity.Name=" + uname;
				// uid starts as the reduced name and is cut again only if it still holds "@" or a
				// backslash. {uid} and {uid@} below take uid and uname respectively.
				uid = uname;
				try {
					if(uname.Contains("@")) uid = uname.Split('@')[0];
					else if(uname.Contains("\\")) uid = uname.Split('\\')[1];
					if(trace) traceLog += "<li>{uid}=" + uid;
				} catch (Exception x1) { LicenseText += "<br>UID Error: " + x1.Message; }
				// Transformations are ";"-separated "Column:Expression" entries. Inside an
				// expression, "¦" stands for a literal ";", which is restored here after the
				// split.
				if(!string.IsNullOrEmpty(xformations)) {
					if(execOk) {
						hasXforms = true;
						string[] xforms = xformations.Replace("¬", "").Split(';');
						for(int i=0;i<xforms.Length;i++) {
							if(xforms[i].Contains(":")) {
								int sep = xforms[i].IndexOf(":");
								string xe = xforms[i].Substring(sep+1).Replace("¦", ";");
								// {{key}} inside an expression takes the query-string value of
								// key. Apostrophes are doubled only when the expression is a
								// "select " statement. For example "{{id}}" with ?id=O'X becomes
								// O''X in a select and O'X otherwise.
								if(xe.Contains("{{")) {
									foreach(string qsp in HttpContext.Current.Request.QueryString) {
										string qv = HttpContext.Current.Request.QueryString[qsp];
										xe = xe.Replace("{{"+qsp+"}}", xe.ToLower().StartsWith("select ") ? qv.Replace("'", "''") : qv);
									}
								}
								// XformExpress and XformColumns are added in pairs, so an index in
								// one list matches the other. The update-callback check and the
								// export totals rely on this.
								XformExpress.Add(xe);
								XformColumns.Add(xforms[i].Substring(0, sep).Trim());
								if(trace) traceLog += "<li>XForm: Column='" + xforms[i].Substring(0,sep) + "' Expression=" + xforms[i].Substring(sep+1);
							}
						}
					}
				}

				try {
					// A single field-connection value fills {1}. Below Licensed 4, a notice is
					// added to LicenseText instead.
					if(myField != null && Licensed==4) SQL.Text = SQL.Text.Replace("{1}", myField);
					else if(myField != null && Licensed<4) LicenseText += "<br>Web Part Connections only supported in Enterprise Version<br>";
                    if ((filterProviders.Count > 0 || myRowProvider != null)) {
                        if (Licensed == 4) {
                            // Row-provider values are matched by position and by name. Column i
                            // fills both {i+1} and {DisplayName}, with apostrophes doubled. For a
                            // schema Id, Name and a row 5, O'Neil, both {1} and {Id} become 5, and
                            // {2} and {Name} become O''Neil. Null or DBNull cells leave their
                            // placeholders in place.
                            if (myRowProvider != null) {
                                if (trace) traceLog += "<li>Found Row provider: ";
                                PropertyDescriptorCollection props = myRowProvider.Schema;
                                if (trace) traceLog += "myDRV is null=" + (myDRV == null) + ", props is null=" + (props == null);
                                int incCol = 0;
                                if ((props != null) && (props.Count > 0)) {
                                    foreach (PropertyDescriptor prop in props) {
                                        if (prop != null) {
                                            try {
                                                string field = "{" + (incCol + 1) + "}";
                                                if (trace) traceLog += "<br>FilterValue " + field + "|" + SPEncode.HtmlEncode(prop.DisplayName) + "|";
                                                if (myDRV.Row[incCol] != null && !(myDRV.Row[incCol] is DBNull)) {
                                                    string val = myDRV.Row[incCol].ToString();
                                                    if (val == null) {
                                                        if (trace) traceLog += "&quot;(empty)&quot;/null";
                                                        val = "";
                                                    } else if (val.Length == 0) {
                                                        if (trace) traceLog += "empty string";
                                                        val = "";
                                                    } else {
                                                        if (trace) traceLog += "<span style='color:deeppink'>" + val + "</span>";
                                                    }
                                                    SQL.Text = SQL.Text.Replace(field, val.Replace("'", "''"));
                                                    SQL.Text = SQL.Text.Replace("{" + prop.DisplayName + "}", val.Replace("'", "''"));
                                                } else {
                                                    if (trace) traceLog += "null";
                                                }
                                            } catch (Exception x3) {
                                                if (trace) traceLog += "<li>Row Consumer Error, Column " + incCol + ": " + x3.Message;
                                            }
                                        }
                                        // The counter advances even for a null descriptor, so
                                        // placeholder numbers stay aligned with row column
                                        // positions.
                                        incCol++;
                                    }
                                } else {
                                    if (trace) traceLog += "<li>No Data From Row Provider.";
                                }
                            }
                            if (filterProviders.Count > 0) {
                                foreach (IFilterValues filterValues in filterProviders) {
                                    if (filterValues != null) {
                                        if (trace) traceLog += "<li>Found filter values provider:";
                                        // The parameter name without FilterNamePrefix is the
                                        // literal text searched for in the query, and every
                                        // occurrence of it is replaced.
                                        string name = filterValues.ParameterName;
                                        ReadOnlyCollection<string> values = filterValues.ParameterValues;
                                        if (name != null && values != null) {
                                            if (trace) traceLog += "<li>Filter value from Web Part Filter Connection: " + SPEncode.HtmlEncode(name) + ":";
                                            string fname = name.Replace(FilterNamePrefix, "");
                                            int fpos = SQL.Text.IndexOf(fname);
                                            string fapos = "";
                                            // When the character just before the first occurrence
                                            // is an apostrophe, multiple values are joined with
                                            // "','" so they form a quoted list. For example "IN
                                            // ('p')" with values A and B becomes "IN ('A','B')";
                                            // without the apostrophe it becomes A,B. An occurrence
                                            // at index 0 never counts as quoted.
                                            if (fpos > 0 && SQL.Text.Substring(fpos - 1, 1) == "'") fapos = "'";
                                            bool multipleFilter = false;
                                            string val = "";
                                            string mvals = "";
                                            for (int i = 0; i < values.Count; i++) {
                                                // multipleFilter becomes true as soon as a second
                                                // value exists, even if that value is empty.
                                                if (i == 1) multipleFilter = true;
                                                val = values[i];
                                                if (val == null) {
                                                    if (trace) traceLog += "<li>&nbsp;&nbsp;&quot;(empty)&quot;/null";
                                                    val = "";
                                                } else if (val.Length == 0) {
                                                    if (trace) traceLog += "<li>&nbsp;&nbsp;empty string";
                                                    val = "";
                                                } else {
                                                    if (trace) traceLog += "<li>&nbsp;&nbsp;" + val;
                                                    mvals += (i == 0 ? "" : fapos + "," + fapos) + val.Replace("'", "''");
                                                }
                                            }
                                            if (multipleFilter) {
                                                if (trace) traceLog += "<li>Multiple Values Filter: " + fapos + mvals + fapos;
                                                SQL.Text = SQL.Text.Replace(fname, mvals);
                                                if (trace) traceLog += "<li>Apostrophe=" + fapos;
                                            } else {
                                                // With a single value, that value replaces the name
                                                // directly.
                                                SQL.Text = SQL.Text.Replace(fname, val.Replace("'", "''"));
                                            }
                                            // hasFilterValues later forces the combo boxes to
                                            // rebind on postbacks.
                                            hasFilterValues = true;
                                        }
                                    }
                                }
                            }
                        } else {
                            if (filterProviders.Count > 0 || myRowProvider != null) {
                                if (Licensed < 4) LicenseText += "<br>Web Part Filter Connections only supported in Enterprise Version<br>";
                            }
                        }
                    }

                    // Connection slots that received no value are blanked. For example, with
                    // FilterNumber 3 and only {1} filled, {2} and {3} become empty text.
                    for (int fn = 1; fn <= FilterNumber; fn++) SQL.Text = SQL.Text.Replace("{" + fn + "}", "");

					// When uid is empty, {uid} is not replaced here. It then reaches the brace
					// loop below, which looks up a query-string key named uid.
					if(SQL.Text.Contains("{uid}") && !string.IsNullOrEmpty(uid)) SQL.Text = SQL.Text.Replace("{uid}", uid);
					if(SQL.Text.Contains("{uid@}") && !string.IsNullOrEmpty(uname)) SQL.Text = SQL.Text.Replace("{uid@}", uname);
					// {userid} is the numeric ID of the current site user.
					if(SQL.Text.Contains("{userid}")) {
                        SPUser cuser = SPContext.Current.Web.CurrentUser;
						SQL.Text = SQL.Text.Replace("{userid}", cuser.ID.ToString());
					}
					// {locale} is the numeric culture ID of the UI culture, for example 1033 for
					// en-US.
					if(SQL.Text.Contains("{locale}")) {
						int lcid = CultureInfo.CurrentUICulture.LCID;
						if(trace) {
							traceLog += "<li>Current Locale=" + lcid + "|" + CultureInfo.CurrentUICulture.Name;
							traceLog += "<li>Default Locale=" + SPContext.Current.Web.Language;
						}
						SQL.Text = SQL.Text.Replace("{locale}", lcid.ToString());
					}
					// Each "{more=N}Column" marker is removed from the query, and N and Column are
					// recorded in ColFormatMoreValue and ColFormatMoreNames. For example "SELECT
					// {more=10}Notes, Id" records 10 and Notes and leaves "SELECT Notes, Id". The
					// column name must be followed by a comma or a space; otherwise Substring
					// throws into the catch below.
					int incMore = -1;
					do {
						incMore = SQL.Text.IndexOf("{more=");
						if(incMore >= 0) {
							int incMore2 = SQL.Text.IndexOf("}", incMore + 1);
							char[] delimiters = new char[] { ',', ' ' };
							int posDel = SQL.Text.IndexOfAny(delimiters, incMore2 + 1);
							ColFormatMoreValue.Add(SQL.Text.Substring(incMore + 6, incMore2 - incMore - 6));
							ColFormatMoreNames.Add(SQL.Text.Substring(incMore2 + 1, posDel - incMore2 - 1));
							SQL.Text = SQL.Text.Remove(incMore, incMore2 - incMore + 1);
						}
					} while(incMore >= 0);

					int incPosSql = -1;
					// ODBC escape sequences are masked with "~" so the generic brace loop further
					// down does not treat them as parameters. The masks are put back after that
					// loop. "{d " and "{t " include their trailing space.
					SQL.Text = SQL.Text.Replace("{fn", "~fn");
					SQL.Text = SQL.Text.Replace("{ts", "~ts");
					SQL.Text = SQL.Text.Replace("{d ", "~dd");
					SQL.Text = SQL.Text.Replace("{t ", "~tt");
					String url = HttpContext.Current.Request.Url.AbsoluteUri;
					if (trace) traceLog += "<li>Page URL=" + url;
					// {url} is the full absolute URI with apostrophes doubled.
					SQL.Text = SQL.Text.Replace("{url}", url.Replace("'", "''"));
					if(SQL.Text.Contains("{url")) {
						string qurl = url;
						int uc = qurl.IndexOf("://");
						if(uc>0) qurl = qurl.Substring(uc+3);
						string[] path = qurl.Split('/');
						for(int i = 0; i < path.Length; i++) {
							SQL.Text = SQL.Text.Replace("{url" + i + "}", path[i].Replace("'", "''"));
						}
					}
					// Search-control values fill {f:field} and {fu:field}, the latter in upper
					// case. The field keeps its "@" or "#" prefix, so a combo over Region is
					// written {f:@Region}. Only "*" is stripped from the name.
					if(!string.IsNullOrEmpty(searchFilter) && EnterpriseVersion) {
						try {
							for(int kf = 0; kf < sFilter.Length; kf++) {
								string field = sFilter[kf];
								string value = "";
								if(field.StartsWith("@")) {
									value = combo[kf].SelectedValue;
									if(string.IsNullOrEmpty(value)) {
										// An empty combo falls back to its preset. A bracketed
										// list such as "[a,b,c]" yields its first item, a.
										if(sPreset[kf].StartsWith("[")) {
											string v = sPreset[kf].Substring(1).Replace("]", "");
											string[] values = v.Split(',');
											value = values[0];
										} else {
											value = sPreset[kf];
										}
									}
								} else if(field.StartsWith("#")) {
									if(!dtc[kf].IsDateEmpty) {
										DateTime dt1 = dtc[kf].SelectedDate;
										// Dates are written month/day/year without zero padding.
										value = dt1.Month + "/" + dt1.Day + "/" + dt1.Year;
									}
								} else if(field.StartsWith("*")) {
									field = field.Substring(1);
									value = tbox[kf].Text;
								} else if(!field.StartsWith("%")) {
									value = tbox[kf].Text;
								}
								if(trace) traceLog += "<li>Filter Value " + kf + "=" + value + ", Placeholder={f:" + field + "}";
								if(SQL.Text.Contains("{f:" + field + "}")) {
									// sqlFilter marks this control as already used inside the
									// query, so the row-filter pass further down skips it.
									// atLeast1sqlFilter keeps the grid from being suppressed
									// later.
									sqlFilter[kf] = true;
									if(!string.IsNullOrEmpty(value)) atLeast1sqlFilter = true;
									SQL.Text = SQL.Text.Replace("{f:" + field + "}", value.Replace("'", "''"));
									// Under compatibility "2.0.18", SQL filter placeholders do not
									// set hasFilterValues.
									if(compatibility != "2.0.18") hasFilterValues = true;
								}
								if(SQL.Text.Contains("{fu:" + field + "}")) {
									sqlFilter[kf] = true;
									if(!string.IsNullOrEmpty(value)) atLeast1sqlFilter = true;
									SQL.Text = SQL.Text.Replace("{fu:" + field + "}", value.ToUpper().Replace("'", "''"));
									if(compatibility != "2.0.18") hasFilterValues = true;
								}
							}
						} catch(Exception xf) {
							LicenseText = LicenseText + "Filter Error:" + xf.Message;
							if(trace) traceLog = string.Concat(traceLog, "<li>", xf.StackTrace);
							// A failure here clears execOk, so no query is executed this request.
							execOk = false;
						}
					}
					if(trace) traceLog += "<li>SQL(1)=" + SQL.Text;
					// Any remaining {name} takes the query-string value of name, with apostrophes
					// doubled. If that is empty, it takes the site's property bag value, which is
					// not doubled. {!name} marks a value as required. For example "{!id}" with
					// ?id=7 becomes 7, and with no id anywhere the method returns before querying,
					// filtering or binding.
					if(!execGetRow) {
						SPWeb web = SPContext.Current.Web;
						do {
							if(trace) traceLog += "<li>checking URL parameters..";
							incPosSql = SQL.Text.IndexOf("{");
							if(incPosSql >= 0) {
								if(trace) traceLog += "<li>found ";
								int incPosSql2 = SQL.Text.IndexOf("}", incPosSql + 1);
								// A "{" with no closing "}" after it ends the loop and leaves the
								// rest unchanged.
								if(incPosSql2 <= 0) break;
								var stmp = SQL.Text.Substring(incPosSql + 1, incPosSql2 - incPosSql - 1);
								if(trace) traceLog += stmp;
								var isRequired = false;
								if(stmp.StartsWith("!")) {
									stmp = stmp.Substring(1);
									isRequired = true;
								}
								var stemp = (HttpContext.Current.Request.QueryString[stmp] ?? "").Replace("'", "''");
								if(string.IsNullOrEmpty(stemp)) {
									if(web.AllProperties.ContainsKey(stmp)) {
										stemp = web.AllProperties[stmp].ToString();
									}
								}
								if(trace) traceLog += "=" + stemp;
								if(isRequired && string.IsNullOrEmpty(stemp)) {
									return;
								} else {
									// Each pass removes the placeholder it found, so the loop
									// stops once no "{" remains.
									SQL.Text = SQL.Text.Substring(0, incPosSql) + stemp + SQL.Text.Substring(incPosSql2 + 1);
									if(trace) traceLog = string.Concat(traceLog, "<li>Query String:", stmp, "/", stemp, "/", SQL.Text);
								}
							}
						} while(incPosSql >= 0);
					}
					SQL.Text = SQL.Text.Replace("~fn", "{fn");
					SQL.Text = SQL.Text.Replace("~ts", "{ts");
					SQL.Text = SQL.Text.Replace("~dd", "{d ");
					SQL.Text = SQL.Text.Replace("~tt", "{t ");
					if(SQL.Text.StartsWith("/*")) {
						int inc3 = SQL.Text.IndexOf("*/");
						if(inc3 > 0) SQL.Text = SQL.Text.Substring(inc3 + 2);
					}
					SQL.Text = SQL.Text.Trim();
					if(trace) traceLog += "<li>SQL(2)=" + SQL.Text;
				} catch(Exception x1) { LicenseText += "<br>SQL Query Error: " + x1.Message; }
				// ?cache=N overrides the configured cache duration in minutes.
				int cacheDuration = _CacheDuration;
				if (HttpContext.Current.Request.QueryString["cache"] != null) {
					cacheDuration = int.Parse(HttpContext.Current.Request.QueryString["cache"]); 
				}
				if(trace) traceLog += "<li>Cache Duration=" + cacheDuration;
				bool cacheOk = false;
                // Both cache keys derive from the hash of the connection string plus the final
                // query. The full text is stored as well, and on a hit it is compared to nqry, so
                // two different queries sharing a hash never share a table.
                string nqry = connectionString + SQL.Text;
                int hash1 = nqry.GetHashCode();
                string qhash = "GALDAZO_Query_" + hash1;
				string dhash = "GALDAZO_DataTable_" + hash1;
				if(trace) {
					traceLog += "<li>Cache " + qhash + (HttpContext.Current.Cache[qhash] == null ? " is" : " is not") + " null";
					traceLog += "<li>Cache " + dhash + (HttpContext.Current.Cache[dhash] == null ? " is" : " is not") + " null";
				}
				//use cached Dataset, if possible
				if(cacheDuration > 0 && HttpContext.Current.Cache[qhash] != null && HttpContext.Current.Cache[dhash] != null) {
					if(trace) traceLog += "<li>Cache Duration > 0 and both caches are not empty";
					string cachedSQL = (string)HttpContext.Current.Cache[qhash];
					if (cachedSQL == nqry) {
						if(trace) traceLog += "<li>Data Table from Cache, cached and actual CS + Query are identical.";
						dt = (DataTable)HttpContext.Current.Cache[dhash];
						cacheOk = true;
					}
				}
				if(!cacheOk) { //Executing the Query


					CommandOptions cc = new CommandOptions();
					string csLower = "";
					try {
						// A timeout of 0 means CommandTimeout is never set and the provider
						// default applies.
						cc.timeout = 0;
						resolvedConnectionString = connectionString;
						csLower = resolvedConnectionString.ToLower();
						if(!string.IsNullOrEmpty(commandTimeout)) cc.timeout = int.Parse(commandTimeout);

						// Connection string placeholders are resolved separately from the query.
						// The trace shows the password as "***".
						if(resolvedConnectionString.Contains("{uid}") && !string.IsNullOrEmpty(uid)) resolvedConnectionString = resolvedConnectionString.Replace("{uid}", uid);
						if(resolvedConnectionString.Contains("{uid@}") && !string.IsNullOrEmpty(uname)) resolvedConnectionString = resolvedConnectionString.Replace("{uid@}", uname);
						if(resolvedConnectionString.Contains("{pwd}")) resolvedConnectionString = resolvedConnectionString.Replace("{pwd}", innerPassword);
						if(trace) traceLog = string.Concat(traceLog, "<li>Conn=", string.IsNullOrEmpty(innerPassword) ? resolvedConnectionString : resolvedConnectionString.Replace(innerPassword, "***"));
					} catch(Exception x1) {
						if(!string.IsNullOrEmpty(customErrorMessage)) {
							LicenseText += customErrorMessage;
						} else {
							LicenseText = string.Concat(LicenseText, "<br>SQL Connection String Error: ", x1.Message);
						}
						execOk = false;
					}
					// On first load, a part with search controls or a refresh button does not
					// query unless hasFilterCombos is set, so the user submits filters first
					// unless showAll is on.
					if(!showAll && !Page.IsPostBack) {
						if(!string.IsNullOrEmpty(searchFilter) || refreshButton) {
							if(!hasFilterCombos) execOk = false;
						}
					}
					if(execOk) { 
						try { // SQL Exec
							if(trace) traceLog = string.Concat(traceLog, "<li>Pass=", string.IsNullOrEmpty(innerPassword) ? "" : "***");
							// The connection string picks the provider. "provider=" or a path
							// ending in .xls or .mdb uses OLE DB, "dsn=" or "driver=" uses ODBC,
							// and anything else uses SqlClient.
							if(csLower.StartsWith("provider=") || csLower.EndsWith(".xls") || csLower.EndsWith(".mdb")) { //OLE DB / Jet
								if(Licensed == 4 && EnterpriseVersion) {
									ConnectionHolder odb = new ConnectionHolder();
									if(!csLower.StartsWith("provider=")) {
										// A bare file path gets the Jet OLE DB provider in front
										// of it, plus extended properties for .xls files.
										resolvedConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + resolvedConnectionString;
										if(csLower.EndsWith(".xls")) resolvedConnectionString = resolvedConnectionString + ";Extended Properties=\"Excel 8.0\"";
										if(csLower.EndsWith(".csv")) resolvedConnectionString = resolvedConnectionString + ";Extended Properties='text;FMT=Delimited'";
									}
									odb.Connection = new OleDbConnection(resolvedConnectionString);
									dt = new DataTable();
									// Text starting with select or with, or flagged by "!", is
									// read as a result set. Anything else is run as a stored
									// procedure.
									if(SQL.Text.ToLower().StartsWith("select ") || SQL.Text.ToLower().StartsWith("with ") || execGetRow) {
										SPSecurity.CodeToRunElevated cre = null;
										OleDbLoader cX = new OleDbLoader();
										cX.Connection = odb;
										cX.Timeout = cc;
										cX.Query = SQL;
										cX.Owner = this;
										cX.cmd = new OleDbCommand(SQL.Text, odb.Connection);
										if(cc.timeout > 0) cX.cmd.CommandTimeout = cc.timeout;
										if (trace) traceLog += "<li>CommandTimeout=" + cX.cmd.CommandTimeout;
										// With elevated set, the loader's method runs under
										// RunWithElevatedPrivileges, using the connection,
										// options, query and owner assigned above.
										if(elevated) {
											if(cre == null) cre = new SPSecurity.CodeToRunElevated(cX.LoadDataTable);
											SPSecurity.RunWithElevatedPrivileges(cre);
										} else {
											// The non-elevated path opens the connection itself
											// and closes it in finally, even when the read throws.
											odb.Connection.Open();
											try {
												using(OleDbDataReader rdr = cX.cmd.ExecuteReader()) dt.Load(rdr);
											} finally {
												odb.Connection.Close();
											}
										}
									} else {
										SPSecurity.CodeToRunElevated cre = null;
										OleDbFiller cX = new OleDbFiller();
										cX.Connection = odb;
										cX.Timeout = cc;
										cX.Query = SQL;
										cX.Owner = this;
										cX.cmd = new OleDbCommand();
										cX.cmd.Connection = odb.Connection;
										cX.cmd.CommandType = CommandType.StoredProcedure;
										if(cc.timeout > 0) cX.cmd.CommandTimeout = cc.timeout;
										if (trace) traceLog += "<li>CommandTimeout=" + cX.cmd.CommandTimeout;
										// Stored-procedure text has the form
										// "Proc;key=value;key=value". For example
										// "GetOrders;@Top=10;@Region=North" runs GetOrders with
										// two string parameters. Entries without "=" after their
										// first character are ignored.
										int inc = SQL.Text.IndexOf(";");
										if(inc > 0) {
											string[] sparam = SQL.Text.Substring(inc + 1).Split(';');
											for(int i = 0; i < sparam.Length; i++) {
												int isep = sparam[i].IndexOf("=");
												if(isep > 0) {
													string key = sparam[i].Substring(0, isep).Trim();
													string val = sparam[i].Substring(isep + 1).Trim();
													cX.cmd.Parameters.Add(new OleDbParameter(key, val));
												}
											}
											SQL.Text = SQL.Text.Substring(0, inc).Trim();
										}
										cX.cmd.CommandText = SQL.Text;
										if(elevated) {
											if(cre == null) cre = new SPSecurity.CodeToRunElevated(cX.FillDataTable);
											SPSecurity.RunWithElevatedPrivileges(cre);
										} else {
											OleDbDataAdapter adapter = new OleDbDataAdapter();
											adapter.SelectCommand = cX.cmd;
											adapter.Fill(dt);
										}
									}
								} else {
									LicenseText += "<br>OLE-DB Providers only supported in Enterprise Version";
									execOk = false;
								}
							} else if(csLower.StartsWith("dsn=") || csLower.StartsWith("driver=")) { //ODBC
								OdbcConnection odb = new OdbcConnection(resolvedConnectionString);
								dt = new DataTable();
								if(SQL.Text.ToLower().StartsWith("select ") || SQL.Text.ToLower().StartsWith("with ") || execGetRow) {
									OdbcCommand cmd = odb.CreateCommand();
									odb.Open();
									cmd.CommandText = SQL.Text;
									if(cc.timeout > 0) cmd.CommandTimeout = cc.timeout;
									if (trace) traceLog += "<li>CommandTimeout=" + cmd.CommandTimeout;
									try {
										using(OdbcDataReader rdr = cmd.ExecuteReader()) dt.Load(rdr);
									} finally {
										cmd.Dispose();
										odb.Close();
									}
								} else {
									OdbcCommand cmd = new OdbcCommand();
									cmd.Connection = odb;
									cmd.CommandType = CommandType.StoredProcedure;
									if(cc.timeout > 0) cmd.CommandTimeout = cc.timeout;
									if (trace) traceLog += "<li>CommandTimeout=" + cmd.CommandTimeout;
									int inc = SQL.Text.IndexOf(";");
									if(inc > 0) {
										string[] sparam = SQL.Text.Substring(inc + 1).Split(';');
										for(int i = 0; i < sparam.Length; i++) {
											int isep = sparam[i].IndexOf("=");
											if(isep > 0) {
												string key = sparam[i].Substring(0, isep).Trim();
												string val = sparam[i].Substring(isep + 1).Trim();
												cmd.Parameters.Add(new OdbcParameter(key, val));
											}
										}
										SQL.Text = SQL.Text.Substring(0, inc).Trim();
									}
									// For ODBC, the procedure name is wrapped in braces before it
									// is filled.
									cmd.CommandText = "{" + SQL.Text + "}";
									OdbcDataAdapter adapter = new OdbcDataAdapter();
									adapter.SelectCommand = cmd;
									adapter.Fill(dt);
								}
							} else {
								SPSecurity.CodeToRunElevated cre = null;
								SqlLoader cX = new SqlLoader();
                                cX.Timeout = cc;
								cX.Query = SQL;
								cX.Owner = this;
								if(trace) traceLog += "<li>Executing SQL query..";
								// A SqlClient string with uid= but no ;pwd= gets the stored
								// password appended.
								if(csLower.Contains("uid=") && !csLower.Contains(";pwd=")) resolvedConnectionString = resolvedConnectionString + ";PWD=" + innerPassword;
								cX.SqlConn = new SqlConnection(resolvedConnectionString);
								// An update callback is a postback whose target is "__AESVupdate"
								// plus this part's ID and whose argument is not empty.
								if(Page.IsPostBack) {
									string eventTarget = HttpContext.Current.Request["__EVENTTARGET"];
									if(trace) traceLog += "<li>EventTar=" + eventTarget;
									if(!string.IsNullOrEmpty(HttpContext.Current.Request["__EVENTARGUMENT"])) {
										if(eventTarget == "__AESVupdate" + this.ID) {
											string args = HttpContext.Current.Request["__EVENTARGUMENT"];
											if(trace) traceLog += "<br>Update Callback:" + args;
											string[] callback = args.Split('|');
                                            string spName = "";
                                            try {
                                                bool isUpdateFormat = false;
                                                // The argument must match one of the "update="
                                                // transformation templates. The template's text
                                                // before "|" is matched literally, except that {v}
                                                // matches any run without commas, and a "|..."
                                                // suffix is allowed. Otherwise the exception below
                                                // ends the update.
                                                foreach (string xu in XformExpress) if (xu.ToLower().StartsWith("update=") && System.Text.RegularExpressions.Regex.IsMatch(args, "^" + System.Text.RegularExpressions.Regex.Escape(xu.Substring(7).Split('|')[0]).Replace("\\{v}", "[^,]*") + "(\\|.*)?$")) isUpdateFormat = true;
                                                if (!isUpdateFormat) throw new Exception("the call is not one of the update= column formats");
                                                if (args.Contains("{uid}")) args = args.Replace("{uid}", uid);
                                                // The comma-split argument gives the procedure name
                                                // first, then key=value pairs. A value that is
                                                // exactly {v} becomes the text after the first "|"
                                                // of the argument.
                                                string[] parameters = args.Split(',');
                                                SqlCommand cmd = new SqlCommand();
                                                cX.SqlConn.Open();
                                                cmd.Connection = cX.SqlConn;
                                                cmd.CommandType = CommandType.StoredProcedure;
                                                spName = parameters[0];
                                                cmd.CommandText = spName;
                                                if (trace) traceLog += "|Proc=" + spName;
                                                for (int i = 1; i < parameters.Length; i++) {
                                                    int isep = parameters[i].IndexOf("=");
                                                    if (isep > 0) {
                                                        string key = parameters[i].Substring(0, isep).Trim();
                                                        string val = parameters[i].Substring(isep + 1).Trim();
                                                        if (val == "{v}") val = callback[1];
                                                        if (trace) traceLog += "|" + key + "=" + val;
                                                        cmd.Parameters.Add(new SqlParameter(key, val));
                                                    }
                                                }
                                                cmd.ExecuteNonQuery();
                                                cX.SqlConn.Close();
                                                // With closeAfterUpdate and no trace, a script
                                                // closing the dialog is written and the response
                                                // ends there.
                                                if (closeAfterUpdate) {
                                                    HttpContext ctx = HttpContext.Current;
                                                    if (!trace) {
                                                        ctx.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup(1);</script>");
                                                        ctx.Response.Flush();
                                                        ctx.Response.End();
                                                    }
                                                }
                                            } catch (Exception x5) {
                                                if (!string.IsNullOrEmpty(customErrorMessage)) {
                                                    LicenseText += customErrorMessage;
                                                } else {
                                                    LicenseText = string.Concat(LicenseText, "<br>Update Error:", x5.Message);
                                                }
                                                cX.SqlConn.Close();
                                                if (trace) traceLog += "<li>" + x5.StackTrace;
                                            }
                                        }
                                    }
								}
								// The configured query (sqlQuery, not SQL.Text) "v=X" or "view=X"
								// loads the real query from a table. "Reports:12" reads table
								// Reports where ID=12, and "Open Items" reads table Views where
								// Name='Open Items'. {key} in X takes raw query-string values.
								if (sqlQuery.StartsWith("v=") || sqlQuery.StartsWith("view=")) {
									try {
										string id2 = sqlQuery.Substring(2);
										if(id2.StartsWith("ew=")) id2 = id2.Substring(3);
										if(id2.Contains("{")) {
											foreach(string qsp in HttpContext.Current.Request.QueryString) {
												id2 = id2.Replace("{" + qsp + "}", HttpContext.Current.Request.QueryString[qsp]);
											}
										}
										string vid = "Views";
										if(id2.Contains(":")) {
											int vicp = id2.IndexOf(":");
											vid = id2.Substring(0, vicp);
											id2 = id2.Substring(vicp + 1);
										}
										string ifilt = "";
										int vv = 0;
										if(int.TryParse(id2, out vv)) {
											ifilt = "ID=" + id2;
										} else {
											ifilt = "Name='" + id2.Replace("'", "''") + "'";
										}
										if(trace) traceLog += "<li>View=" + vid + ":" + ifilt;
										// The table part may contain only word characters and
										// dots, because it is concatenated into the SELECT.
										if(!System.Text.RegularExpressions.Regex.IsMatch(vid, "^[\\w.]+$")) throw new Exception("View table is not a table name");
										SqlCommand cmd2 = cX.SqlConn.CreateCommand();
										cmd2.CommandText = "SELECT * FROM " + vid + " WHERE " + ifilt;
										cX.SqlConn.Open();
										// SingleRow means at most one view row is applied.
										SqlDataReader drvw = cmd2.ExecuteReader(CommandBehavior.SingleRow);
										while(drvw.Read()) {
											if(trace) traceLog += "<br>ViewName=" + drvw["Name"];
											SQL.Text = drvw["Query"].ToString();
											string vdb = "ZalreRaEditArgs_" + this.ID;
											// With _DBTable "[table]", the word after the first
											// upper-case " FROM " is the table. For example
											// "SELECT a FROM Orders WHERE x" gives Orders, which
											// replaces [table] in the cached edit settings. That
											// cache entry is expected to exist already.
											if(_DBTable == "[table]") {
												int it1 = SQL.Text.IndexOf(" FROM ");
												if(it1 > 0) {
													string vv3 = SQL.Text.Substring(it1 + 6);
													it1 = vv3.IndexOf(" ");
													if(it1 > 0) vv3 = vv3.Substring(0, it1);
													if(trace) traceLog += "<li>DBTable=" + vv3;
													string cfr = (string)HttpContext.Current.Cache[vdb];
													HttpContext.Current.Cache.Remove(vdb);
													HttpContext.Current.Cache.Insert(vdb, cfr.Replace("[table]", vv3), null, DateTime.Now.AddMinutes(60), TimeSpan.Zero);
												}
											}
											// With _FormColumns "[view]", the row's Fields,
											// Position and Extra values replace the matching
											// markers in the same cache entry. The entry is
											// re-inserted with a 60-minute absolute expiry.
											if(_FormColumns == "[view]") {
												string cfr = (string)HttpContext.Current.Cache[vdb];
												string vv2 = drvw["Fields"].ToString();
												if(trace) traceLog += "<li>FormColumns=" + vv2;
												cfr = cfr.Replace("[view]", vv2);
												if(cfr.Contains("[position]")) {
													string vv3 = drvw["Position"].ToString();
													if (trace) traceLog += "<li>Position" + vv3;
													cfr = cfr.Replace("[position]", vv3);
												}
												if(cfr.Contains("[extra]")) {
													viewExtra = drvw["Extra"].ToString();
													if (trace) traceLog += "<li>Extra" + viewExtra;
													cfr = cfr.Replace("[extra]", viewExtra);
												}
												HttpContext.Current.Cache.Remove(vdb);
												HttpContext.Current.Cache.Insert(vdb, cfr, null, DateTime.Now.AddMinutes(60), TimeSpan.Zero);
											}
											string isort = drvw["Sort"].ToString();
											if(!string.IsNullOrEmpty(isort)) {
												SQL.Text = SQL.Text + " ORDER BY " + isort;
											}
											viewDescription = drvw["Description"].ToString();
											// Report views set grouping and a single totals column
											// with a footer. Other views supply search, viewer,
											// options and footer settings instead.
											if(vid == "Reports") {
												string vgr = drvw["GroupBy"].ToString();
												useGrouping = !string.IsNullOrEmpty(vgr);
												string vt = drvw["Totals"].ToString();
												if(!string.IsNullOrEmpty(vt)) {
													ColSumNames.Add(vt);
													totalColumns = vt;
													ColSumValue.Add(0);
													ColSumGroupValue.Add(0);
													gridView.ShowFooter = true;
												}
											} else {
												string vsf = drvw["Search"].ToString();
												if(string.IsNullOrEmpty(vsf)) {
													searchFilter = "";
												} else if(!vsf.StartsWith("SELECT ")) {
													sFilter[0] = vsf;
													if (trace) traceLog += "<br>View Search=" + vsf;
												}
												detailViewer = drvw["Viewer"].ToString();
												int ivsf = detailViewer.IndexOf("&");
												if(ivsf > 0) detailViewer = detailViewer.Substring(0, ivsf);
												string vo = drvw["Options"].ToString();
												if(trace) traceLog += "<br>View Options=" + vo;
												ivsf = vo.IndexOf("template=");
												// Everything after "template=" becomes the new-item
												// template, but only when the text does not start at
												// position 0. For example "x;template=New.aspx"
												// gives New.aspx.
												if(ivsf > 0) addNewItemTemplate = vo.Substring(ivsf + 9);
												if(trace) traceLog += "|" + addNewItemTemplate;
												viewFooter = drvw["Footer"].ToString();
											}
											if(trace) traceLog += "<br>View Query=" + SQL.Text;
										}
										drvw.Close();
										cX.SqlConn.Close();
									} catch(Exception xw) {
										LicenseText = string.Concat(LicenseText, "<br>View Lookup Error: ", xw.Message);
										cX.SqlConn.Close();
										if(trace) traceLog = string.Concat(traceLog, "<li>", xw.StackTrace);
										// A failed view lookup ends the method after recording the
										// error, so no query runs.
										return;
									}
								}
								dt = new DataTable();
								if(SQL.Text.ToLower().StartsWith("select ") || SQL.Text.ToLower().StartsWith("with ") || execGetRow) {
									if(elevated) {
										if(cre == null) cre = new SPSecurity.CodeToRunElevated(cX.FillWithTimeout);
										SPSecurity.RunWithElevatedPrivileges(cre);
									} else {
										SqlDataAdapter adapter = new SqlDataAdapter(SQL.Text, cX.SqlConn);
										if(cc.timeout > 0) adapter.SelectCommand.CommandTimeout = cc.timeout;
										if(trace) traceLog += "<li>CommandTimeout=" + adapter.SelectCommand.CommandTimeout;
										adapter.Fill(dt);
									}
								} else {
									SqlCommand cmd = new SqlCommand();
									cmd.Connection = cX.SqlConn;
									cmd.CommandType = CommandType.StoredProcedure;
									if(cc.timeout > 0) cmd.CommandTimeout = cc.timeout;
									if(trace) traceLog += "<li>CommandTimeout=" + cmd.CommandTimeout;
									int inc = SQL.Text.IndexOf(";");
									if(inc > 0) {
										string[] sparam = SQL.Text.Substring(inc + 1).Split(';');
										for(int i = 0; i < sparam.Length; i++) {
											int isep = sparam[i].IndexOf("=");
											if(isep > 0) {
												string key = sparam[i].Substring(0, isep).Trim();
												string val = sparam[i].Substring(isep + 1).Trim();
												// A value ending in "|tinyint" is sent as a TinyInt
												// parameter without that suffix. For example
												// "@Flag=1|tinyint" sends 1.
												if(val.EndsWith("|tinyint")) {
													SqlParameter x1 = new SqlParameter();
													x1.ParameterName = key;
													x1.SqlDbType = SqlDbType.TinyInt;
													x1.Value = val.Replace("|tinyint", "");
													cmd.Parameters.Add(x1);
												} else {
													cmd.Parameters.Add(new SqlParameter(key, val));
												}
											}
										}
										SQL.Text = SQL.Text.Substring(0, inc).Trim();
									}
									cmd.CommandText = SQL.Text;
									SqlDataAdapter adapter = new SqlDataAdapter();
									adapter.SelectCommand = cmd;
									adapter.Fill(dt);
								}
							}
						} catch(Exception x1) {
							if(!string.IsNullOrEmpty(customErrorMessage)) {
								LicenseText += customErrorMessage;
							} else {
								LicenseText = string.Concat(LicenseText, "<br>SQL Execute Error: ", x1.Message);
							}
							execOk = false;
							if(trace) traceLog = string.Concat(traceLog, "<li>", x1.StackTrace);
						}
					}
					try {
						// Results are cached only after a successful run with a positive duration,
						// with an absolute expiry. Otherwise, existing entries for the same key
						// are removed so no older table is served.
						if(cacheDuration > 0 && execOk) {
							if(trace) traceLog = string.Concat(traceLog, "<li>Adding Query and Data Table to cache: ", qhash, ", ", dhash, "; Cache Duration=", cacheDuration, " minutes; rows=", dt.Rows.Count);
							HttpContext.Current.Cache.Insert(qhash, nqry, null, DateTime.Now.AddMinutes(cacheDuration), TimeSpan.Zero);
							HttpContext.Current.Cache.Insert(dhash, dt, null, DateTime.Now.AddMinutes(cacheDuration), TimeSpan.Zero);
						} else {
							//kill cache
							if(HttpContext.Current.Cache[qhash] != null) {
								HttpContext.Current.Cache.Remove(qhash);
								if(trace) traceLog += "<li>CS + Query cache removed.";
							}
							if(HttpContext.Current.Cache[dhash]!=null) {
								HttpContext.Current.Cache.Remove(dhash);
								if(trace) traceLog += "<li>Data Table cache removed.";
							}
						}
					} catch(Exception xc) {
						if(trace) traceLog = string.Concat(traceLog, "<li>Insert Query and Data Table into Cache: ", xc.Message);
					}
				}
				if(allowSorting && EnterpriseVersion && gridView != null) gridView.AllowSorting = true;
				// The sort applies to dt.DefaultView, so both the grid and the export follow it.
				if(sortExp != "") {
					if(execOk) {
						if(trace) traceLog = string.Concat(traceLog, "<li>Sort Expression=", sortExp, sortDir);
						dt.DefaultView.Sort = sortExp + " " + sortDir;
					}
				}
				string rowFilter = "";
				if(!string.IsNullOrEmpty(searchFilter) && EnterpriseVersion) {
					if(execOk) {
						// First pass: fills the "@" combo boxes. A bracketed preset list gives
						// fixed items. Otherwise the distinct values of that column in dt are
						// used, preceded by emptyComboValue unless the sort is "/desc" or the
						// value is "none".
						for(int ic = 0; ic < sFilter.Length; ic++) {
							string field = sFilter[ic];
							if(field.StartsWith("@")) {
								try {
									field = field.Substring(1);
									if(sPreset[ic].StartsWith("[")) {
										string v = sPreset[ic].Substring(1).Replace("]", "");
										string[] values = v.Split(',');
										for(int incv = 0; incv < values.Length; incv++) {
											((ArrayList)comboValues[ic]).Add(values[incv]);
										}
									} else {
										if(!comboSort.Contains(field + "/desc") && ((ArrayList)comboValues[ic]).Count == 0 && emptyComboValue != "none") ((ArrayList)comboValues[ic]).Add(emptyComboValue);
										if(trace) traceLog += "<li>filling Combo:" + field;
										foreach(DataRow r in dt.Rows) {
											string val = r[field].ToString();
											if(!((ArrayList)comboValues[ic]).Contains(val)) {
												if(trace) traceLog = string.Concat(traceLog, "<br>- ", val);
												((ArrayList)comboValues[ic]).Add(val);
											}
										}
									}
								} catch(Exception x2) {
									LicenseText = string.Concat(LicenseText, "<br>Combo Fill Error: ", x2.Message);
									// A combo fill failure ends the method, so the grid is not
									// bound.
									return;
								}
								// Combos rebind only on first load, in edit mode, when connection
								// or SQL filter values exist, or for cascaded combos, so a user's
								// choice otherwise survives postbacks.
								if(!this.Page.IsPostBack || wpEditing || hasFilterValues || comboIsCascaded[ic]) {
									if(trace) traceLog += "<br>Combo DataBind:" + field;
									try {
										string sel = combo[ic].SelectedValue;
										// A lookup starting with "select " is run against the
										// resolved connection string. Its first column is the
										// display text and its second the value. Cascaded lookups
										// replace {field} with the other combos' current
										// selections, where field keeps its prefix, as in
										// {@Region}.
										if(sLookup[ic].ToLower().StartsWith("select ")) {
											try {
												string lq = sLookup[ic];
												if (comboIsCascaded[ic]) {
													for (int icc = 0; icc < sFilter.Length; icc++) {
														if (lq.Contains("{" + sFilter[icc] + "}")) {
															lq = lq.Replace("{" + sFilter[icc] + "}", combo[icc].SelectedValue.Replace("'", "''"));
														}
													}
												}
												if (trace) traceLog += "<br>SQL Combo=" + lq;
												SqlConnection cnn = new SqlConnection(resolvedConnectionString);
                                                cnn.Open();
												DataSet ds = new DataSet();
												SqlCommand cmd = new SqlCommand(lq, cnn);
												SqlDataAdapter adapter = new SqlDataAdapter(cmd);
												try { adapter.Fill(ds); } finally { cnn.Close(); }
												combo[ic].DataSource = ds;
												combo[ic].DataTextField = ds.Tables[0].Columns[0].ColumnName;
												combo[ic].DataValueField = ds.Tables[0].Columns[1].ColumnName;
												combo[ic].DataBind();
											} catch(Exception x2) {
												LicenseText = string.Concat(LicenseText, "<br>Combo SQL DataBind Error: ", x2.Message);
											}
										} else {
											combo[ic].DataSource = comboValues[ic];
											// Preset lists keep their given order. Other lists are
											// sorted ascending with the empty value among them.
											// For "/desc" the list is reversed and the empty value
											// is put first, but "/desc/top" inserts it before the
											// reversal, which places it last. "/desc/none" leaves
											// it out.
											if(!sPreset[ic].StartsWith("[")) {
												((ArrayList)comboValues[ic]).Sort();
												if(comboSort.Contains(field + "/desc")) {
													if(emptyComboValue != "none" && comboSort.Contains(field + "/desc/top")) ((ArrayList)comboValues[ic]).Insert(0, emptyComboValue);
													((ArrayList)comboValues[ic]).Reverse();
													if(emptyComboValue != "none" && !comboSort.Contains(field + "/desc/none") && !comboSort.Contains(field + "/desc/top")) ((ArrayList)comboValues[ic]).Insert(0, emptyComboValue);
												}
											}
											combo[ic].DataBind();
										}
										// The previous selection is restored after binding. A
										// value no longer in the list is ignored.
										if(!string.IsNullOrEmpty(sel) && compatibility != "2.0.18") {
											try {
												combo[ic].SelectedValue = sel;
											} catch {
												if(trace) traceLog += "<br>Combo value not found..";
											}
										}
									} catch(Exception x2) {
										// The app setting "GALDAZO_ComboError", when set, replaces
										// the detailed error text.
										string stmp = ConfigurationSettings.AppSettings["GALDAZO_ComboError"];
										if(!string.IsNullOrEmpty(stmp)) {
											LicenseText = string.Concat(LicenseText, "<br>", stmp);
										} else {
											LicenseText = string.Concat(LicenseText, "<br>Combo Data Bind Error: ", x2.Message);
											if(trace) traceLog = string.Concat(traceLog, "<li>Combo Data Bind Error:", x2.StackTrace);
										}
										return;
									}
								}
							}
						}
						for(int ic = 0; ic < sFilter.Length; ic++) { // Filters
							try {
								// Second pass: builds the DataView row filter from controls not
								// already placed in the SQL.
								if(sqlFilter[ic]) continue;
								string field = sFilter[ic];
								if(trace) traceLog = string.Concat(traceLog, "<li>processing Filter ", field);
								string fvalue = "";
								string fopera = " LIKE '%{f}%'";
								string frangeFilter = "";
								bool isObject = false;
								bool isMulti = field.Contains(",");
								if(field.StartsWith("@")) { // Combo
									field = field.Substring(1);
									fvalue = combo[ic].SelectedValue;
									// Choosing the empty combo entry means no filter on that
									// field.
									if(fvalue == emptyComboValue && emptyComboValue != "none") fvalue = "";
									fopera = "'{f}'";
									// isObject lets the quotes be dropped further down for
									// non-string columns.
									isObject = true;
								} else if(field.StartsWith("!")) { // Textbox
									field = field.Substring(1);
									fvalue = tbox[ic].Text;
									fopera = "'{f}'";
								} else if(field.StartsWith("#")) { // Calendar
									field = field.Substring(1);
									// A date filter prefers a parseable query-string value with
									// the same name as the field over the calendar control.
									string qfilterval = HttpContext.Current.Request.QueryString[field];
									if(!string.IsNullOrEmpty(qfilterval)) {
										DateTime dtvar;
										if(DateTime.TryParse(qfilterval, out dtvar)) {
											fvalue = qfilterval;
										}
									} else if(!dtc[ic].IsDateEmpty) {
										fvalue = dtc[ic].SelectedDate.ToShortDateString();
									}
									fopera = "'{f}'";
								} else if (field.StartsWith("%")) {
									field = field.Substring(1);
                                    if (field.Contains(" ")) {
                                        field = "[" + field + "]";
                                    }
                                    fvalue = combo[ic].SelectedValue;
									if (trace) traceLog += "<br>DateRange Filter=" + fvalue;
									// "custom" reads the range stored in the cache under this
									// filter's index and the current user's ID.
									if (fvalue == "custom") {
										fvalue = "";
										string cacheRange = "AEFIdaterange_" + ic + "_" + SPContext.Current.Web.CurrentUser.ID;
										if (HttpContext.Current.Cache[cacheRange] != null) {
											fvalue = (string)HttpContext.Current.Cache[cacheRange];
											if (trace) traceLog += "<br>DateRange fetched from cache:" + cacheRange + "=" + fvalue;
										}
									}
									if(!string.IsNullOrEmpty(fvalue)) {
										if (trace) traceLog += "<br>DateRange Filter Value=" + fvalue;
										int iPipe = fvalue.IndexOf("»");
										if (iPipe > 0) {
											string d1 = fvalue.Substring(0, iPipe);
											string d2 = fvalue.Substring(iPipe + 1);
											frangeFilter = "(" + field + ">='" + d1 + "' AND " + field + "<='" + d2 +"')";
										} else {
											frangeFilter = field + ">='" + fvalue + "'";
										}
									}
								} else {
									if (field.StartsWith("*")) field = field.Substring(1);
									fvalue = tbox[ic].Text;
									// Plain text filters use LIKE '%value%', except on decimal or
									// DateTime columns, where they use equality.
									if (!isMulti) {
										if (dt.Columns[field].DataType == typeof(decimal)) {
											fopera = "'{f}'";
										} else if (dt.Columns[field].DataType == typeof(DateTime)) {
											fopera = "'{f}'";
										}
									}
								}
								if(trace) traceLog += "<br>RowFilter value=" + fvalue + ", fopera=" + fopera + ", sCompar[" + ic + "]:" + sCompar[ic];
								if(!string.IsNullOrEmpty(fvalue)) {
									// A comma-separated field list searches every listed column.
									// For example "Title,Body" with x gives "(Title LIKE '%x%' OR
									// Body LIKE '%x%')".
									if(isMulti) {
										string sInList = "";
										string[] vals = field.Split(',');
										for(int ivals = 0; ivals < vals.Length; ivals++) {
											if(!string.IsNullOrEmpty(sInList)) sInList = sInList + " OR ";
											sInList = string.Concat(sInList, vals[ivals], fopera.Replace("{f}", fvalue.Replace("'", "''")));
										}
										// Each filter is joined to those before it with the
										// connector stored in sOperat for that control.
										if(rowFilter != "") rowFilter = rowFilter + " " + sOperat[ic] + " ";
										rowFilter = string.Concat(rowFilter, "(", sInList, ")");
									} else if(!string.IsNullOrEmpty(frangeFilter)) {
										if (rowFilter != "") rowFilter = rowFilter + " " + sOperat[ic] + " ";
										rowFilter += frangeFilter;
									} else {
										// A combo on a non-string column compares without quotes.
										if(isObject && (dt.Columns[field].DataType != typeof(string))) fopera = "{f}";
										if(field.Contains(" ")) field = "[" + field + "]";
										// sCompar holds the comparison placed between field and
										// value, and it is blanked for LIKE. For example, Amount
										// with ">=" and "5" gives "Amount>='5'".
										if (fopera == " LIKE '%{f}%'") sCompar[ic] = "";
										field = field + sCompar[ic] + fopera;
										if(trace) traceLog += "<br>Filter added=" + field;
										if(rowFilter != "") rowFilter = rowFilter + " " + sOperat[ic] + " ";
										// Apostrophes are doubled only for quoted forms. Unquoted
										// values are inserted as typed.
										if(fopera == " LIKE '%{f}%'" || fopera == "'{f}'") fvalue = fvalue.Replace("'", "''");
										rowFilter += field.Replace("{f}", fvalue);
									}
								}
							} catch(Exception x2) {
								LicenseText += "<br>Search Filter Error <b>" + rowFilter + "</b>: " + x2.Message;
								if(trace) traceLog = string.Concat(traceLog, "<li>Search Filter Error:", x2.StackTrace);
							}
						}
					}
				}
				// A configured filter expression is ANDed onto the control filters. For example
				// "A='1'" plus "Active=1" gives "A='1' AND Active=1".
				if(!string.IsNullOrEmpty(filterExpression)) {
					if(string.IsNullOrEmpty(rowFilter)) {
						rowFilter = filterExpression;
					} else {
						rowFilter += " AND " + filterExpression;
					}
				}
				if(trace) traceLog += "<li>Filter Expression: " + rowFilter;
				try {
					// An invalid expression is reported and the view stays unfiltered.
					if(rowFilter != "") dt.DefaultView.RowFilter = rowFilter;
				} catch(Exception xf) {
					LicenseText += "<br>Filter Expression Error <b>" + rowFilter + "</b>: " + xf.Message;
				}
				try {
					// The first row of the filtered view supplies the value and column name
					// offered to field-connection consumers.
					if(execOk && dt.Rows.Count > 0) {
						foreach(DataRowView rv in dt.DefaultView) {
							myFilterField = rv[0].ToString();
							_valueField = dt.Columns[0].ColumnName;
							if(trace) traceLog += "<li>Value as Field Connection Provider=" + myFilterField;
							break;
						}
					}
				} catch(Exception rx) {
					traceLog = string.Concat(traceLog,"<br>Datatable Row 0 Error: ", rx.Message);
				}
				string vColumnSelect = "";
				// Column visibility is a string of 1/0 flags, one per column, all "1" by default.
				// A saved selection is padded with "0". For example "101" over four columns
				// becomes "1010", hiding the last column.
				if(hasColumnSelector) {
					try {
						if(trace) traceLog += "<li>SelectedColumns=" + selectedColumns.Value;
						string cols = "";
						foreach(DataColumn col in dt.Columns) {
							cols += col.ColumnName + ",";
							vColumnSelect += "1";
						}
						if(!string.IsNullOrEmpty(selectedColumns.Value)) {
							vColumnSelect = selectedColumns.Value;
							while(vColumnSelect.Length < dt.Columns.Count) {
								vColumnSelect += "0";
							}
						}
						// The button opens a dialog with the column list and current flags, and
						// SQLColumnsCallback handles the returned value.
						string selectUrl = SPContext.Current.Web.Url + "/_layouts/BrideRel/SQLColumns.aspx?columns=" + cols + "&select=" + vColumnSelect;
						string jsOnClick = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + selectUrl + "', title:'Select Columns', dialogReturnValueCallback:SQLColumnsCallback})}tdql1();\"";
						string floatStyle = "margin-left:2px;margin-right:12px;margin-bottom:-5px";
						if (columnSelectorRight) floatStyle = "margin-top:5px;margin-right:5px;float:right";
						columnSelectButton.Text = "<img id='columnSelectorBtn' style='cursor:pointer;" + floatStyle + "' src='/_layouts/images/configcolumns.png' title='Select columns..' " + jsOnClick + ">";
					} catch(Exception x2) {
						if(trace) traceLog = string.Concat(traceLog, "<li>ColumnSelectorButton Error:", x2.Message, "<br>", x2.StackTrace);
					}
				}
				//Column show / Hide and width
				if(hasColumnSelector && execOk) {
					if(!string.IsNullOrEmpty(vColumnSelect)) {
						int ivc = 0;
						foreach(DataColumn col in dt.Columns) {
							// An extra "0" is appended when the index nears the end of the flags,
							// so Substring never reads past them.
							if(ivc >= vColumnSelect.Length - 1) vColumnSelect += "0";
							if(vColumnSelect.Substring(ivc, 1) == "0") {
								if(trace) traceLog += "<br>hiding " + col.ColumnName;
								// A hidden column gets width "0" and is added to the ";"-separated
								// export skip list.
								ColWidthSize.Add("0");
								ColWidthColumns.Add(col.ColumnName);
								exportSkipColumns += col.ColumnName + ";";
							} else if(!string.IsNullOrEmpty(columnWidths)) {
								string[] widths = columnWidths.Split(';');
								for(int i = 0; i < widths.Length; i++) {
									// Widths are "Name:size" entries matched by prefix. A column
									// takes the first entry whose text starts with its name.
									if(widths[i].StartsWith(col.ColumnName)) {
										int p = widths[i].IndexOf(":");
										string s = widths[i].Substring(p+1);
										if(trace) traceLog += "<li>ColumnSize for " + col.ColumnName + "=" + s;
										ColWidthSize.Add(s);
										ColWidthColumns.Add(col.ColumnName);
										break;
									}
								}
							}
							ivc++;
						}
					}
				} else {
					if(!string.IsNullOrEmpty(columnWidths)) {
						if(execOk) {
							string[] widths = columnWidths.Split(';');
							for(int i = 0; i < widths.Length; i++) {
								if(widths[i].Contains(":")) {
									int p = widths[i].IndexOf(":");
									string s = widths[i].Substring(p+1);
									string c = widths[i].Substring(0, p);
									// A width written as "{Field}" is read from that field in the
									// first view row. It is "0" when no rows remain.
									if (s.StartsWith("{")) {
										DataView dvv = dt.DefaultView;
										string fld = s.Substring(1, s.Length-2);
										if (dvv.Count > 0) {
											s = dvv[0][fld].ToString();
										} else {
											s = "0";
										}
									}
									if (trace) traceLog += "<li>ColumnSize for " + c + "=" + s;
									ColWidthSize.Add(s);
									ColWidthColumns.Add(c);
								}
							}
						}
					}
				}
				//Make New Names
				if(!string.IsNullOrEmpty(columnNames)) {
					if(execOk) {
						// Renames are "Old=New" entries. The two lists are added in pairs, so an
						// index in one matches the other.
						string[] widths = columnNames.Split(';');
						for(int i = 0; i < widths.Length; i++) {
							if(widths[i].Contains("=")) {
								int p = widths[i].IndexOf("=");
								ColCustomNamesAlias.Add(widths[i].Substring(p + 1));
								ColCustomNames.Add(widths[i].Substring(0, p));
							}
						}
					}
				}
			    if (ExportClicked && execOk) {
					string csSep = _CSVSeparator;
                    // ?csvseparator= overrides the separator. A "/txt" suffix switches the
                    // extension, "/unicode" selects UTF-16, and "/utf-8" selects UTF-8 with a
                    // byte-order mark. For these two, only the first character is kept as the
                    // separator. For example ";/utf-8/txt" gives ";" in a .txt file.
                    if (HttpContext.Current.Request.QueryString["csvseparator"] != null) {
                        csSep = HttpContext.Current.Request.QueryString["csvseparator"];
                    }
					string csFilExt = "csv";
					if(csSep.EndsWith("/txt")) { 
						csFilExt = "txt";
						csSep = csSep.Replace("/txt", "");
					}
					// In trace mode no download headers are sent. Columns are only logged, and the
					// method returns before writing rows.
					if (!trace) {
						Context.Response.ClearContent();
						Context.Response.ClearHeaders();
						Context.Response.ContentType = "text/plain";
						Context.Response.AddHeader("content-disposition", string.Concat("attachment;filename=", Title, ".", csFilExt));
						if(csSep.EndsWith("/unicode")) {
							csSep = csSep.Substring(0, 1);
							Context.Response.ContentEncoding = System.Text.Encoding.Unicode;
						} else if(csSep.EndsWith("/utf-8")) {
							csSep = csSep.Substring(0, 1);
							Context.Response.ContentType = "text/csv";
							Context.Response.ContentEncoding = System.Text.Encoding.UTF8;
							Context.Response.BinaryWrite(System.Text.Encoding.UTF8.GetPreamble());
						} else Context.Response.ContentEncoding = System.Text.Encoding.Default;
					}
					ArrayList columns = new ArrayList();
					bool needSep = false;
					// The skip list is given a leading ";" so each name matches exactly as
					// ";name;". For example ";A;B;" skips A but not AB.
					if(!string.IsNullOrEmpty(exportSkipColumns) && !exportSkipColumns.StartsWith(";")) exportSkipColumns = ";" + exportSkipColumns;
					foreach(DataColumn col in dt.Columns) {
						string sColName = col.ColumnName;
						bool skip1 = false;
						if(!string.IsNullOrEmpty(exportSkipColumns)) skip1 = exportSkipColumns.Contains(";" + sColName + ";");
						if (trace) traceLog += "<li>ExportColumn=" + sColName + "|" + skip1;
						if(!skip1 && !trace) {
							if(exportHeaderRow) {
								if(needSep) this.Context.Response.Write(csSep);
								Context.Response.Write(col.ColumnName);
								needSep = true;
							}
							columns.Add(false);
						} else {
							columns.Add(true);
						}
					}
					if(trace) return;
					if(exportHeaderRow) Context.Response.Write("\n");
					DataView dv1 = dt.DefaultView;
					string boolT = "True";
					string boolF = "False";
					// exportBoolean must be "true;false" texts, such as "Yes;No".
					if(!string.IsNullOrEmpty(exportBoolean)) {
						string[] stf = exportBoolean.Split(';');
						boolT = stf[0];
						boolF = stf[1];
					}
					foreach(DataRowView rv in dv1) {
						needSep = false;
						for(int ic = 0; ic < dt.Columns.Count; ic++) {
							if(!(bool)columns[ic]) {
								string val = rv[ic].ToString();
								//Bug fix for expression /css=
								if(val.Contains("/css=")) {
									// Everything from the first "/css=" on is dropped, so
									// "Late/css=red" exports as Late.
									int i1 = val.IndexOf("/css=");
									val = val.Substring(0, i1);
								}
								//Umlauts
								val = val.Replace("&auml;", "ä");
								val = val.Replace("&ouml;", "ö");
								val = val.Replace("&uuml;", "ü");
								val = val.Replace("&Auml;", "Ä");
								val = val.Replace("&Ouml;", "Ö");
								val = val.Replace("&Uuml;", "Ü");
								// Without exportLineBreaks, every line break becomes a space. With
								// it, "<br>" becomes a newline.
								if(exportLineBreaks) val = val.Replace("<br>", "\n"); else {
									val = val.Replace(Environment.NewLine, " ");
									val = System.Text.RegularExpressions.Regex.Replace(val, @"\r\n?|\n", " ");
								}
								// Any HTML tags left in the value are stripped.
								if(val.Contains("<") && val.Contains(">")) val = System.Text.RegularExpressions.Regex.Replace(val, "<[^>]*>", string.Empty);
								if(val.ToUpper() == "TRUE") val = boolT;
								else if(val.ToUpper() == "FALSE") val = boolF;
								if(needSep) this.Context.Response.Write(csSep);
								// A value containing the separator or a newline is wrapped in
								// quotes, with inner quotes doubled.
								if(val.Contains(csSep) || val.Contains(Environment.NewLine)) {
									val = val.Replace("\"", "\"\"");
									val = "\"" + val + "\"";
								}
								this.Context.Response.Write(val);
								needSep = true;
							}
						}
						Context.Response.Write("\n");
					}
					// The totals line starts with "Total" in the first cell. Each later exported
					// column writes a separator, then a sum only for columns in ColSumNames, so
					// cells stay aligned with the header.
					if(!string.IsNullOrEmpty(totalColumns)) {
						Context.Response.Write("Total");
						for(int ic = 1; ic < dt.Columns.Count; ic++) {
							if((bool)columns[ic]) continue;
							Context.Response.Write(csSep);
							string colName = dt.Columns[ic].ColumnName;
							if(ColSumNames.Contains(colName)) {
								decimal sum = 0;
								// Sums cover only the filtered, sorted view. Empty cells are
								// skipped.
								for(int jc = 0; jc < dt.DefaultView.Count; jc++) {
									string myVal = dt.DefaultView[jc][colName].ToString();
									if(!string.IsNullOrEmpty(myVal)) sum += Convert.ToDecimal(myVal);
								}
								if(hasXforms && XformColumns.Contains(colName)) {
									int vCol = XformColumns.IndexOf(colName);
									string xForm = (string)XformExpress[vCol];
									// A matching transformation shapes the sum: {M} writes it raw,
									// {C...} writes it as currency with two decimals and quotes it
									// if it contains the separator, and other expressions have
									// tags stripped and {v} replaced by the sum.
									if(xForm.Contains("{M}")) {
										Context.Response.Write(sum);
									} else if(xForm.Contains("{C")) {
										string fnumMon = string.Format("{0:C2}", sum);
                                        if (fnumMon.Contains(csSep))
                                        {
                                            fnumMon = "\"" + fnumMon + "\"";
                                        }
                                        Context.Response.Write(fnumMon);
									} else {
										if(xForm.Contains("<") && xForm.Contains(">")) xForm = System.Text.RegularExpressions.Regex.Replace(xForm, "<[^>]*>", string.Empty);
										Context.Response.Write(xForm.Replace("{v}", sum.ToString()));
									}
								} else {
									Context.Response.Write(sum);
								}
							}
						}
						Context.Response.Write("\n");
                        if (trace) Context.Response.Write("\nTRACE:\n" + traceLog);
					}
					// Ending the response stops the page, so no grid is rendered after an export.
					Context.Response.End();
				}
				// When search controls exist but no filter was entered in either form, the grid
				// stays hidden unless showAll is set.
				if(!string.IsNullOrEmpty(searchFilter) && string.IsNullOrEmpty(rowFilter) && !atLeast1sqlFilter && !showAll) {
                    if (trace) traceLog += "<li>Grid suppressed";
					execOk = false;
				}
				// A negative page size always hides the grid.
				if(pageSize < 0) {
					execOk = false;
					gridView.Visible = false;
				} else if(execOk == true) {
					gridView.Visible = true;
				}
				if(execOk) {
					try {
						if(trace) traceLog = string.Concat(traceLog, "<li>GV ID=", gridView.ClientID);
                        // gvClientId is the grid's client ID with these three separator patterns
                        // turned into "$".
                        gvClientId = gridView.ClientID.Replace("_m_g", "$m$g");
                        gvClientId = gvClientId.Replace("_ct", "$ct");
                        gvClientId = gvClientId.Replace("_g_", "$g_");
						if (bulkEdit) {
							// Bulk edit adds a boolean "check" column to the table before binding.
							dt.Columns.Add("check", typeof(bool));
						}
                        gridView.DataSource = dt.DefaultView;
						gridView.DataBind();
						if(showNbrOfRows) {
							if(string.IsNullOrEmpty(rowsMessage)) rowsMessage = "{total} record(s)";
							int maxcnt = gridView.PageSize;
							// {count} is the number of rows on the current page. For example, with
							// 45 rows, PageSize 20 and PageIndex 2, the page end 60 exceeds 45, so
							// count is 45-40=5 and {page} is 3.
							int calcpact = ((gridView.PageIndex * gridView.PageSize) + gridView.PageSize);
							if(calcpact > dt.DefaultView.Count) maxcnt = dt.DefaultView.Count - (gridView.PageIndex * gridView.PageSize);
							rowsMessage = rowsMessage.Replace("{total}", dt.DefaultView.Count.ToString());
							rowsMessage = rowsMessage.Replace("{count}", maxcnt.ToString());
							rowsMessage = rowsMessage.Replace("{page}", (gridView.PageIndex + 1).ToString());
							//if there are no rows
							if(dt.DefaultView.Count == 0) {
								if(string.IsNullOrEmpty(emptyText)) {
									rowsMessage = ConfigurationSettings.AppSettings["GALDAZO_ZeroRecords"];
								} else {
									rowsMessage = emptyText;
								}
								if (string.IsNullOrEmpty(rowsMessage)) rowsMessage = "No records found";
								if(exportEnabled) lbExport.Visible = false;
							}
							rowslbl.Text = "<span class=AESVrowcount style='color:gray'>&nbsp;" + rowsMessage + "</span>&nbsp;&nbsp;&nbsp;";
						}
					} catch(Exception x1) {
						LicenseText += "<br>DataBind Error: " + x1.Message;
                        traceLog += "<li>DataBind Error: " + x1.StackTrace;
					}
				}
				// The export link is also hidden whenever the bound grid shows no rows.
				if(exportEnabled && gridView != null && gridView.Rows.Count == 0) {
					lbExport.Visible = false;
				}
			}
		}
	}

}

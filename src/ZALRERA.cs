/*
 * Declares the state, the tool pane settings and the web part connection endpoints of a SharePoint
 * web part that shows SQL query results in a grid. Each public property marked Personalizable is a
 * thin wrapper over a backing field, so SharePoint stores and restores the value with the web part
 * and shows it in the tool pane when WebBrowsable is true. As a row consumer it stores the
 * DataRowView that a connected provider pushes. As a row provider it hands out the first row of
 * dt's default view, or a one-row placeholder from Notification_table when there is no row. As a
 * field provider it offers myFilterField as a single filter value, and as a field consumer it
 * keeps the text of the received value in myField.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Drawing;
using System.Security.Permissions;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;


using System.Security.Cryptography;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using Microsoft.Win32;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.Security;

namespace BrideRel
{
    public partial class ZALRERA : System.Web.UI.WebControls.WebParts.WebPart, ITransformableFilterValues, IWebPartRow
    {
        /// <summary>
        /// Because this is a const, its value is copied into any assembly that reads it at compile
        /// time, so such callers keep the old string until they are rebuilt.
        /// </summary>
        public const string version = "2.1.92";
        private System.Web.UI.WebControls.GridView gridView;
        /// <summary>
        /// Source of the row connection: Schema and GetRowData(RowCallback) read dt.DefaultView[0],
        /// and a null dt or a dt with no rows sends both into their placeholder branch.
        /// </summary>
        private DataTable dt;
        /// <summary>
        /// Set by other parts of the class; here it only decides whether the provider methods
        /// append entries to traceLog.
        /// </summary>
        private bool trace;
        private int Licensed;
        private bool ExportClicked;
        private bool wpEditing;
        private bool hasXforms;
        /// <summary>
        /// Static, so one value is shared by every instance of the web part in the application
        /// domain, not kept per page or per request.
        /// </summary>
        private static int SQLViewerInstanceCounter;
        private string[] sFilter;
        private string[] sPreset;
        private string[] sCompar;
        private string[] sOperat;
        private string[] sLookup;
        private bool atLeast1sqlFilter;
        private int groupCount;
        private int svID;
        private bool SP2010;
        private int SPVersion;
        private string[] globalFormats;
        private bool jsTrace;
        private bool disabled;
        private bool showNbrOfRows;
        private bool showHeader;
        private bool showAll;
        /// <summary>
        /// Distinct from the protected _AllowSorting behind the AllowSorting property; assigning
        /// the property never changes this field, so code reading the two can see different values.
        /// </summary>
        private bool allowSorting;
        private bool grouping;
        private bool useCheckboxImages;
        private bool useGrouping;
        private bool printHeader;
        private bool averages;
        private bool allTotals;
        private bool bulkEdit;
        private int pageRefreshDelay;
        private bool elevated;
        private bool showOnlyCheck;
        private bool chromeBrowser;
        private bool IEBrowser;
        private bool fullTrace;
        private bool hasFilterCombos;
        private bool hasColumnSelector;
        private bool columnSelectorRight;
        private System.Web.UI.WebControls.HiddenField selectedColumns;
        private System.Web.UI.LiteralControl columnSelectButton;
        private bool centerHeaders;
        private bool closeAfterUpdate;
        private bool isTile;
        private bool rawText;
        private bool exportLineBreaks;
        private bool isSPFx;
        private bool refreshButton;
        private bool printButton;
        private bool loadjQuery;
        /// <summary>
        /// Distinct from _ExportEnabled behind the ExportEnabled property; the two are separate
        /// stores.
        /// </summary>
        private bool exportEnabled;
        /// <summary>
        /// Backing field of InnerPassword, which is persisted but hidden from the tool pane.
        /// </summary>
        protected string _InnerPassword;
        protected bool _AllowSorting;
        protected bool _Grouping;
        protected Gridlines _Grid;
        protected bool _ExportEnabled;
        protected bool _PrintButton;
        protected bool _AddNewItem;
        protected int _PageReload;
        protected int _CacheDuration;
        protected DateTime _InstallDate;
        /// <summary>
        /// Row provider received in SetConnectionInterface(IWebPartRow); stays null when no row
        /// connection exists.
        /// </summary>
        IWebPartRow myRowProvider;
        /// <summary>
        /// Row pushed by the connected row provider; null when the provider sent null or an object
        /// that is not a DataRowView.
        /// </summary>
        DataRowView myDRV;
        protected bool _ReadOnly;
        protected bool _AllowDelete;
        protected bool _ExplicitUpdate;
        /// <summary>
        /// Name reported through ParameterName; a null or empty value makes ParameterName return a
        /// placeholder message.
        /// </summary>
        string _valueField;
        IWebPartField myProvider;
        /// <summary>
        /// Text of the last non-null, non-DBNull value received from a field provider; a null or
        /// DBNull value leaves the previous text in place.
        /// </summary>
        string myField;
        const int FilterNumber = 30;
        const string FilterNamePrefix = "Filter Value ";
        #region Personalization Properties
        #region Personalization Category:Connection
        /// <summary>
        /// Personalizable() with no scope argument means user scope, so on a personalized page this
        /// value, like the other settings here, can differ from user to user.
        /// </summary>
        [Personalizable(), WebBrowsable(true),
            WebDisplayName("DB Connection String"), 
            WebDescription("Enter the SQL Server Database Connection String")]
        public string StrConnection
        {
            get { return _StrConnection; }
            set { _StrConnection = value; }
        }

        /// <summary>
        /// Shown in the tool pane and stored through personalization like any other string
        /// property.
        /// </summary>
        [Personalizable(), WebBrowsable(true),
            WebDisplayName("Connection Password"), 
            WebDescription("Enter the Connection string password")]
        public string Password
        {
            get { return _Password; }
            set { _Password = value; }
        }
        
        /// <summary>
        /// WebBrowsable(false) hides this from the tool pane, but Personalizable still stores it
        /// with the web part, so only code can set it.
        /// </summary>
        [Personalizable(), WebBrowsable(false),
            WebDisplayName("Hidden Password")]
        public string InnerPassword
        {
            get { return _InnerPassword; }
            set { _InnerPassword = value; }
        }

        #endregion

        #region Personalization Category:Query Criteria

        //sql query
        [Microsoft.SharePoint.WebPartPages.HtmlDesigner(
            "[aesite]/_layouts/BrideRel/propTextEditor.aspx", 
            DialogFeatures="center:yes; dialogWidth:740px;" +
            "dialogHeight:580px;status=no;resizable=yes;unadorned=yes;",
       HtmlEditorBuilderType = "MSO_DynamicBuilder")]  
        [Personalizable(), WebBrowsable(true),
            WebDisplayName("SQL Query"), 
            WebDescription("Enter the SQL SELECT statement")]
        public string Query
        {
            // The HtmlDesigner attribute above makes the classic tool pane open
            // propTextEditor.aspx in a 740 by 580 dialog for this text, so a long multi-line query
            // can be edited there.
            get { return _Query; }
            set { _Query = value; }
        }

        [Personalizable(), WebBrowsable(true),
            WebDisplayName("Column Totals"), 
            WebDescription("Enter the columns to be totalled")]
        public string TotalColumns
        {
            // Stored as one raw string; this property does no splitting or checking of column
            // names.
            get { return _TotalColumns; }
            set { _TotalColumns = value; }
        }

        [Personalizable(), WebBrowsable(true),
            WebDisplayName("Search Filter(s)"),
            WebDescription("Enter the column name(s) for interactive searching")]
        public string SearchFilter
        {
            get { return _SearchFilter; }
            set { _SearchFilter = value; }
        }

        [Personalizable(), WebBrowsable(true),
            WebDisplayName("Search Filter Button"),
            WebDescription("Enter the text of the Search Filter button (leave this field empty to suppress the button)")]
        public string SearchFilterButton
        {
            get { return _SearchFilterButton; }
            set { _SearchFilterButton = value; }
        }

        [Personalizable(), WebBrowsable(true),
           WebDisplayName("Search Filter Reset Button"),
           WebDescription("Enter the text of the Search Filter Reset button (leave this field empty to suppress the button)")]
        public string SearchFilterReset
        {
            get { return _SearchFilterReset; }
            set { _SearchFilterReset = value; }
        }

        #endregion

        #region Personalization Category: Formatting

        [Microsoft.SharePoint.WebPartPages.HtmlDesigner(
            "[aesite]/_layouts/BrideRel/propTextEditor.aspx",
            DialogFeatures = "center:yes; dialogWidth:740px;" +
            "dialogHeight:580px;status=no;resizable=yes;unadorned=yes;",
            HtmlEditorBuilderType = "MSO_DynamicBuilder")]
        [Personalizable(), WebBrowsable(true),
            WebDisplayName("Column Formatting"), 
            WebDescription("Enter the column formatting(s)")]
        public string Xformations
        {
            // Uses the same dialog editor as Query, so long multi-line formatting rules can be
            // entered.
            get { return _Xformations; }
            set { _Xformations = value; }
        }

        [Personalizable(), WebBrowsable(true),
           WebDisplayName("Column Widths"),
           WebDescription("Enter the desired column widths")]
        public string ColumnWidths
        {
            get { return _ColumnWidths; }
            set { _ColumnWidths = value; }
        }

        [Personalizable(), WebBrowsable(true),
            WebDisplayName("Column Names"),
            WebDescription("Optionally enter the desired column header names")]
        public string ColumnNames
        {
            get { return _ColumnNames; }
            set { _ColumnNames = value; }
        }

        [Personalizable(),WebBrowsable(true),
            WebDisplayName("Rows per page"), 
            WebDescription("Enter the number of rows per page")]
        public int PageSize
        {
            // A plain int with no range check here; it is 0 until someone sets it.
            get { return _PageSize; }
            set { _PageSize = value; }
        }


        [Personalizable(), WebBrowsable(true),
            WebDisplayName("Show Nbr. of Records"),
            WebDescription("Show/hide the number of selected records information")]
        public bool ShowNbrOfRows
        {
            get { return _ShowNbrOfRows; }
            set { _ShowNbrOfRows = value; }
        }

        [Personalizable(), WebBrowsable(true),
            WebDisplayName("Show Column Headers"),  
            WebDescription("Turn column headers (column titles) on or off")]
        public bool ShowHeader
        {
            get { return _ShowHeader; }
            set { _ShowHeader = value; }
        }

        [Personalizable(), WebBrowsable(true),
            WebDisplayName("Show all entries"),  
            WebDescription("Show all entries on first page visit")]
        public bool ShowAll
        {
            get { return _ShowAll; }
            set { _ShowAll = value; }
        }

        [Personalizable(), WebBrowsable(true),
            WebDisplayName("Allow Column Sorting"), 
            WebDescription("Enable/Disable Column Sorting")]
        public bool AllowSorting
        {
            // Backed by the protected _AllowSorting, which the private allowSorting field does not
            // share.
            get { return _AllowSorting; }
            set { _AllowSorting = value; }
        }

        [Personalizable(), WebBrowsable(true),
            WebDisplayName("Enable Grouping"), 
            WebDescription("Alternate row colors based on first column value")]
        public bool Grouping
        {
            get { return _Grouping; }
            set { _Grouping = value; }
        }

        [Personalizable(), WebBrowsable(true),
            WebDisplayName("Gridlines"),
            WebDescription("turn grid lines on or off")]
        public Gridlines Grid
        {
            // Type is Gridlines as declared by this program, not the framework GridLines enum.
            get { return _Grid; }
            set { _Grid = value; }
        }

        [Personalizable(),WebBrowsable(true),
            WebDisplayName("Row Color"), 
            WebDescription("Enter the background color of the rows in the form of #RRGGBB or an HTML color name (leave empty to use default color)")]
        public string RowColor
        {
            // Kept as entered; whether it is a valid #RRGGBB value or color name is not checked
            // here.
            get { return _RowColor; }
            set { _RowColor = value; }
        }

        [Personalizable(),WebBrowsable(true),
            WebDisplayName("Alternating Row Color"),  
            WebDescription("Enter the color of alternating rows in the form of #RRGGBB or an HTML color name (leave empty to use default color)")]
        public string AlternateRowColor
        {
            get { return _AlternateRowColor; }
            set { _AlternateRowColor = value; }
        }

        [Personalizable(), WebBrowsable(true),
            WebDisplayName("Header CSS Style"), 
            WebDescription("Enter the optional Table Header CSS style")]
        public string HeaderCSS
        {
            get { return _HeaderCSS; }
            set { _HeaderCSS = value; }
        }
        #endregion

        #region Personalization Category: Addins
        [Personalizable(),WebBrowsable(true),
            WebDisplayName("Export to CSV"), 
            WebDescription("Show/hide the Excel/CSV Export button")]  
        public bool ExportEnabled
        {
            // Backed by _ExportEnabled; the private exportEnabled field is a separate value.
            get { return _ExportEnabled; }
            set { _ExportEnabled = value; }
        }

        [Personalizable(),WebBrowsable(true),
            WebDisplayName("CSV Separator"), 
            WebDescription("Enter the desired CSV field separator character")]
        public string CSVSeparator
        {
            // A string, so it can hold more than one character; no length check is made here.
            get { return _CSVSeparator; }
            set { _CSVSeparator = value; }
        }

        [Personalizable(),WebBrowsable(true),
            WebDisplayName("Export Button Text"), 
            WebDescription("Enter the desired text for the Export option")]
        public string ExportButtonText
        {
            get { return _ExportButtonText; }
            set { _ExportButtonText = value; }
        }

        [Personalizable(),WebBrowsable(true),
            WebDisplayName("Show 'Print' Button"),
            WebDescription("display or hide the 'Print' link")]
        public bool PrintButton
        {
            get { return _PrintButton; }
            set { _PrintButton = value; }
        }

        [Personalizable(),WebBrowsable(true),
            WebDisplayName("Show 'Add New Record' Button"), 
            WebDescription("display or hide the 'Add new Record' link")]
        public bool AddNewItem
        {
            get { return _AddNewItem; }
            set { _AddNewItem = value; }
        }
        #endregion

        #region Personalization Category: Misc
        [Personalizable(),WebBrowsable(true),
            WebDisplayName("Header Area Text"), 
            WebDescription("Enter the optional text for the header area")]
        public string HeaderText
        {
            get { return _HeaderText; }
            set { _HeaderText = value; }
        }

        [Personalizable(),WebBrowsable(true),
            WebDisplayName("Footer"), 
            WebDescription("Enter the optional footer text")]
        public string FooterText
        {
            get { return _FooterText; }
            set { _FooterText = value; }
        }

        [Personalizable(),WebBrowsable(true),
            WebDisplayName("Page Refresh Interval"), 
            WebDescription("Enter the page refresh interval in minutes (0 = no page refresh)")]
        public int PageReload
        {
            // Stored exactly as entered; the tool pane text says 0 turns refresh off, and this
            // property adds nothing to that.
            get { return _PageReload; }
            set { _PageReload = value; }
        }

        [Personalizable(),WebBrowsable(true),
            WebDisplayName("Data Cache Retention Time"), 
            WebDescription("Enter the data cache retention time in minutes")]
        public int CacheDuration
        {
            get
            {
                // Only stores the number; where and how it is used for caching is outside these
                // accessors.
                return this._CacheDuration;
            }
            set
            {
                this._CacheDuration = value;
            }
        }

        [Personalizable(),WebBrowsable(true),
            WebDisplayName("Options"), 
            WebDescription("Enter additional web part options as needed")]
        public string Options
        {
            // Free text stored unparsed; reading it into individual settings is not done in this
            // property.
            get { return _Options; }
            set { _Options = value; }
        }

        [Personalizable(),WebBrowsable(true),
           WebDisplayName("License Key"), 
           WebDescription("Enter your Product License Key")]
        public string LicenseKey
        {
            get { return _LicenseKey; }
            set { _LicenseKey = value; }
        }

        [Personalizable(), WebBrowsable(false),
            WebDisplayName("Install Date")]
        public DateTime InstallDate
        {
            // Hidden from the tool pane; it holds DateTime.MinValue until code assigns it.
            get { return _InstallDate; }
            set { _InstallDate = value; }
        }
        #endregion
        #region SQL Edit
        [Personalizable(), WebBrowsable(true), Category("SQL Edit Dialog"),
            WebDisplayName("Database Table"),
            WebDescription("Enter the database table name.")]
        public string DBTable
        {
            // Category("SQL Edit Dialog") groups this and the following properties in their own
            // tool pane section, apart from the grid settings.
            get { return this._DBTable; }
            set { this._DBTable = value; }
        }

        [Microsoft.SharePoint.WebPartPages.HtmlDesigner(
            "[aesite]/_layouts/BrideRel/propTextEditor.aspx",
            DialogFeatures = "center:yes; dialogWidth:740px;" +
            "dialogHeight:580px;status=no;resizable=yes;unadorned=yes;",
            HtmlEditorBuilderType = "MSO_DynamicBuilder")]
        [Personalizable(), WebBrowsable(true), Category("SQL Edit Dialog"),
            WebDisplayName("Form Fields"),
            WebDescription("Enter the database column names. Append /UpdateEmpty for updating this column if the form field is empty.")]
        public string FormColumns
        {
            // Opens in the same dialog editor as Query; per its description, a column name can
            // carry a /UpdateEmpty suffix, which this accessor stores as part of the raw text.
            get { return this._FormColumns; }
            set { this._FormColumns = value; }
        }

        [Personalizable(), WebBrowsable(true), Category("SQL Edit Dialog"),
            WebDisplayName("Unique ID Column"),
            WebDescription("Enter the unique ID table column name.")]
        public string IDColumn
        {
            // Name of the table column that identifies a record, kept as entered.
            get { return this._IDColumn; }
            set { this._IDColumn = value; }
        }

        [Personalizable(), WebBrowsable(true), Category("SQL Edit Dialog"),
            WebDisplayName("Lookup Columns"),
            WebDescription("Enter the optional Lookup column names and values.")]
        public string LookupColumns
        {
            get { return this._LookupColumns; }
            set { this._LookupColumns = value; }
        }

        [Personalizable(), WebBrowsable(true), Category("SQL Edit Dialog"),
            WebDisplayName("Form CSS Style"),
            WebDescription("Enter the Form CSS style attributes.")]
        public string FormStyle
        {
            get { return this._FormStyle; }
            set { this._FormStyle = value; }
        }

        [Personalizable(), WebBrowsable(true), Category("SQL Edit Dialog"),
            WebDisplayName("Field Label CSS Style"),
            WebDescription("Enter the Field Label CSS style attributes.")]
        public string LabelStyle
        {
            get { return this._LabelStyle; }
            set { this._LabelStyle = value; }
        }

        [Personalizable(), WebBrowsable(true), Category("SQL Edit Dialog"),
            WebDisplayName("Form Layout"),
            WebDescription("Choose a Form Layout.")]
        public Layouts Layout
        {
            // Typed as Layouts, so the tool pane offers the values of that enum as a choice.
            get { return this._Layout; }
            set { this._Layout = value; }
        }

        [Personalizable(), WebBrowsable(true), Category("SQL Edit Dialog"),
            WebDisplayName("Submit Button Text"),
            WebDescription("Enter the Submit Button text.")]
        public string Submit
        {
            get { return this._Submit; }
            set { this._Submit = value; }
        }

        [Personalizable(), WebBrowsable(true), Category("SQL Edit Dialog"),
            WebDisplayName("Textbox Nbr. of Columns"),
            WebDescription("Choose the number of columns for the textboxes.")]
        public int NbrColumns
        {
            // A plain int with no range check here; 0 until set.
            get { return this._NbrColumns; }
            set { this._NbrColumns = value; }
        }

        [Personalizable(), WebBrowsable(true), Category("SQL Edit Dialog"),
            WebDisplayName("Textbox Nbr. of Rows"),
            WebDescription("Choose the number of rows for multiline textboxes.")]
        public int NbrRows
        {
            get { return this._NbrRows; }
            set { this._NbrRows = value; }
        }

        [Personalizable(), WebBrowsable(true), Category("SQL Edit Dialog"),
            WebDisplayName("Read-Only Mode"),
            WebDescription("Switch between Edit and Read-only mode.")]
        public bool ReadOnly
        {
            // Public setting that shares its name with no member of the base class in this code;
            // it reads and writes _ReadOnly only.
            get { return this._ReadOnly; }
            set { this._ReadOnly = value; }
        }

        [Personalizable(), WebBrowsable(true), Category("SQL Edit Dialog"),
            WebDisplayName("Allow Delete"),
            WebDescription("Show or hide the Delete button.")]
        public bool AllowDelete
        {
            get { return this._AllowDelete; }
            set { this._AllowDelete = value; }
        }

        [Personalizable(), WebBrowsable(true), Category("SQL Edit Dialog"),
            WebDisplayName("Use explicit Update"),
            WebDescription("use this option if the form fields do not include any key column information.")]
        public bool ExplicitUpdate
        {
            // Stored flag only; the description ties it to forms whose fields do not include a key
            // column.
            get { return this._ExplicitUpdate; }
            set { this._ExplicitUpdate = value; }
        }

        [Personalizable(), WebBrowsable(true), Category("SQL Edit Dialog"),
            WebDisplayName("Header Area Text"),
            WebDescription("Enter the optional text for the header area.")]
        public string SqlEditHeaderText
        {
            get { return this._SqlEditHeaderText; }
            set { this._SqlEditHeaderText = value; }
        }

        [Personalizable(), WebBrowsable(true), Category("SQL Edit Dialog"),
            WebDisplayName("Options"),
            WebDescription("Enter additional SQL Edit options as needed")]
        public string SQLEditOptions
        {
            get { return _SQLEditOptions; }
            set { _SQLEditOptions = value; }
        }

        [Personalizable(), WebBrowsable(true), Category("SQL Edit Dialog"),
            WebDisplayName("License Key"),
            WebDescription("Enter your SQL Edit Product License Key")]
        public string SQLEditLicenseKey
        {
            get { return _SQLEditLicenseKey; }
            set { _SQLEditLicenseKey = value; }
        }
        #endregion

        #endregion

        #region Row Provider

        /// <summary>
        /// Callback handed to the row provider. The hard cast throws InvalidCastException for
        /// anything that is not a DataRowView, and the catch then clears myDRV. A null rowData
        /// casts to null without an exception. The trace text is appended whether or not trace is
        /// on, and "..no error" appears only when the cast succeeds.
        /// </summary>
        void GetRowData(object rowData)
        {
            try
            {
                traceLog += "<li>GetRowData, rowData is null=" + (rowData == null) + ", ";
                myDRV = (DataRowView)rowData;
                traceLog += "..no error, ";
            }
            catch
            {
                myDRV = null;
            }

        }

        #region IWebPartRow Members
        /// <summary>
        /// Consumer end of a row connection. It asks for data at once, so the provider calls back
        /// into GetRowData(object); the method group is matched to the RowCallback delegate, which
        /// takes an object, and so picks the object overload rather than the RowCallback one. The
        /// null check skips the request when there is no provider.
        /// </summary>
        [ConnectionConsumer("Row", "ZALRERARowConsumer")]
        public void SetConnectionInterface(IWebPartRow provider)
        {
            traceLog += "<li>SetConnectionInterface";
            myRowProvider = provider;
            if (this.myRowProvider != null)
                this.myRowProvider.GetRowData(GetRowData);
        }
        #endregion

        /// <summary>
        /// Provider end of a row connection; it returns this web part, and
        /// AllowsMultipleConnections lets several consumers attach to it at once.
        /// </summary>
        [ConnectionProvider("Row", "ZALRERARowProvider", AllowsMultipleConnections = true)]
        public IWebPartRow GetConnectionInterface()
        {
            if (this.trace)
                this.traceLog += "<li><b>Get Connection Interface Row Provider (IWebPartRow)</b>";
            return this;
        }

        #region IWebPartRow Members

        /// <summary>
        /// Column descriptors for row consumers. DataRowView supplies one property descriptor per
        /// DataTable column, so a consumer sees the real column names.
        /// </summary>
        public PropertyDescriptorCollection Schema
        {
            get
            {
                try
                {
                    // Throws when dt is null or its default view has no rows (for example, index 0
                    // of an empty view), which sends control to the placeholder branch.
                    return TypeDescriptor.GetProperties(dt.DefaultView[0]);
                }
                catch
                {
                    // decent workaround, create data view with one column and one row of "empty" data
                    if (Notification_table.Columns.Count == 0)
                    {
                        // Guarded by the column count so the placeholder column and its single row
                        // are added only on the first failure; adding the same column name again
                        // would throw a DuplicateNameException.
                        Notification_table.Columns.Add("No Column Name available. Row is empty, Field Connection Consumer called too early.", typeof(string));
                        Notification_table.Rows.Add(new object[] { "No Column Value available. Row is empty, Row Connection Consumer called too early." });
                    }
                    return TypeDescriptor.GetProperties(Notification_table.DefaultView[0]);
                }
            }
        }

        /// <summary>
        /// Serves the first row of dt's default view to a row consumer, or the placeholder row when
        /// dt is null or has no rows. An exception thrown by the callback itself also lands in the
        /// catch, so the callback then runs a second time with the placeholder row.
        /// </summary>
        public void GetRowData(RowCallback callback)
        {
            try
            {
                callback(dt.DefaultView[0]);
            }
            catch
            {
                // Depends on Notification_table already holding its placeholder row, which the
                // Schema getter adds.
                callback(Notification_table.DefaultView[0]);
            }
            // Appended only after the callback has returned, so any trace entries the callback
            // writes come before this one.
            if (this.trace)
                this.traceLog += "<li><b>GetRowData Row Provider</b>";

        }

        #endregion

        #endregion

        #region Field Connection
        #region ITransformableFilterValues Members

        /// <summary>
        /// False: consumers are never offered an "all values" choice through this provider.
        /// </summary>
        public bool AllowAllValue
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// True: an empty filter value is an accepted answer for consumers.
        /// </summary>
        public bool AllowEmptyValue
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// False: together with ParameterValues this means exactly one value per request.
        /// </summary>
        public bool AllowMultipleValues
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// For example, if _valueField is null, consumers receive the placeholder message as the
        /// parameter name.
        /// </summary>
        public string ParameterName
        {
            get
            {
                if (this._valueField != null && this._valueField.Length > 0)
                    return this._valueField;
                else
                    return "Unknown value name, Field Connection Consumer called too early.";
            }
        }

        public ReadOnlyCollection<string> ParameterValues
        {
            get
            {
                // Forces CreateChildControls to run first, so myFilterField has been set up before
                // it is read, even when a consumer asks early in the page life cycle.
                this.EnsureChildControls();
                // Always a one-element collection; the element is myFilterField as it stands,
                // which can be null or empty.
                string[] values = new string[] { this.myFilterField };
                return new ReadOnlyCollection<string>(values);
            }
        }

        #endregion
        #region IWebPartField Members

        /// <summary>
        /// Filter provider end of a field connection; it returns this web part, so consumers read
        /// ParameterName and ParameterValues from the members above.
        /// </summary>
        [ConnectionProvider("Field Value", "ZALRERAFieldProvider", AllowsMultipleConnections = true)]
        public ITransformableFilterValues SetFieldConnectionInterface()
        {
            if (this.trace)
                this.traceLog += "<li>Set Connection Interface Field Value Provider (ITransformableFilterValues).";
            return this;
        }

        /// <summary>
        /// Callback from the field provider. A null or DBNull value is ignored, so myField keeps
        /// any value it had before.
        /// </summary>
        private void ReceiveField(object objField)
        {
            if (this.trace)
                this.traceLog += "<li>ReceiveField";

            if (null != objField && !(objField is DBNull))
            {
                this.myField = objField.ToString();
                if (this.trace)
                    this.traceLog += "<li>Value=" + this.myField;
            }

        }

        /// <summary>
        /// Consumer end of a field connection. It stores the provider and then requests its value
        /// at once, so ReceiveField can run before this method returns if the provider answers
        /// right away.
        /// </summary>
        [ConnectionConsumer("Field Value", "ZALRERAFieldConsumer")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            this.myProvider = provider;
            if (this.trace)
                this.traceLog += "<li>Set Connection Interface Field Value Consumer (IWebPartField).";
            provider.GetFieldValue(ReceiveField);
        }
        #endregion
        #endregion
    }
}

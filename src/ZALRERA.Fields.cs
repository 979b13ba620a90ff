/*
 * Declares the state of a SharePoint web part that offers filter values and a data row to
 * connected parts: display and export settings held as strings, lists built from those settings,
 * fixed-size arrays of input controls, and property backing fields with their defaults. Three
 * nested loader classes put query results into the owning part's dt table. Each loader holds
 * references to shared holder objects, not copies, so whoever sets it up must fill those holders
 * and any command before calling its load method. OleDbLoader opens and closes its connection
 * itself, OleDbFiller lets the data adapter handle the connection, and SqlLoader builds its own
 * adapter from the query text and adds trace entries when the owner's trace flag is set.
 */
using System; using System.Text; using System.Web; using System.Web.UI; using System.Data; using System.Data.SqlClient; using System.Data.OleDb; 
using System.Collections; using System.Collections.Generic; using System.Data.Common; using System.Globalization; using System.Net; using System.Net.Mail; using System.Net.Mime; using System.Reflection; 
using System.Threading; using System.Web.UI.WebControls; using System.Web.UI.WebControls.WebParts; using System.Security.Principal;
using System.ComponentModel; using System.Xml; using System.Xml.Serialization;
using System.Collections.Specialized; using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint; using Microsoft.SharePoint.WebPartPages; using System.Web.UI.HtmlControls;

namespace BrideRel
{
    public partial class ZALRERA : System.Web.UI.WebControls.WebParts.WebPart,ITransformableFilterValues,IWebPartRow
    {
        Label rowslbl = new Label();
        LinkButton lbExport = new LinkButton();

        string LicenseText = "";
        string LicenseCode = "";
        public enum Layouts{Vertical = 0,Leftadjust = 1,Rightadjust = 2}

        public enum Gridlines{None = 0,Horizontal = 1,Vertical = 2,Both = 3}

        bool EnterpriseVersion = true;

        ArrayList ColFormatMoreNames = new ArrayList();
        ArrayList ColFormatMoreValue = new ArrayList();

        ArrayList ColSumNames = new ArrayList();
        ArrayList ColSumValue = new ArrayList();
        ArrayList ColSumGroupValue = new ArrayList();

        String sortExp = "";
        String sortDir = "";

        /// <summary>
        /// Each control array holds up to 25 slots, all null until assigned; an index of 25 or
        /// above throws IndexOutOfRangeException.
        /// </summary>
        TextBox[] tbox = new TextBox[25];
        DropDownList[] combo = new DropDownList[25];
        Microsoft.SharePoint.WebControls.DateTimeControl[] dtc = new Microsoft.SharePoint.WebControls.DateTimeControl[25];

        ArrayList comboValues = new ArrayList();

        ArrayList XformColumns = new ArrayList();
        ArrayList XformExpress = new ArrayList();

        ArrayList ColWidthSize = new ArrayList();
        ArrayList ColWidthColumns = new ArrayList();

        ArrayList ColCustomNames = new ArrayList();
        ArrayList ColCustomNamesAlias = new ArrayList();

        String connectionString = "";
        String negativeStyle = "";
        String totalStyle = "";

        /// <summary>
        /// Thirty flags that all start false, so a slot counts as cascaded only after code sets it.
        /// </summary>
        bool[] comboIsCascaded = new bool[30];


        /// <summary>
        /// Ninety-nine flags, all false by default; indexes 0 to 98 are valid.
        /// </summary>
        bool[] sqlFilter = new bool[99];

        /// <summary>
        /// Holds at most 999 row values, each null until written.
        /// </summary>
        String[] rowValues = new String[999];

        int pageSize = 20;
        String groupValue = "AeGvNiente";
        String headerCSS = "";
        String headerGrp = "";
        String sqlEditUrl = "";
        String detailPopup = "";
        String addNewPopup = "";
        String printButtonLabel = "";

        String addNewRecordLabel = "";
        String globalFormat = "";

        String cssStyle = "";
        String traceLog = "";

        String googleApiKey = "";
        String uid = "";
        String sqlQuery = "";
        String xformations = "";
        String columnWidths = "";
        String alternateRowColor = "";
        String searchFilter = "";
        String imagePath = "";
        String groupStyle = "font-weight:bold";
        String compatibility = "";
        String exportSkipColumns = "";
        String customErrorMessage = "";
        String comboSort = "";
        String gvClientId = "";
        
        List<PostBackOptions> poSortLinks = new List<PostBackOptions>();
        String commandTimeout = "";

        int newFlagDays = 3;
        String newFlag = "";

        String addRecordTitle = "Add Record";
        String editRecordTitle = "Edit";
        String showOnlyColumns = "";
        String emptyComboValue = "";

        String popupSize = "";

        String menuSectionTag = "";
        String dialogTitle = "Edit";
        String detailViewer = "";

        String viewDescription = "";
        String viewFooter = "";
                   
        String newRecordTitle = "New Record";
        bool headersLeftAlign = true;
                    
        String resolvedConnectionString = "";
        String viewExtra = "";

        String addNewItemTemplate = "";
        String rowsMessage = "";

        bool isEditor = true;

        String columnSelectorPreset = "";

        String exportBoolean = "";

        String redirectUrl = "";
        String innerPassword = "";

        /// <summary>
        /// "C2" is the standard .NET currency format with two decimals, so 1234.5 prints as
        /// "$1,234.50" under en-US and follows the current culture elsewhere.
        /// </summary>
        String subTotalFormat = "C2";

        String emptyText = "";
        String rawTextColumns = "";
        
        String sendMailAspx= "";
        bool exportHeaderRow = true;

        String pagerStyle = "";
        String columnNames = "";
        String menuPosition = "";
        Label addNewLabel = new Label();
        String filterExpression = "";
        String totalColumns = "";
        String detailUrl = "";
        String referrerUrl = "";
        String buttonStyle = "";
        String javaScript = "";
        /// <summary>
        /// Inline CSS text, so it has to stay valid as the content of a style attribute.
        /// </summary>
        String subTotalStyle = "border-top:1px solid darkgray;color:#00AA00;white-space:nowrap;";
                                        
        protected string _StrConnection = "";
        protected string _Password = "";
        protected string _Query = "";

        protected string _TotalColumns = "";

        protected string _SearchFilter = "";
        protected string _SearchFilterButton = "";
        protected string _SearchFilterReset = "";

        protected string _Xformations = "";
        protected string _ColumnWidths = "";
        protected int _PageSize = 20;
        protected bool _ShowNbrOfRows = true;

        protected string _ColumnNames = "";
        protected bool _ShowHeader = true;
        protected bool _ShowAll = true;
        protected string _RowColor = "";
        protected string _AlternateRowColor = "";

        protected string _HeaderCSS = "";

        /// <summary>
        /// Comma is the default separator, so a value that itself contains a comma needs quoting in
        /// the exported text.
        /// </summary>
        protected string _CSVSeparator = ",";

        protected string _ExportButtonText = "Export..";
        protected string _HeaderText = "";
        protected string _FooterText = "";

        protected string _Options = "";

        protected string _LicenseKey = "";
        
        protected string _DBTable = "";

        protected string _FormColumns = "";
        protected string _IDColumn = "";
        protected string _LookupColumns = "";
        protected string _FormStyle = "";
        protected string _LabelStyle = "";
        

        /// <summary>
        /// Rightadjust has the value 2 in Layouts, which is the default layout.
        /// </summary>
        protected Layouts _Layout = Layouts.Rightadjust;

        protected string _Submit = "Update";

        protected int _NbrColumns = 30;

        protected int _NbrRows = 4;

        protected string _SqlEditHeaderText = "";
        protected string _SQLEditOptions = "";
        protected string _SQLEditLicenseKey = "";
        
        public ZALRERA(){}

        DataTable Notification_table = new DataTable();

        /// <summary>
        /// The field starts with readable text instead of an empty string, so reading it before a
        /// connection consumer assigns it shows why no value is there.
        /// </summary>
        String myFilterField = "Value is empty, Field Connection Consumer called too early (Constructor).";

        /// <summary>
        /// Starts empty for each instance of the part, and providers are added to it one by one.
        /// </summary>
        private System.Collections.Generic.List<IFilterValues> filterProviders = new System.Collections.Generic.List<IFilterValues>();

        /// <summary>
        /// Mutable holder; loaders that share one instance all see a change to Text.
        /// </summary>
        private sealed class QueryHolder
        {
            public String Text;
        }

        /// <summary>
        /// A shared timeout in seconds; SqlLoader applies it only when it is above zero.
        /// </summary>
        private sealed class CommandOptions
        {
            public int timeout;
        }

        private sealed class ConnectionHolder
        {
            public OleDbConnection Connection;
        }

        /// <summary>
        /// Runs cmd through a data reader. The command must already be bound to the connection in
        /// the shared holder, because the connection opened here is the one closed afterwards.
        /// </summary>
        private sealed class OleDbLoader
        {
            public ConnectionHolder Connection;
            public CommandOptions Timeout;
            public QueryHolder Query;
            public OleDbCommand cmd;
            public ZALRERA Owner;

            public void LoadDataTable()
            {
                // Open throws InvalidOperationException if this connection is already open.
                Connection.Connection.Open();
                try
                {
                    // DataTable.Load adds the reader's rows to the owner's existing table, and the
                    // using block disposes the reader before the finally block closes the
                    // connection.
                    using (OleDbDataReader reader = cmd.ExecuteReader()) Owner.dt.Load(reader);
                }
                finally
                {
                    // Placed in finally so a failed query still closes the connection.
                    Connection.Connection.Close();
                }
            }
        }

        private sealed class OleDbFiller
        {
            public ConnectionHolder Connection;
            public CommandOptions Timeout;
            public QueryHolder Query;
            public OleDbCommand cmd;
            public ZALRERA Owner;

            /// <summary>
            /// Fill opens the command's connection when it is closed and restores that state
            /// afterwards, so no explicit Open is needed; rows are added to the owner's table.
            /// </summary>
            public void FillDataTable()
            {
                OleDbDataAdapter adapter = new OleDbDataAdapter();
                adapter.SelectCommand = cmd;
                adapter.Fill(Owner.dt);
            }
        }

        private sealed class SqlLoader
        {
            public CommandOptions Timeout;
            public QueryHolder Query;
            public SqlConnection SqlConn;
            public ZALRERA Owner;

            /// <summary>
            /// Builds a new SqlDataAdapter from the current query text, applies the shared timeout
            /// when it is positive, and fills the owner's table.
            /// </summary>
            public void FillWithTimeout()
            {
                if (Owner.trace)
                {
                    Owner.traceLog += "<li>Executed elevated";
                }
                SqlDataAdapter adapter = new SqlDataAdapter(Query.Text, SqlConn);
                // With a timeout of 120, CommandTimeout becomes 120 seconds; with 0 or a negative
                // value, the SqlCommand default of 30 seconds stays in place.
                if (Timeout.timeout > 0)
                {
                    adapter.SelectCommand.CommandTimeout = Timeout.timeout;
                }
                if (Owner.trace)
                {
                    // Logs the timeout that actually applies, so the trace shows 30 when no
                    // override was given.
                    Owner.traceLog += "<li>CommandTimeout=" + adapter.SelectCommand.CommandTimeout;
                }
                // SqlDataAdapter.Fill opens SqlConn if it is closed and closes it again
                // afterwards; an open connection is left open.
                adapter.Fill(Owner.dt);
            }
        }

    }
}

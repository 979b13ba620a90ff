using Microsoft.SharePoint;
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace BrideRel.Class
{
    public class AEBaseCommon
    {
        // ========================================BASE CORE SUPPORT METHODS=====================================
        internal static string EndingSlash(string inputUrl)
        {
            // An empty string is returned unchanged, and a URL already ending in "/" is left as
            // is, so "/" stays "/".
            if (!inputUrl.EndsWith("/") && !string.IsNullOrEmpty(inputUrl))
            {
                inputUrl += "/";
            }

            return inputUrl;
        }

        internal static string GetSiteRelativeUrl(SPWeb currentWeb)
        {
            // Uses the site collection's URL, not the current web's. The trailing slash lets
            // "_Layouts" be appended directly, so "/sites/hr" becomes "/sites/hr/_Layouts/...".
            return AEBaseCommon.EndingSlash(currentWeb.Site.ServerRelativeUrl);
        }

        internal static string GetRelativeLayoutRoot(string fileName)
        {
            // Needs SPContext.Current, so this works only inside a SharePoint request; use the
            // SPWeb overload elsewhere. For a root site "/", "propTextEditor.aspx" gives
            // "/_Layouts/<folder>/propTextEditor.aspx".
            return string.Format(AEBaseCommon.GetSiteRelativeUrl(SPContext.Current.Web) + "_Layouts/{0}/{1}", "Torvatec.Solution.AEEP.F", fileName);
        }


        internal static string GetRelativeLayoutRoot(SPWeb web, string fileName)
        {
            return string.Format(AEBaseCommon.GetSiteRelativeUrl(web) + "_Layouts/{0}/{1}", "Torvatec.Solution.AEEP.F", fileName);
        }

        public static string GetRelativeLayoutImageRoot(string imageFile)
        {
            return string.Format(AEBaseCommon.GetSiteRelativeUrl(SPContext.Current.Web) + "_Layouts/images/{0}/{1}", "Torvatec.Solution.AEEP.F", imageFile);
        }


        public static string GetRelativeLayoutImageRoot(SPWeb web, string imageFile)
        {
            return string.Format(AEBaseCommon.GetSiteRelativeUrl(web) + "_Layouts/images/{0}/{1}", "Torvatec.Solution.AEEP.F", imageFile);
        }


        internal static string GetRelativeLayoutStyleRoot(string styleFile)
        {
            return string.Format(AEBaseCommon.GetSiteRelativeUrl(SPContext.Current.Web) + "_Layouts/STYLES/{0}/{1}", "Torvatec.Solution.AEEP.F", styleFile);
        }
    }

    /// <summary>
    /// Define property editor control.
    /// </summary>
    internal class AEPropertyEditorTextBox : CompositeControl
    {
        /// <summary>
        /// Text editor control.
        /// </summary>
        private readonly TextBox editor;

        /// <summary>
        /// Button builder.
        /// </summary>
        private readonly HtmlButton builder;

        protected string aETitle;

        protected string aEHelpUrl;

        protected string aEDescription;

        /// <summary>
        /// Gets or sets property ALTEVEL text.
        /// </summary>
        public string AEText
        {
            get
            {
                // There is no backing field; the value lives only in the TextBox.
                return this.editor.Text;
            }
            set
            {
                this.editor.Text = value;
            }
        }

        /// <summary>
        /// Gets or sets property title.
        /// </summary>
        public string AETitle
        {
            get
            {
                return this.aETitle;
            }
            set
            {
                this.aETitle = value;
            }
        }

        /// <summary>
        /// Gets or sets property ALTEVEL help url.
        /// </summary>
        public string AEHelpUrl
        {
            get
            {
                return this.aEHelpUrl;
            }
            set
            {
                this.aEHelpUrl = value;
            }
        }

        /// <summary>
        /// Gets or sets property ALTEVEL description.
        /// </summary>
        public string AEDescription
        {
            get
            {
                return this.aEDescription;
            }
            set
            {
                this.aEDescription = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the AEPropertyEditorTextBox class.
        /// </summary>
        public AEPropertyEditorTextBox()
        {
            // The child controls are created here rather than in CreateChildControls, so AEText
            // can be read or set before the child tree is built.
            this.editor = new TextBox();
            this.builder = new HtmlButton();
        }

        /// <summary>
        /// Create all child controls.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            Panel panel = new Panel();
            panel.BorderStyle = BorderStyle.None;
            panel.Attributes.Add("style", "padding-top:5px; padding-bottom:5px");

            // Required title.
            Label title = new Label();
            title.Attributes.Add("style", "display: block");
            // Copied when the children are built, so AETitle must be set before then. The help
            // link below also reads title.Text.
            title.Text = this.AETitle;
            panel.Controls.Add(title);

            // Editor.
            this.editor.ID = "_EDITOR";
            this.editor.CssClass = "UserInput";

            // Edits stay on the client until the page posts back for another reason.
            this.editor.AutoPostBack = false;

            // Editor builder.
            this.builder.ID = "_BUILDER";
            this.builder.InnerText = "...";

            // Set the CSS class for the builder button.  
            this.builder.Attributes.Add("class", "ms-PropGridBuilderButton");

            // Register for the OnDeactivate event and add JavaScript  
            // code to set a global variable with the client ID of the  
            // builder button so that the OnClick method can hide the  
            // button if the property editor control loses focus.  
            this.editor.Attributes.Add("ondeactivate", string.Format("MSOTlPn_prevBuilder={0}", this.GetUniqueId(this.builder)));

            // Register for the OnFocusIn event and add JavaScript code  
            // to call a method (defined on the client in the Core.js file)  
            // that shows the builder button because the underlying text  
            // box is different for each property.  
            this.editor.Attributes.Add("onfocusin", string.Format("MSOPGrid_BuilderVisible({0})", this.GetUniqueId(this.builder)));

            // Register for the OnClick event and add JavaScript code  
            // to call a method (defined on the client) that shows  
            // the modal dialog window where the new property value  
            // will be set.  
            this.builder.Attributes.Add("onclick", string.Format("javascript:MSOPGrid_doBuilder('{0}', {1}, 'dialogHeight:600px;dialogWidth:800px;help:no;status:no;resizable:yes;unadorned:yes');", AEBaseCommon.GetRelativeLayoutRoot("propTextEditor.aspx") ?? "", this.GetUniqueId(this.editor)));

            // Register for the OnDeactivate event and add JavaScript code  
            // to hide the builder button after it loses focus.  
            this.builder.Attributes.Add("onfocusout", "this.style.display='none';");

            // Inject editor control into panel.
            panel.Controls.Add(this.editor);
            // Keeps a space between the text box and the builder button.
            panel.Controls.Add(new LiteralControl("&nbsp;"));
            panel.Controls.Add(this.builder);

            // Help url icon.
            if (!string.IsNullOrEmpty(this.aEHelpUrl))
            {
                // Create a helper icon to open helper url.
                LiteralControl literalHelpUrl = new LiteralControl();
                // The icon is rendered only when a help URL is set. Its path is resolved against
                // the current context web.
                string layoutImageFile = AEBaseCommon.GetRelativeLayoutImageRoot("AE_HelpIconSmall.png");
                literalHelpUrl.Text = "<a href='javascript:$customProductCode$(\"" + title.Text + "\", \"" + this.aEHelpUrl + "\")'><img src='" + layoutImageFile + "' align='absmiddle' border='0' style='margin-left:5px'></img></a>";
                panel.Controls.Add(literalHelpUrl);
            }

            // The description label is added only when there is text, so an empty description
            // leaves no extra block.
            if (!string.IsNullOrEmpty(this.aEDescription))
            {
                Label description = new Label();
                // If ID is null, the concatenation yields just "WebPropertyDescription", so ID
                // should be assigned before the children are created.
                description.ID = this.ID + "WebPropertyDescription";
                description.Attributes.Add("style", "display: block");
                description.Text = this.aEDescription;
                panel.Controls.Add(description);
            }

            // Set ASP.NET property editor control.
            this.Controls.Add(panel);
        }

        /// <summary>
        /// Get client ID of a control based on primary control.
        /// </summary>
        /// <param name="ctrl">Control to identify client ID.</param>
        /// <returns>ClientID control.</returns>
        private string GetUniqueId(Control ctrl)
        {
            // Joins this control's ClientID and the child's ClientID with "_". The result is
            // placed unquoted into the script handlers, so the client script receives it as an
            // identifier, not a string literal.
            return string.Format("{0}_{1}", this.ClientID, ctrl.ClientID);
        }

    }
}

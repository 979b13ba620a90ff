/*
 * Checks what the part's editor part renders, and how the AEPropertyEditorTextBox control renders.
 * EditorPart() does what an editor zone does: it takes the first editor part from
 * CreateEditorParts and renders it to a string. The first test renders twice, the second time with
 * AE_SuppressCopyright set to "1". The page test renders the property editor once with a help URL
 * and once without.
 */
using System;
using System.Configuration;
using System.IO;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using BrideRel;
using BrideRel.Class;
using System.Web.UI.WebControls.WebParts;
using Xunit;

// The editor part, the property-editor control and the layout URLs
public class EditorTests
{
    // what the host's editor zone does: asks the part for its editor parts and renders them
    static string EditorPart()
    {
        ZALRERA part = new ZALRERA();
        part.ID = "Orders";
        // Index 0 requires at least one editor part. The assertion shows its ID built as the
        // part's ID plus _editorPart.
        EditorPart editor = part.CreateEditorParts()[0];
        StringWriter html = new StringWriter();
        editor.RenderControl(new HtmlTextWriter(html));
        return html.ToString();
    }

    [Fact]
    public void EditorPartRendersTheNameAndVersion()
    {
        string html = EditorPart();
        Assert.Contains("id=\"Orders_editorPart\"", html);
        Assert.Contains("ALTEVEL SQL Query Viewer Web Part<br>", html);
        Assert.Contains("<span style='color:gray'>Version 2.1.92</span>", html);
        ConfigurationManager.AppSettings.Set("AE_SuppressCopyright", "1");
        try
        {
            html = EditorPart();
        }
        finally
        {
            ConfigurationManager.AppSettings.Remove("AE_SuppressCopyright");
        }
        Assert.DoesNotContain("ALTEVEL SQL Query Viewer", html);
        // The version line stays because MyEditor writes it outside both suppression checks.
        Assert.Contains("Version 2.1.92", html);
    }

    public class PropertyEditorPage : Page
    {
        protected override void OnInit(EventArgs e)
        {
            HtmlForm form = new HtmlForm();
            Controls.Add(form);
            AEPropertyEditorTextBox editor = new AEPropertyEditorTextBox();
            editor.ID = "Query";
            editor.AETitle = "SQL Query";
            editor.AEText = "SELECT 1";
            // This is null when the page is requested without help, as in the last render, where
            // no help icon is expected.
            editor.AEHelpUrl = Request.QueryString["help"];
            editor.AEDescription = "Enter the SQL SELECT statement";
            form.Controls.Add(editor);
        }
    }

    [Fact]
    public void PropertyEditorRendersTitleEditorBuilderHelpAndDescription()
    {
        string html = Host.Render<PropertyEditorPage>("help=/help.htm");
        Assert.Contains("<span style=\"display: block\">SQL Query</span>", html);
        Assert.Contains("value=\"SELECT 1\"", html);
        // The builder call passes a layouts URL and the editor's client id, Query__EDITOR. The
        // apostrophes arrive HTML-encoded as &#39;.
        Assert.Contains("onclick=\"javascript:MSOPGrid_doBuilder(&#39;/_Layouts/Torvatec.Solution.AEEP.F/propTextEditor.aspx&#39;, Query__EDITOR,", html);
        Assert.Contains("<img src='/_Layouts/images/Torvatec.Solution.AEEP.F/AE_HelpIconSmall.png'", html);
        Assert.Contains("Enter the SQL SELECT statement</span>", html);
        Assert.DoesNotContain("AE_HelpIconSmall.png", Host.Render<PropertyEditorPage>());
    }
}

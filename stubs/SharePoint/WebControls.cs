// Stands in for SharePoint (Microsoft.SharePoint.dll): the date box and the stylesheet registration
// of SharePoint's web controls.
using System;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public class DateTimeControl : CompositeControl
    {
        private readonly TextBox textBox = new TextBox();

        public int LocaleId { get; set; }

        public bool DateOnly { get; set; }

        public string CssClassTextBox
        {
            get { return textBox.CssClass; }
            set { textBox.CssClass = value; }
        }

        private CultureInfo Culture
        {
            get { return LocaleId > 0 ? new CultureInfo(LocaleId) : CultureInfo.CurrentCulture; }
        }

        public DateTime SelectedDate
        {
            get
            {
                EnsureChildControls();
                DateTime date;
                return DateTime.TryParse(textBox.Text, Culture, DateTimeStyles.None, out date) ? date : DateTime.MinValue;
            }
            set
            {
                textBox.Text = DateOnly ? value.ToString("d", Culture) : value.ToString("g", Culture);
            }
        }

        public bool IsDateEmpty
        {
            get { return SelectedDate == DateTime.MinValue; }
        }

        protected override void CreateChildControls()
        {
            textBox.ID = "Date";
            // Only a plain text box is rendered, with none of the date picker or time fields of
            // SharePoint's control.
            Controls.Add(textBox);
        }
    }

    public static class CssRegistration
    {
        public static void Register(string url)
        {
            Page page = HttpContext.Current.Handler as Page;
            if (page == null || page.Header == null) return;
            HtmlLink link = new HtmlLink();
            link.Href = url;
            link.Attributes["rel"] = "stylesheet";
            link.Attributes["type"] = "text/css";
            page.Header.Controls.Add(link);
        }
    }
}

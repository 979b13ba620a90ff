/*
 * Renders test pages in the in-process host and checks that the evaluation period and the licence
 * key decide what a part shows. Evaluation and its Expired subclass differ only in how many days
 * back InstallDate is set, so one OnInit serves both. Keyed gives two parts keys that are expected
 * to fail. Each test reads the rendered HTML through Site.Rows and Site.Part.
 */
using System;
using System.Web.UI;
using BrideRel;
using Xunit;

// The 30-day evaluation and the licence key stay in force
public class LicenceTests
{
    // a part whose evaluation started installedDaysAgo, as the host's personalization holds it, consuming a field
    public class Evaluation : Page
    {
        /// <summary>
        /// Virtual so Expired can move the install date further back; one day ago gives 30 - 1 = 29
        /// days left in the first test.
        /// </summary>
        protected virtual int InstalledDaysAgo
        {
            get { return 1; }
        }

        protected override void OnInit(EventArgs e)
        {
            ZALRERA part = ConnectionTests.Part(this, "Consumer", "SELECT id FROM orders WHERE customer = '{1}' ORDER BY id");
            part.InstallDate = DateTime.Now.AddDays(-InstalledDaysAgo);
            part.SetConnectionInterface(new ConnectionTests.FieldProvider());
        }
    }

    /// <summary>
    /// 31 days is past the 30-day period, so the same consumer part is expected to show the expiry
    /// message, refuse its connection and render no grid rows.
    /// </summary>
    public class Expired : Evaluation
    {
        protected override int InstalledDaysAgo
        {
            get { return 31; }
        }
    }

    [Fact]
    public void WithinTheEvaluationConnectionsApply()
    {
        string html = Host.Render<Evaluation>();
        Assert.Contains("30 day Evaluation period: 29 days left", html);
        Assert.Equal(new[] { "id", "5" }, Site.Rows(html, "Consumer"));
    }

    [Fact]
    public void AfterTheEvaluationConnectionsAreRefused()
    {
        string html = Host.Render<Expired>();
        Assert.Contains("30 day Evaluation period has expired!", html);
        Assert.Contains("Web Part Connections only supported in Enterprise Version", html);
        Assert.Empty(Site.Rows(html, "Consumer"));
    }

    public class Keyed : Page
    {
        protected override void OnInit(EventArgs e)
        {
            ConnectionTests.Part(this, "Malformed", "SELECT 1").LicenseKey = "AESV-2-1234";
            ConnectionTests.Part(this, "Invalid", "SELECT 1").LicenseKey = "AESV-2-1234-90000-11-0";
        }
    }

    [Fact]
    public void MalformedOrInvalidKeysShowTheirErrors()
    {
        string html = Host.Render<Keyed>();
        Assert.Contains("<br>License Key Error<br>", Site.Part(html, "Malformed"));
        Assert.Contains("<br>Invalid License Key<br>", Site.Part(html, "Invalid"));
    }
}

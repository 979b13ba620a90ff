// Test helper: the example site that example/run starts, as a visitor uses it: GETs, postbacks that
// carry the page's own hidden fields, and the rows of a part's grid.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The static constructor runs once, before first use, so the site is started a single time for all
/// tests.
/// </summary>
static class Site
{
    /// <summary>
    /// Four folders up from the test output folder.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    /// <summary>
    /// The same port and default that PageTests expects in the page's links.
    /// </summary>
    static readonly string url = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("BRIDEREL_PORT") ?? "8080") + "/";

    static Site()
    {
        Process run = Process.Start(new ProcessStartInfo("bash", Path.Combine(Root, "example/run")) { UseShellExecute = false, RedirectStandardOutput = true });
        // Output is read to the end before waiting, so the script cannot block on a full pipe.
        run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        // Thrown from the type initializer, so every test using Site fails.
        if (run.ExitCode != 0) throw new InvalidOperationException("example/run failed");
        // the site owner's first visit to each page, which starts the evaluation
        foreach (string page in new[] { "default", "queries", "filters", "formats", "totals", "connections" }) Get(page + ".aspx");
    }

    // a browser's request, or a client's that sends no User-Agent
    static WebClient Client(bool browser = true)
    {
        WebClient client = new WebClient();
        // Page text is decoded as UTF-8.
        client.Encoding = Encoding.UTF8;
        if (browser) client.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0 (X11; Linux aarch64; rv:128.0) Gecko/20100101 Firefox/128.0";
        return client;
    }

    // the SQL Server stand-in's connection string for tile mode's connection=, with a pool of one connection
    public static string SingleConnection(string name)
    {
        // ADO.NET keeps one pool per distinct connection string, so each Application Name gets a
        // pool of its own. Connect Timeout=1 makes an exhausted pool fail within a second. Escaped
        // so the string travels as one query value.
        return Uri.EscapeDataString("Server=127.0.0.1,14330;Database=briderel;User ID=brid;Password=brid;Max Pool Size=1;Connect Timeout=1;Application Name=" + name);
    }

    public static string Get(string pathAndQuery, bool browser = true)
    {
        using (WebClient client = Client(browser))
        {
            // On an HTTP error status, the server's response body becomes the exception message.
            try { return client.DownloadString(url + pathAndQuery); }
            catch (WebException ex) { throw new Exception(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd(), ex); }
        }
    }

    // posts the page back as its form would: its hidden fields, the event, and the fields given as "name=value"
    public static string PostBack(string pathAndQuery, string html, string target, string argument, params string[] fields)
    {
        WebHeaderCollection headers;
        return Encoding.UTF8.GetString(Post(pathAndQuery, html, target, argument, fields, out headers));
    }

    public static byte[] Post(string pathAndQuery, string html, string target, string argument, string[] fields, out WebHeaderCollection headers)
    {
        NameValueCollection form = new NameValueCollection();
        // Matches the attribute order ASP.NET renders for hidden fields. Values are HTML-decoded,
        // as the browser would send them.
        foreach (Match hidden in Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\""))
            form[hidden.Groups[1].Value] = HttpUtility.HtmlDecode(hidden.Groups[2].Value);
        // Set after the hidden fields, so these override the page's own values.
        form["__EVENTTARGET"] = target;
        form["__EVENTARGUMENT"] = argument;
        // Split at the first '=', so a value may hold '=' too. A field without '=' throws. Given
        // fields override hidden ones of the same name.
        foreach (string field in fields) form[field.Substring(0, field.IndexOf('='))] = field.Substring(field.IndexOf('=') + 1);
        using (WebClient client = Client())
        {
            byte[] body = client.UploadValues(url + pathAndQuery, form);
            // Read before the client is disposed.
            headers = client.ResponseHeaders;
            return body;
        }
    }

    // the part's own output, from its <div id> to the next part's heading
    public static string Part(string html, string id)
    {
        int start = html.IndexOf("<div id=\"" + id + "\"");
        if (start < 0) throw new ArgumentException("no part " + id);
        // The part runs to the next <h2>, or to the end of the page.
        int end = html.IndexOf("<h2>", start);
        return html.Substring(start, (end < 0 ? html.Length : end) - start);
    }

    // the rows of the part's grid, each as its cells' text joined by '|'
    public static List<string> Rows(string html, string id)
    {
        List<string> rows = new List<string>();
        string part = Part(html, id);
        int table = part.IndexOf("<table class=\"AESVgrid");
        // No grid gives an empty list.
        if (table < 0) return rows;
        part = part.Substring(table, part.IndexOf("</table>", table) - table);
        foreach (Match row in Regex.Matches(part, "<tr[^>]*>(.*?)</tr>", RegexOptions.Singleline))
        {
            List<string> cells = new List<string>();
            // The header row's th cells are included, so it is row 0. Inner tags are stripped,
            // entities decoded, and the text trimmed.
            foreach (Match cell in Regex.Matches(row.Groups[1].Value, "<t[dh][^>]*>(.*?)</t[dh]>", RegexOptions.Singleline))
                cells.Add(HttpUtility.HtmlDecode(Regex.Replace(cell.Groups[1].Value, "<[^>]+>", "")).Trim());
            rows.Add(string.Join("|", cells));
        }
        return rows;
    }
}

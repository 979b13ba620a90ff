// Test helper: the host's side of what only the host does (connections, personalization, the editor
// part): an ASP.NET application of this test assembly, hosted in this process over the example's
// web.config, that processes a page of the test's own and gives back its HTML.
using System;
using System.IO;
using System.Security.Principal;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;

/// <summary>
/// Lives in the ASP.NET application's domain. Deriving from MarshalByRefObject lets the test domain
/// call Process on it across domains.
/// </summary>
public class Host : MarshalByRefObject
{
    /// <summary>
    /// One application host per test process, created on first Render and reused by every later
    /// one.
    /// </summary>
    static Host host;

    public static string Render<T>(string query = "") where T : Page, new()
    {
        if (host == null)
        {
            string site = Path.Combine(Path.GetTempPath(), "briderel-host");
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            File.Copy(Path.Combine(Site.Root, "example/web.config"), Path.Combine(site, "web.config"), true);
            // The new domain loads assemblies from the site's bin folder, so the test output's
            // DLLs are copied there. Overwriting replaces copies left by an earlier run.
            foreach (string assembly in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll")) File.Copy(assembly, Path.Combine(site, "bin", Path.GetFileName(assembly)), true);
            host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", site);
        }
        return host.Process(typeof(T), query);
    }

    public string Process(Type pageType, string query)
    {
        StringWriter output = new StringWriter();
        HttpContext context = new HttpContext(new Request("default.aspx", query, output));
        // A fixed domain user, since the hosted request carries no authentication of its own.
        context.User = new GenericPrincipal(new GenericIdentity(@"CONTOSO\jdoe"), new string[0]);
        // Set so code that reads HttpContext.Current during the page finds this request.
        HttpContext.Current = context;
        try
        {
            ((IHttpHandler)Activator.CreateInstance(pageType)).ProcessRequest(context);
        }
        catch (Exception ex)
        {
            // A failing page gives back its exception text as the HTML, which then shows in the
            // failed assertion.
            return ex.ToString();
        }
        // Writes the buffered response into output before it is read.
        context.Response.Flush();
        return output.ToString();
    }

    class Request : SimpleWorkerRequest
    {
        public Request(string page, string query, TextWriter output) : base(page, query, output)
        {
        }

        public override string GetKnownRequestHeader(int index)
        {
            // Makes the request look like a browser's.
            return index == HeaderUserAgent ? "Mozilla/5.0" : base.GetKnownRequestHeader(index);
        }
    }
}

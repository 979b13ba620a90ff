using System.Runtime.CompilerServices;
using System.Web.UI;

[assembly: WebResource("BrideRel.reset.js", "text/javascript")]
[assembly: WebResource("BrideRel.email.png", "image/png")]
[assembly: InternalsVisibleTo("BrideRel.Tests")]

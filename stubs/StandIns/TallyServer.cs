using System.Net;
using System.Text;
using System.Xml.Linq;

namespace ObteFen.StandIns;

/// <summary>
/// Stand-in for Tally's XML server (Tally itself is not rebuilt). Export requests are answered with
/// the Tally XML files in its folder, read anew on every request: company.xml for the company,
/// vouchers.xml for vouchers, masters.xml for masters (by the request's HEADER ID). Import requests
/// get a RESPONSE whose CREATED / ALTERED / ERRORS are counted from the posted objects' ACTION.
/// </summary>
public sealed class TallyServer : IDisposable
{
    private readonly HttpListener _http = new();
    private readonly string _folder;

    public TallyServer(string folder, int port = 0)
    {
        _folder = folder;
        // HttpListener takes no port 0.
        Port = port == 0 ? TcpStandIn.FreePort() : port;
        _http.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _http.Start();
        _ = ServeAsync();
    }

    public int Port { get; }

    private async Task ServeAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(ctx.Request.InputStream);
            var request = XDocument.Parse(await reader.ReadToEndAsync());
            var header = request.Root?.Element("HEADER");
            var answer = header?.Element("TALLYREQUEST")?.Value == "Import"
                ? Import(request)
                : header?.Element("ID")?.Value switch
                {
                    "ObteFenCompany" => File.ReadAllText(Path.Combine(_folder, "company.xml")),
                    "ObteFenVouchers" => File.ReadAllText(Path.Combine(_folder, "vouchers.xml")),
                    "ObteFenMasters" => File.ReadAllText(Path.Combine(_folder, "masters.xml")),
                    _ => "<RESPONSE><LINEERROR>Unknown request.</LINEERROR></RESPONSE>",
                };
            var bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    private static string Import(XDocument request)
    {
        var objects = request.Descendants("TALLYMESSAGE").Elements().ToList();
        int Count(params string[] actions) =>
            objects.Count(o => actions.Contains((string?)o.Attribute("ACTION"), StringComparer.OrdinalIgnoreCase));
        var created = Count("Create");
        var altered = Count("Alter", "Cancel");
        var errors = objects.Count - created - altered;
        var lineErrors = objects.Where(o => !new[] { "Create", "Alter", "Cancel" }.Contains((string?)o.Attribute("ACTION"), StringComparer.OrdinalIgnoreCase))
            .Select(o => $"<LINEERROR>Unknown ACTION '{(string?)o.Attribute("ACTION")}'.</LINEERROR>");
        return $"<RESPONSE><CREATED>{created}</CREATED><ALTERED>{altered}</ALTERED><DELETED>0</DELETED>" +
               $"<IGNORED>0</IGNORED><ERRORS>{errors}</ERRORS><EXCEPTIONS>0</EXCEPTIONS>{string.Concat(lineErrors)}</RESPONSE>";
    }

    public void Dispose() => _http.Close();
}

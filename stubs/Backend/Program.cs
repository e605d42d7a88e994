// Stand-in for the ERP and e-invoice systems, which can't be had here. Serves both route sets, each with its
// own copy of the unsigned invoices in invoices.json; user and password come from the command line
// (--User, --Password). Each posted signature is checked as a detached CMS over the invoice's canonical,
// the result printed, and a verified invoice dropped from the unsigned list.
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var _json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "invoices.json"));

foreach (var (_system, _documents) in new[] { ("erp", "invoices"), ("einvoice", "documents") })
{
    var _unsigned = JsonSerializer.Deserialize<List<Invoice>>(_json, JsonSerializerOptions.Web);
    var _tokens = new HashSet<string>();
    bool Authorized(HttpRequest request)
    {
        lock (_tokens)
            return _tokens.Contains(request.Headers.Authorization.ToString());
    }

    app.MapPost($"/api/{_system}/login", (Login login) =>
    {
        if (login.UserName != app.Configuration["User"] || login.Password != app.Configuration["Password"])
            return Results.Unauthorized();
        var _token = Guid.NewGuid().ToString("N");
        lock (_tokens)
            _tokens.Add("Bearer " + _token);
        return Results.Text(_token);
    });

    app.MapGet($"/api/{_system}/{_documents}/canonicals", (HttpRequest request) =>
    {
        lock (_unsigned)
            return Authorized(request) ? Results.Ok(_unsigned.ToList()) : Results.Unauthorized();
    });

    app.MapPost($"/api/{_system}/{_documents}/signatures", (HttpRequest request, List<PostedSignature> signatures) =>
    {
        if (!Authorized(request))
            return Results.Unauthorized();
        var _allVerified = true;
        foreach (var _posted in signatures)
        {
            lock (_unsigned)
            {
                var _invoice = _unsigned.FirstOrDefault(i => i.Id.ToString() == _posted.Id);
                try
                {
                    var _cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(_invoice?.Canonical ?? "")), true);
                    _cms.Decode(Convert.FromBase64String(_posted.Signature));
                    _cms.CheckSignature(true);
                    _unsigned.Remove(_invoice);
                    Console.WriteLine($"{_system} {_posted.Id}: signature verified");
                }
                catch (Exception ex)
                {
                    _allVerified = false;
                    Console.WriteLine($"{_system} {_posted.Id}: signature NOT verified: {ex.Message}");
                }
            }
        }
        return _allVerified ? Results.Ok() : Results.BadRequest();
    });
}

app.Run();

record Invoice(long Id, string Canonical, string Type);
record Login(string UserName, string Password);
record PostedSignature(string Id, string Canonical, string Signature, string Type);

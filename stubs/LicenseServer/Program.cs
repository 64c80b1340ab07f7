/*
 * Stand-in for the online licence server, for local runs and tests. It is not the real server:
 * it answers POST /activate, /validate and /deactivate on http://localhost:{port}/ (port from the
 * first argument, default 5280) and always refuses with ok false. It never issues a licence.
 */
using System.Net;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 5280;
var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"Servidor de licencias (stand-in) en http://localhost:{port}/");

while (true)
{
    var context = await listener.GetContextAsync();
    var action = context.Request.Url?.AbsolutePath.Trim('/').Split('/').LastOrDefault() ?? string.Empty;
    object body;

    if (context.Request.HttpMethod != "POST" || action is not ("activate" or "validate" or "deactivate"))
    {
        context.Response.StatusCode = 404;
        body = new { ok = false, code = "NOT_FOUND", message = "Ruta no encontrada.", serverTimeUtc = DateTime.UtcNow };
    }
    else
    {
        var request = await JsonSerializer.DeserializeAsync<Request>(context.Request.InputStream, json) ?? new Request();
        var (code, message) = string.IsNullOrWhiteSpace(request.LicenseKey)
            ? ("LICENSE_NOT_FOUND", "No se indicó una clave de licencia.")
            : request.ProductId != "TICKET_PRINTER_AGENT"
                ? ("INVALID_PRODUCT", $"La licencia no corresponde al producto '{request.ProductId}'.")
                : ("LICENSE_NOT_FOUND", $"La licencia '{request.LicenseKey}' no existe.");

        context.Response.StatusCode = code == "INVALID_PRODUCT" ? 400 : 404;
        body = new { ok = false, code, message, serverTimeUtc = DateTime.UtcNow };
    }

    var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, json));
    context.Response.ContentType = "application/json; charset=utf-8";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

internal sealed class Request
{
    public string ProductId { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
}

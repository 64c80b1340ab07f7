/*
 * The local print agent: an HttpListener on http://localhost:{port}/ that answers JSON.
 * GET /status reports the controller state. POST /print routes a TicketRequest to the "cocina"
 * profile when Tipo is COCINA and to "caja" otherwise; POST /print/{profileId} prints on that
 * profile with its ticket type. The config is loaded on each request, the agent token is checked
 * when required, and the licence must allow printing. Every request updates the diagnostics.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using TicketPrinterAgent.Models;

namespace TicketPrinterAgent.Services;

/// <summary>
/// Holds at most one HttpListener and one AgentDiagnostics object shared by all request handlers.
/// Handlers run on thread-pool tasks, so OnRequestReceived and OnDiagnosticsChanged may fire off
/// the UI thread. OnServerStateChanged fires on whoever calls StartAsync or StopAsync.
/// </summary>
public class HttpServerService
{
    private readonly PrinterService _printerService;
    private readonly ConfigService _configService;
    private readonly LogService _logService;
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Lives as long as the service, is updated in place, and the same reference goes to every
    /// OnDiagnosticsChanged call.
    /// </summary>
    private readonly AgentDiagnostics _diagnostics = new();

    /// <summary>
    /// Reads names case-insensitively and writes them in camelCase, so replies carry "ok" and
    /// "message".
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private HttpListener? _listener;
    private int _port;

    public event Action<DateTime>? OnRequestReceived;
    public event Action<bool>? OnServerStateChanged;
    public event Action<AgentDiagnostics>? OnDiagnosticsChanged;

    public HttpServerService(PrinterService printerService, ConfigService configService, LogService logService)
    {
        _printerService = printerService;
        _configService = configService;
        _logService = logService;
        // Built here rather than passed in. A licence installed through another LicenseService
        // instance is still seen on the next print, as AgentTests relies on.
        _licenseService = new LicenseService(new MachineFingerprintService(), logService);
    }

    public bool IsRunning => _listener?.IsListening == true;

    public async Task StartAsync(int port)
    {
        // A second start while listening returns without touching the running listener or the
        // stored port.
        if (IsRunning)
        {
            return;
        }

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();

        _listener = listener;
        _port = port;
        // The loop gets this local listener, not the field, so StopAsync setting _listener to null
        // does not change what it checks. The loop ends when Close makes IsListening false.
        _ = Task.Run(() => ListenAsync(listener));

        await _logService.InfoAsync($"Servidor HTTP iniciado en el puerto {port}.");
        OnServerStateChanged?.Invoke(true);
    }

    public async Task StopAsync()
    {
        if (_listener is null)
        {
            return;
        }

        // Close makes the pending GetContextAsync in ListenAsync throw, which ends that loop.
        // _port keeps its last value.
        _listener.Close();
        _listener = null;

        await _logService.InfoAsync("Servidor HTTP detenido.");
        OnServerStateChanged?.Invoke(false);
    }

    private async Task ListenAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // After Close, the pending accept throws; the filter treats that as a normal end
                // only when the listener has stopped listening.
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            // Each request runs on its own task and is not awaited, so a slow print does not hold
            // up the next accept.
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        // TrimEnd makes "/print/" and "/print" the same route. "/" trims to an empty path, which
        // gives no segments and a 404.
        var path = request.Url?.AbsolutePath.TrimEnd('/') ?? string.Empty;
        var now = DateTime.Now;

        // Diagnostics are stamped before routing, so refused and unknown requests also count, and
        // GET /status reports its own arrival time as LastRequest.
        _diagnostics.LastRequestAt = now;
        _diagnostics.LastEndpoint = $"{request.HttpMethod} {path}";
        OnRequestReceived?.Invoke(now);
        OnDiagnosticsChanged?.Invoke(_diagnostics);
        await _logService.InfoAsync($"Solicitud recibida: {request.HttpMethod} {path}");

        try
        {
            var (status, body) = await RouteAsync(request, path);
            await WriteJsonAsync(context.Response, status, body);
        }
        catch (Exception ex)
        {
            await _logService.ErrorAsync($"Error al atender {request.HttpMethod} {path}", ex);
            // Any exception from routing, such as a failing config load or licence check, becomes
            // a 500 carrying the exception text.
            await WriteJsonAsync(context.Response, 500, new { ok = false, message = ex.Message });
        }
    }

    private async Task<(int Status, object Body)> RouteAsync(HttpListenerRequest request, string path)
    {
        // Example: "/print/cocina" gives ["print", "cocina"] and prints on the cocina profile.
        // "/print/a/b" gives three segments and falls through to 404.
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (segments.Length == 1 && segments[0].Equals("status", StringComparison.OrdinalIgnoreCase))
        {
            return request.HttpMethod == "GET"
                ? (200, new ControllerStatus
                {
                    State = ControllerState.Active,
                    Port = _port,
                    Message = "Controlador activo",
                    LastRequest = _diagnostics.LastRequestAt
                })
                : (405, new { ok = false, message = "Método no permitido." });
        }

        // The method is checked after the route matches, so GET /print gets 405 rather than 404.
        if (segments.Length is 1 or 2 && segments[0].Equals("print", StringComparison.OrdinalIgnoreCase))
        {
            return request.HttpMethod == "POST"
                ? await PrintAsync(request, segments.Length == 2 ? segments[1] : null)
                : (405, new { ok = false, message = "Método no permitido." });
        }

        return (404, new { ok = false, message = "Ruta no encontrada." });
    }

    /// <summary>
    /// The checks run in a fixed order and each returns early: token (401), JSON body (400),
    /// profile exists (404), profile enabled with a printer (400), licence (403), and finally the
    /// print (500 on failure).
    /// </summary>
    private async Task<(int Status, object Body)> PrintAsync(HttpListenerRequest request, string? profileId)
    {
        // Read from disk on every print, so profile and token changes apply without restarting the
        // listener.
        var config = await _configService.LoadAsync();

        // The header must equal the stored token exactly, case included. This check comes before
        // the body is read.
        if (config.RequireAgentToken && request.Headers["X-Agent-Token"] != config.AgentToken)
        {
            await _logService.WarnAsync("Solicitud de impresión rechazada: token inválido.");
            return (401, new { ok = false, message = "Token del agente inválido o ausente." });
        }

        TicketRequest? ticket;
        try
        {
            ticket = await JsonSerializer.DeserializeAsync<TicketRequest>(request.InputStream, _jsonOptions);
        }
        catch (JsonException ex)
        {
            // A malformed or empty body throws JsonException, and so does a quoted number in a
            // decimal field, because these options keep strict number handling.
            return (400, new { ok = false, message = $"El ticket no es un JSON válido: {ex.Message}" });
        }

        // A body holding the literal null deserialises to null instead of throwing.
        if (ticket is null)
        {
            return (400, new { ok = false, message = "No se recibió ningún ticket." });
        }

        // An explicit profileId wins. Otherwise Tipo "cocina" (any case) picks "cocina", and any
        // other value, VENTA or empty included, picks "caja".
        var targetId = profileId ?? (string.Equals(ticket.Tipo, "COCINA", StringComparison.OrdinalIgnoreCase) ? "cocina" : "caja");
        // Ids compare case-insensitively, so "BARRA" finds "barra". If ids repeat, the first
        // profile in the list wins.
        var profile = config.PrinterProfiles.FirstOrDefault(p => string.Equals(p.Id, targetId, StringComparison.OrdinalIgnoreCase));

        if (profile is null)
        {
            return (404, new { ok = false, message = $"No existe el perfil de impresión '{targetId}'." });
        }

        if (!profile.Enabled || string.IsNullOrWhiteSpace(profile.PrinterName))
        {
            return (400, new { ok = false, message = $"El perfil de impresión '{profile.Id}' está inactivo o no tiene impresora." });
        }

        // The licence is checked after the profile, so a bad route is reported as 404 or 400 even
        // without a licence.
        if (!await _licenseService.CanPrintAsync())
        {
            await _logService.WarnAsync("Impresión rechazada: la licencia no está activa.");
            return (403, new { ok = false, message = "No se puede imprimir porque la licencia no está activa." });
        }

        // Only an explicit profile route replaces Tipo. On POST /print, Tipo already chose the
        // profile and is kept.
        if (profileId is not null)
        {
            ticket.Tipo = profile.TicketType;
        }

        ticket.PrinterTarget = profile.Id;
        ticket.PrinterProfileName = profile.DisplayName;

        try
        {
            // PrintTicket is synchronous; Task.Run moves it off this thread while the handler
            // awaits it. It is given the profile's printer name.
            await Task.Run(() => _printerService.PrintTicket(ticket, config, profile.PrinterName));
        }
        catch (Exception ex)
        {
            // A failed print records LastError but leaves TotalPrints and the last-print fields as
            // they were.
            _diagnostics.LastError = ex.Message;
            OnDiagnosticsChanged?.Invoke(_diagnostics);
            await _logService.ErrorAsync($"Error al imprimir en '{profile.PrinterName}'", ex);
            return (500, new { ok = false, message = ex.Message });
        }

        _diagnostics.LastPrintAt = DateTime.Now;
        _diagnostics.LastPrinterTarget = profile.Id;
        _diagnostics.LastPrinterName = profile.PrinterName;
        _diagnostics.LastTicketType = ticket.Tipo;
        _diagnostics.LastFolio = ticket.Folio;
        // Counted only after PrintTicket returns without throwing.
        _diagnostics.TotalPrints++;
        OnDiagnosticsChanged?.Invoke(_diagnostics);
        await _logService.InfoAsync($"Ticket {ticket.Folio} impreso en '{profile.PrinterName}' ({profile.Id}).");

        return (200, new { ok = true, message = "Ticket impreso.", printer = profile.PrinterName, target = profile.Id });
    }

    private async Task WriteJsonAsync(HttpListenerResponse response, int status, object body)
    {
        // Serialising by runtime type writes the anonymous objects' own properties.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, body.GetType(), _jsonOptions));
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        // The length is set before writing, so the response carries a Content-Length of exactly
        // these bytes.
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        // Close sends the response and ends this request.
        response.Close();
    }
}

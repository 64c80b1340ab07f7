/*
 * Tests that settings survive a save and reload, that the local HTTP agent refuses or routes print
 * requests correctly, and that the online licence client reads a refusal. Tests that touch files
 * call TestEnvironment.UseFreshAppData first. The agent test starts a real listener on a free port
 * and prints to a printer named PDF, then reads the new PDF through the PrintingTests helpers. The
 * online test starts LicenseServer.dll as a separate dotnet process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using TicketPrinterAgent.Models;
using TicketPrinterAgent.Services;

namespace TicketPrinterAgent.Tests;

public class AgentTests
{
    [Fact]
    public async Task ConfigRoundTripsAndTokenIsMadeOnce()
    {
        // In a fresh folder there is no config.json, so LoadAsync returns the AppConfig defaults;
        // the first assertion compares against them.
        TestEnvironment.UseFreshAppData();
        var service = new ConfigService();
        Assert.Equal(new AppConfig().HttpPort, (await service.LoadAsync()).HttpPort);

        // The non-ASCII name checks that the UTF-8 JSON file round-trips accented text.
        await service.SaveAsync(new AppConfig { BusinessName = "Cafetería", HttpPort = 6001 });
        // The config was saved without a token, so EnsureTokenAsync creates one (24 random bytes,
        // 48 lowercase hex characters) and saves it.
        var config = await service.EnsureTokenAsync(await service.LoadAsync());
        Assert.Equal("Cafetería", config.BusinessName);
        Assert.Equal(6001, config.HttpPort);
        Assert.NotEmpty(config.AgentToken);

        // The second load reads the saved token, so EnsureTokenAsync keeps it and the value
        // matches, which shows it was written to disk.
        var again = await service.EnsureTokenAsync(await service.LoadAsync());
        Assert.Equal(config.AgentToken, again.AgentToken);
    }

    [Fact]
    public async Task AgentChecksTokenProfilesAndLicenceThenPrints()
    {
        TestEnvironment.UseFreshAppData();
        var log = new LogService();
        var configService = new ConfigService();
        // Three profiles: caja and cocina are enabled; barra is disabled, to exercise the 400
        // path.
        await configService.SaveAsync(new AppConfig
        {
            AgentToken = "secreto",
            PrinterProfiles =
            {
                new PrinterProfile { Id = "caja", DisplayName = "Caja", PrinterName = "PDF" },
                new PrinterProfile { Id = "cocina", DisplayName = "Cocina", PrinterName = "PDF", TicketType = "COCINA" },
                new PrinterProfile { Id = "barra", DisplayName = "Barra", PrinterName = "PDF", Enabled = false }
            }
        });
        var server = new HttpServerService(new PrinterService(new TicketRenderService()), configService, log);
        var diagnostics = new List<AgentDiagnostics>();
        // Every event passes the same AgentDiagnostics instance, so all list entries point to one
        // object and [^1] shows its current values.
        server.OnDiagnosticsChanged += diagnostics.Add;
        var port = TestEnvironment.FreePort();
        await server.StartAsync(port);

        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
        var ticket = new PreviewService().CreatePreviewTicket(new AppConfig());
        // Sends the X-Agent-Token header on every call; the default value matches the saved token.
        Task<HttpResponseMessage> Print(string route, object body, string? token = "secreto")
        {
            var message = new HttpRequestMessage(HttpMethod.Post, route) { Content = JsonContent.Create(body) };
            message.Headers.Add("X-Agent-Token", token);
            return http.SendAsync(message);
        }

        try
        {
            var status = await http.GetFromJsonAsync<ControllerStatus>("status");
            Assert.Equal(ControllerState.Active, status!.State);
            Assert.Equal(port, status.Port);

            // A wrong token is refused with 401 before the body, the profile or the licence is
            // checked.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Print("print", ticket, "otro")).StatusCode);
            // With the right token, the caja profile exists and is enabled, so the request reaches
            // the licence check; a fresh folder has no licence, so the answer is 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await Print("print", ticket)).StatusCode);

            // Installed through a separate LicenseService; the server's own instance sees it on
            // the next request.
            await new LicenseService(new MachineFingerprintService(), log).InstallDevelopmentLicenseAsync("Developer");
            // No profile has Id "bar", so the lookup fails with 404. "BARRA" matches "barra"
            // case-insensitively, but that profile is disabled, so the answer is 400. GET on the
            // print route is 405.
            Assert.Equal(HttpStatusCode.NotFound, (await Print("print/bar", ticket)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await Print("print/BARRA", ticket)).StatusCode);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await http.GetAsync("print")).StatusCode);

            // The snapshot of existing PDFs lets the wait helper inspect only files written by
            // this print.
            var before = PrintingTests.PdfFiles();
            var printed = await Print("print", ticket);
            Assert.Equal(HttpStatusCode.OK, printed.StatusCode);
            await PrintingTests.WaitForNewPdfTextAsync(before, "TOTAL:");
            // The count is 1 because every earlier request was refused before printing.
            Assert.Equal(1, diagnostics[^1].TotalPrints);
            Assert.Equal("caja", diagnostics[^1].LastPrinterTarget);

            // With Tipo COCINA, POST /print now routes to the cocina profile, and the count rises
            // to 2.
            ticket.Tipo = "COCINA";
            Assert.Equal(HttpStatusCode.OK, (await Print("print", ticket)).StatusCode);
            Assert.Equal("cocina", diagnostics[^1].LastPrinterTarget);
            Assert.Equal(2, diagnostics[^1].TotalPrints);
        }
        finally
        {
            // Stopping in finally frees the port even when an assertion fails.
            await server.StopAsync();
        }
    }

    [Fact]
    public async Task OnlineActivationIsRefusedByLicenceServerStandIn()
    {
        var port = TestEnvironment.FreePort();
        var stub = Process.Start("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "LicenseServer.dll")}\" {port}");
        try
        {
            var online = new LicenseOnlineService();
            var request = new LicenseOnlineRequest { ProductId = "TICKET_PRINTER_AGENT", LicenseKey = "ABC", MachineId = "M1" };
            LicenseOnlineResponse? response = null;
            // Retries up to 60 times, 250 ms apart (about 15 s), while the process starts. Only
            // HttpRequestException, meaning nothing is listening yet, is retried.
            for (var i = 0; response is null && i < 60; i++)
            {
                try
                {
                    response = await online.ActivateAsync($"http://localhost:{port}", request);
                }
                catch (HttpRequestException)
                {
                    await Task.Delay(250);
                }
            }

            // The key is non-empty and the product matches, so the server answers 404 with
            // LICENSE_NOT_FOUND. The client reads the body whatever the status code.
            Assert.False(response!.Ok);
            Assert.Equal("LICENSE_NOT_FOUND", response.Code);
        }
        finally
        {
            stub.Kill();
        }
    }
}

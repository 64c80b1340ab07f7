/*
 * Prints one ticket on a named installed printer: it checks the name, validates the licence, then
 * draws through TicketRenderService in the PrintPage handler.
 */
using System.Drawing.Printing;
using TicketPrinterAgent.Models;

namespace TicketPrinterAgent.Services;

public class PrinterService
{
    private readonly TicketRenderService _renderService;
    private readonly LicenseService _licenseService;

    public PrinterService(TicketRenderService renderService)
    {
        _renderService = renderService;
        // Built without a LogService, so licence validation errors are not logged here.
        _licenseService = new LicenseService(new MachineFingerprintService());
    }

    public List<string> GetInstalledPrinters()
    {
        return PrinterSettings.InstalledPrinters
            .Cast<string>()
            .OrderBy(x => x)
            .ToList();
    }

    public void PrintTicket(TicketRequest ticket, AppConfig config, string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            throw new Exception("No se ha seleccionado una impresora.");
        }

        // Waits synchronously for validation; the result goes to the renderer with the ticket.
        var licenseResult = _licenseService.ValidateAsync().GetAwaiter().GetResult();

        using var document = new PrintDocument();

        var availablePrinters = PrinterSettings.InstalledPrinters.Cast<string>().ToList();

        if (!availablePrinters.Any(p => p.Equals(printerName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new Exception($"La impresora '{printerName}' no está instalada o no está disponible.");
        }

        document.PrinterSettings.PrinterName = printerName;

        // A name containing PDF or OneNote, in any case, marks file output, which gets no width
        // limit.
        var isPdf = printerName.Contains("PDF", StringComparison.OrdinalIgnoreCase)
                       || printerName.Contains("OneNote", StringComparison.OrdinalIgnoreCase);

        document.PrintPage += (s, e) =>
        {
            int? customPrintableWidth = null;

            if (!isPdf)
            {
                // "58mm" caps at 220, any other value at 302, and the floored printable width wins
                // if smaller: 58mm with an area of 280.6 gives 220. A zero area leaves the width
                // null.
                var configMaxWidth = config.TicketWidth == "58mm" ? 220 : 302;
                var areaWidth = (int)Math.Floor(e.PageSettings.PrintableArea.Width);

                if (areaWidth > 0)
                {
                    customPrintableWidth = Math.Min(configMaxWidth, areaWidth);
                }
            }

            _renderService.RenderTicket(e.Graphics, ticket, config, isPdf, licenseResult, customPrintableWidth);
        };

        document.Print();
    }
}

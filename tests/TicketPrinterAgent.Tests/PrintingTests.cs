/*
 * Exercises real printing through a PDF print queue. PdfFiles lists the PDFs in the two output
 * folders, and WaitForNewPdfTextAsync polls for a new one, extracts its text with pdftotext and
 * returns it once it holds the expected text. The sale test needs an installed printer named PDF.
 * The refusal test checks the exact Spanish message for a printer that is not installed.
 */
using System.Diagnostics;
using TicketPrinterAgent.Models;
using TicketPrinterAgent.Services;

namespace TicketPrinterAgent.Tests;

public class PrintingTests
{
    /// <summary>
    /// Missing folders are skipped, and subfolders are searched, since output may be nested per
    /// user.
    /// </summary>
    internal static string[] PdfFiles() => new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF"),
            "/var/spool/cups-pdf"
        }
        .Where(Directory.Exists)
        .SelectMany(d => Directory.GetFiles(d, "*.pdf", SearchOption.AllDirectories))
        .ToArray();

    /// <summary>
    /// Polls up to 120 times, 500 ms apart (60 s in all). A PDF still being written may lack the
    /// text and is tried again on the next round. It throws TimeoutException if no new PDF holds
    /// the text.
    /// </summary>
    internal static async Task<string> WaitForNewPdfTextAsync(string[] before, string expected)
    {
        for (var i = 0; i < 120; i++)
        {
            foreach (var pdf in PdfFiles().Except(before))
            {
                var process = Process.Start(new ProcessStartInfo("pdftotext", $"\"{pdf}\" -") { RedirectStandardOutput = true })!;
                var text = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();
                if (text.Contains(expected))
                {
                    return text;
                }
            }

            await Task.Delay(500);
        }

        throw new TimeoutException($"No PDF holding '{expected}' was written by cups-pdf.");
    }

    [Fact]
    public async Task SaleTicketPrintsOnCupsPdfPrinter()
    {
        TestEnvironment.UseFreshAppData();
        var printer = new PrinterService(new TicketRenderService());
        // Fails early if no printer named PDF is installed.
        Assert.Contains("PDF", printer.GetInstalledPrinters());

        var config = new AppConfig { BusinessName = "Taqueria Prueba" };
        var ticket = new PreviewService().CreatePreviewTicket(config);
        var before = PdfFiles();

        printer.PrintTicket(ticket, config, "PDF");

        var text = await WaitForNewPdfTextAsync(before, "TOTAL:");
        // The total is formatted with the current culture's currency format, so the printed ticket
        // and the test must use the same culture.
        Assert.Contains(ticket.Total.ToString("C"), text);
    }

    [Fact]
    public void UnknownPrinterIsRefusedInSpanish()
    {
        var printer = new PrinterService(new TicketRenderService());
        var ticket = new PreviewService().CreatePreviewTicket(new AppConfig());

        // Any exception type is accepted; only its message is checked.
        var error = Assert.ThrowsAny<Exception>(() => printer.PrintTicket(ticket, new AppConfig(), "NoExiste"));
        Assert.Equal("La impresora 'NoExiste' no está instalada o no está disponible.", error.Message);
    }
}

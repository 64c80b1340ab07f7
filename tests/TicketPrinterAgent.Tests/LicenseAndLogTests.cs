/*
 * Tests the licence life cycle and the log store, each in fresh app data. A missing licence file
 * must report Exists false and block printing. A freshly installed development licence must be
 * valid for this machine. Changing a field in license.dat without re-signing must fail with
 * INVALID_SIGNATURE. The log test writes one line at each level, then reads them back by tail
 * count and by text filter, then clears them.
 */
using System.Text.Json.Nodes;
using TicketPrinterAgent.Services;

namespace TicketPrinterAgent.Tests;

public class LicenseAndLogTests
{
    [Fact]
    public async Task DevelopmentLicenseValidatesAndEditedFileFailsSignature()
    {
        TestEnvironment.UseFreshAppData();
        var service = new LicenseService(new MachineFingerprintService(), new LogService());

        var missing = await service.ValidateAsync();
        Assert.False(missing.Exists);
        Assert.False(await service.CanPrintAsync());

        // A 30-day development licence is bound to the id returned by GetCurrentMachineId.
        await service.InstallDevelopmentLicenseAsync("Developer", customerEmail: "dev@test.local", validDays: 30);
        var valid = await service.ValidateAsync();
        Assert.True(valid.IsValid);
        Assert.Equal(service.GetCurrentMachineId(), valid.License!.MachineId);
        Assert.True(valid.License.IsDeveloperLicense);
        Assert.True(await service.CanPrintAsync());

        // Changing CustomerName without re-signing must break the HMAC check; the test relies on
        // that field being part of the signed payload.
        var json = JsonNode.Parse(await File.ReadAllTextAsync(service.LicenseFilePath))!;
        json["CustomerName"] = "Otro cliente";
        await File.WriteAllTextAsync(service.LicenseFilePath, json.ToJsonString());

        // The file still exists and parses, so Exists stays true while IsValid is false.
        var edited = await service.ValidateAsync();
        Assert.True(edited.Exists);
        Assert.False(edited.IsValid);
        Assert.Equal("INVALID_SIGNATURE", edited.Code);
    }

    [Fact]
    public async Task LogLinesComeBackFilteredAndClearKeepsFiles()
    {
        TestEnvironment.UseFreshAppData();
        var log = new LogService();
        await log.InfoAsync("primera línea");
        await log.WarnAsync("segunda línea");
        await log.ErrorAsync("tercera línea");

        // All three lines land in a single log file.
        var file = Assert.Single(await log.GetLogFileNamesAsync());
        // Asking for the last 2 lines returns exactly two, and the last of them holds the error
        // line.
        var lastTwo = (await log.GetLogTextAsync(file, 2, null)).Split(Environment.NewLine);
        Assert.Equal(2, lastTwo.Length);
        Assert.Contains("tercera", lastTwo[1]);
        var found = await log.GetLogTextAsync(file, null, "segunda");
        Assert.Contains("segunda línea", found);
        Assert.DoesNotContain("primera", found);

        // Clearing empties the file but keeps it, so one file remains. Reading an empty log
        // returns the fixed message instead of an empty string.
        await log.ClearLogsAsync();
        Assert.Single(await log.GetLogFileNamesAsync());
        Assert.Equal("El archivo de log está vacío o todavía no hay registros.", await log.GetLogTextAsync(file, null, null));
    }
}

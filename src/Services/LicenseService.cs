/*
 * Loads a JSON licence from the user's roaming application data folder and checks it in a fixed
 * order: file present, product ID, machine ID from MachineFingerprintService, signature via
 * CryptoHelper, status, then expiry. The first check that fails returns a result with a code and a
 * Spanish message. The two installer methods build a licence bound to the current machine, sign it
 * and save it, so ValidateAsync on the same machine reads it back. CanPrintAsync reduces
 * validation to a yes or no.
 */
using System.Collections.Generic;
using System.Text.Json;
using TicketPrinterAgent.Helpers;
using TicketPrinterAgent.Models;

namespace TicketPrinterAgent.Services;

public class LicenseService
{
    public const string ProductId = "TICKET_PRINTER_AGENT";

    private readonly MachineFingerprintService _machineFingerprintService;
    private readonly LogService? _logService;

    /// <summary>
    /// Shared by LoadAsync and SaveAsync: files are written indented and read with property names
    /// matched regardless of case.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Without a LogService, validation errors and installs are not logged; failures still come
    /// back in the result.
    /// </summary>
    public LicenseService()
    {
        _machineFingerprintService = new MachineFingerprintService();
    }

    public LicenseService(MachineFingerprintService machineFingerprintService, LogService? logService = null)
    {
        _machineFingerprintService = machineFingerprintService;
        _logService = logService;
    }

    public string LicenseFilePath => GetLicenseFilePath();

    public string GetCurrentMachineId()
    {
        return _machineFingerprintService.GetMachineId();
    }

    /// <summary>
    /// Each check returns at once, so only the first failure is reported: a licence copied from
    /// another machine reports MACHINE_MISMATCH and its signature is never checked. Product and
    /// machine comparisons ignore case.
    /// </summary>
    public async Task<LicenseValidationResult> ValidateAsync()
    {
        try
        {
            var license = await LoadAsync();

            if (license is null)
            {
                return LicenseValidationResult.NotFound();
            }

            if (!string.Equals(license.ProductId, ProductId, StringComparison.OrdinalIgnoreCase))
            {
                return LicenseValidationResult.Invalid(
                    "INVALID_PRODUCT",
                    "La licencia no pertenece a este producto.",
                    license
                );
            }

            var currentMachineId = GetCurrentMachineId();

            if (!string.Equals(license.MachineId, currentMachineId, StringComparison.OrdinalIgnoreCase))
            {
                return LicenseValidationResult.Invalid(
                    "MACHINE_MISMATCH",
                    "La licencia no corresponde a este equipo.",
                    license
                );
            }

            if (!CryptoHelper.VerifyLicenseSignature(license))
            {
                return LicenseValidationResult.Invalid(
                    "INVALID_SIGNATURE",
                    "La firma de la licencia no es válida.",
                    license
                );
            }

            if (!IsActiveLicenseStatus(license.Status))
            {
                return LicenseValidationResult.Invalid(
                    "LICENSE_INACTIVE",
                    "La licencia no está activa.",
                    license
                );
            }

            if (license.IsExpired)
            {
                return LicenseValidationResult.Invalid(
                    "LICENSE_EXPIRED",
                    "La licencia está vencida.",
                    license
                );
            }

            return LicenseValidationResult.Valid(license);
        }
        catch (Exception ex)
        {
            // Any exception from reading or parsing the file, such as malformed JSON, ends here as
            // a LICENSE_ERROR result instead of reaching the caller.
            if (_logService is not null)
            {
                await _logService.ErrorAsync("Error validando licencia", ex);
            }

            return LicenseValidationResult.Invalid(
                "LICENSE_ERROR",
                "Error al validar licencia: " + ex.Message
            );
        }
    }

    /// <summary>
    /// A missing file and a whitespace-only file both return null, which ValidateAsync reports as
    /// not found; malformed JSON throws from Deserialize.
    /// </summary>
    public async Task<LicenseInfo?> LoadAsync()
    {
        var path = GetLicenseFilePath();

        if (!File.Exists(path))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(path);

        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        return JsonSerializer.Deserialize<LicenseInfo>(json, _jsonOptions);
    }

    /// <summary>
    /// The write replaces any earlier licence file in full.
    /// </summary>
    public async Task SaveAsync(LicenseInfo license)
    {
        Directory.CreateDirectory(GetLicenseDirectory());

        var json = JsonSerializer.Serialize(license, _jsonOptions);

        await File.WriteAllTextAsync(GetLicenseFilePath(), json);
    }

    /// <summary>
    /// A missing file is skipped, so a second call does not throw and still logs again.
    /// </summary>
    public async Task DeleteAsync()
    {
        var path = GetLicenseFilePath();

        if (File.Exists(path))
        {
            File.Delete(path);
        }

        if (_logService is not null)
        {
            await _logService.InfoAsync("Licencia local eliminada");
        }
    }

    /// <summary>
    /// The key is the UTC time to the second, so two installs in the same second share it;
    /// validDays 30 installed at noon UTC expires at noon UTC 30 days later.
    /// </summary>
    public async Task<LicenseInfo> InstallDevelopmentLicenseAsync(
        string customerName = "Developer",
        string customerEmail = "developer@test.local",
        int validDays = 30)
    {
        var license = new LicenseInfo
        {
            ProductId = ProductId,
            LicenseKey = $"DEV-{DateTime.UtcNow:yyyyMMddHHmmss}",
            CustomerName = customerName,
            CustomerEmail = customerEmail,
            MachineId = GetCurrentMachineId(),
            LicenseType = "DEVELOPER",
            Status = "ACTIVE",
            ActivatedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddDays(validDays),
            MaxPrinters = 2,
            AllowKitchenPrinter = true,
            AllowMultiStation = false,
            IsDeveloperLicense = true,
            FreePrintsLimit = 20,
            Metadata = new Dictionary<string, string>
            {
                ["source"] = "local-development",
                ["notes"] = "Licencia generada localmente para pruebas."
            }
        };

        // The signature is created once every other field is set, and SaveAsync follows so the
        // stored file holds it.
        license.Signature = CryptoHelper.CreateLicenseSignature(license);

        await SaveAsync(license);

        if (_logService is not null)
        {
            await _logService.InfoAsync($"Licencia de desarrollo instalada para MachineId: {license.MachineId}");
        }

        return license;
    }

    /// <summary>
    /// Matches the development installer except for type COMMERCIAL, IsDeveloperLicense false,
    /// FreePrintsLimit 0 and a 365-day default.
    /// </summary>
    public async Task<LicenseInfo> InstallCommercialTestLicenseAsync(
        string customerName = "Cliente Comercial Demo",
        string customerEmail = "cliente@demo.local",
        int validDays = 365)
    {
        var license = new LicenseInfo
        {
            ProductId = ProductId,
            LicenseKey = $"COM-{DateTime.UtcNow:yyyyMMddHHmmss}",
            CustomerName = customerName,
            CustomerEmail = customerEmail,
            MachineId = GetCurrentMachineId(),
            LicenseType = "COMMERCIAL",
            Status = "ACTIVE",
            ActivatedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddDays(validDays),
            MaxPrinters = 2,
            AllowKitchenPrinter = true,
            AllowMultiStation = false,
            IsDeveloperLicense = false,
            FreePrintsLimit = 0,
            Metadata = new Dictionary<string, string>
            {
                ["source"] = "local-commercial-test",
                ["notes"] = "Licencia comercial local generada solo para pruebas."
            }
        };

        license.Signature = CryptoHelper.CreateLicenseSignature(license);

        await SaveAsync(license);

        if (_logService is not null)
        {
            await _logService.InfoAsync($"Licencia comercial de prueba instalada para MachineId: {license.MachineId}");
        }

        return license;
    }

    /// <summary>
    /// ApplicationData is per Windows user, so each account has its own licence file.
    /// </summary>
    private static string GetLicenseDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TicketPrinterAgent"
        );
    }

    /// <summary>
    /// Named license.dat but holds the JSON written by SaveAsync.
    /// </summary>
    private static string GetLicenseFilePath()
    {
        return Path.Combine(GetLicenseDirectory(), "license.dat");
    }

    /// <summary>
    /// Trims and ignores case, so " active " counts as active; null or any other text does not.
    /// </summary>
    public static bool IsActiveLicenseStatus(string? status)
    {
        return string.Equals(status?.Trim(), "ACTIVE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs a full validation, re-reading the file and recomputing the machine ID on each call, and
    /// additionally requires a licence object, an active status and IsExpired false.
    /// </summary>
    public async Task<bool> CanPrintAsync()
    {
        var validation = await ValidateAsync();

        return validation.IsValid
               && validation.License is not null
               && IsActiveLicenseStatus(validation.License.Status)
               && validation.License.IsExpired == false;
    }
}

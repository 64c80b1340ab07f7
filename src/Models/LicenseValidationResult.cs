/*
 * The outcome of a licence check: whether it is valid, whether a licence file exists, a code and
 * a Spanish message, and the licence that was read, if any.
 */
namespace TicketPrinterAgent.Models
{
    public class LicenseValidationResult
    {
        public bool IsValid { get; set; }
        public bool Exists { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public LicenseInfo? License { get; set; }

        public static LicenseValidationResult NotFound() => new()
        {
            Code = "LICENSE_NOT_FOUND",
            Message = "No hay una licencia instalada."
        };

        public static LicenseValidationResult Invalid(string code, string message, LicenseInfo? license = null) => new()
        {
            Exists = true,
            Code = code,
            Message = message,
            License = license
        };

        public static LicenseValidationResult Valid(LicenseInfo license) => new()
        {
            IsValid = true,
            Exists = true,
            Code = "VALID",
            Message = "Licencia válida.",
            License = license
        };
    }
}

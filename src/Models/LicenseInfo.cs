/*
 * Describes an installed license and the features it allows. Fields missing from JSON keep these
 * defaults, so a bare object reads as an active developer license for one printer.
 * GetPayloadForSignature builds the text that the signature covers.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TicketPrinterAgent.Models
{
    public class LicenseInfo
    {
        public string ProductId { get; set; } = "TICKET_PRINTER_AGENT";
        public string LicenseKey { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string CustomerEmail { get; set; } = string.Empty;
        public string MachineId { get; set; } = string.Empty;
        public string LicenseType { get; set; } = "DEVELOPER";
        public string Status { get; set; } = "ACTIVE";
        public DateTime ActivatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? ExpiresAt { get; set; }
        public int MaxPrinters { get; set; } = 1;
        public bool IsDeveloperLicense { get; set; } = true;
        public bool AllowKitchenPrinter { get; set; } = false;
        public bool AllowMultiStation { get; set; } = false;
        public int FreePrintsLimit { get; set; } = 20;
        public Dictionary<string, string> Metadata { get; set; } = new();
        public string Signature { get; set; } = string.Empty;

        /// <summary>
        /// An unspecified-kind ExpiresAt is treated as local time by ToUniversalTime. A null
        /// ExpiresAt never expires.
        /// </summary>
        [JsonIgnore]
        public bool IsExpired => ExpiresAt.HasValue && DateTime.UtcNow > ExpiresAt.Value.ToUniversalTime();

        /// <summary>
        /// Falls back to the email when the customer name is blank.
        /// </summary>
        [JsonIgnore]
        public string DisplayName => !string.IsNullOrWhiteSpace(CustomerName) ? CustomerName : CustomerEmail;

        /// <summary>
        /// Fields are trimmed and joined with "|" in a fixed order. Dates use round-trip "O" format
        /// in UTC, and booleans print as "True" or "False". Metadata and Signature are left out, so
        /// editing Metadata does not change the payload. Changing any other field, or the order,
        /// changes it. A missing expiry leaves an empty slot, which shows as two adjacent "|".
        /// </summary>
        public string GetPayloadForSignature()
        {
            var expires = ExpiresAt.HasValue
                ? ExpiresAt.Value.ToUniversalTime().ToString("O")
                : string.Empty;

            var parts = new[]
            {
                ProductId.Trim(),
                LicenseKey.Trim(),
                CustomerName.Trim(),
                CustomerEmail.Trim(),
                MachineId.Trim(),
                LicenseType.Trim(),
                Status.Trim(),
                ActivatedAt.ToUniversalTime().ToString("O"),
                expires,
                MaxPrinters.ToString(),
                AllowKitchenPrinter.ToString(),
                AllowMultiStation.ToString(),
                IsDeveloperLicense.ToString(),
                FreePrintsLimit.ToString()
            };

            return string.Join("|", parts);
        }
    }
}

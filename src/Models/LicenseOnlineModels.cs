/*
 * Gives the JSON shapes for the online license exchange, with camelCase property names. The
 * request sends product, key, machine and client version. The response returns a success flag,
 * code and message, an optional license and file name, and the server time as text.
 */
using System.Text.Json.Serialization;

namespace TicketPrinterAgent.Models
{
    public class LicenseOnlineRequest
    {
        [JsonPropertyName("productId")]
        public string ProductId { get; set; } = string.Empty;

        [JsonPropertyName("licenseKey")]
        public string LicenseKey { get; set; } = string.Empty;

        [JsonPropertyName("machineId")]
        public string MachineId { get; set; } = string.Empty;

        [JsonPropertyName("clientVersion")]
        public string ClientVersion { get; set; } = "1.0.0";
    }

    public class LicenseOnlineResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("code")]
        public string Code { get; set; } = string.Empty;

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Null when the server sends no license, for example when Ok is false.
        /// </summary>
        [JsonPropertyName("license")]
        public LicenseInfo? License { get; set; }

        [JsonPropertyName("licenseFileName")]
        public string? LicenseFileName { get; set; }

        [JsonPropertyName("serverTimeUtc")]
        public string? ServerTimeUtc { get; set; }
    }
}

/*
 * Holds the business details printed on tickets, the printer choices, and the settings for the
 * local HTTP server, agent token and online license. The defaults here apply to any value that is
 * not set. TicketWidth switches the renderer to narrow sizing only when it is exactly "58mm".
 */
using System.Collections.Generic;

namespace TicketPrinterAgent.Models
{
    public class AppConfig
    {
        public string BusinessName { get; set; } = "Mi Negocio";
        public string Address { get; set; } = "Dirección del negocio";
        public string Phone { get; set; } = "000-000-0000";
        public string FooterMessage { get; set; } = "Gracias por su compra";
        public string LogoPath { get; set; } = string.Empty;
        public string TicketWidth { get; set; } = "80mm";
        public string CashPrinter { get; set; } = string.Empty;
        public string KitchenPrinter { get; set; } = string.Empty;
        public List<PrinterProfile> PrinterProfiles { get; set; } = new();
        public int HttpPort { get; set; } = 5151;
        public bool StartServerOnLaunch { get; set; } = true;

        /// <summary>
        /// A fresh config requires an agent token but has an empty one.
        /// </summary>
        public string AgentToken { get; set; } = string.Empty;
        public bool RequireAgentToken { get; set; } = true;
        public string OnlineLicenseKey { get; set; } = string.Empty;
        public string OnlineLicenseApiUrl { get; set; } = "https://licenses.example/licencias/api";
    }
}

/*
 * Holds a record of the agent's latest request, print and error, together with a running print
 * count. The times stay null and the text fields empty until the first such event.
 */
using System;

namespace TicketPrinterAgent.Models
{
    public class AgentDiagnostics
    {
        public DateTime? LastRequestAt { get; set; }
        public DateTime? LastPrintAt { get; set; }
        public string LastEndpoint { get; set; } = string.Empty;
        public string LastPrinterTarget { get; set; } = string.Empty;
        public string LastPrinterName { get; set; } = string.Empty;
        public string LastTicketType { get; set; } = string.Empty;
        public string LastFolio { get; set; } = string.Empty;
        public string LastError { get; set; } = string.Empty;
        public int TotalPrints { get; set; }
    }
}

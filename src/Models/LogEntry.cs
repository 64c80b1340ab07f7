/*
 * One parsed log line: its date, level and message, and the line as written.
 */
using System;

namespace TicketPrinterAgent.Models
{
    public class LogEntry
    {
        public DateTime Date { get; set; }
        public string Level { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string RawLine { get; set; } = string.Empty;
    }
}

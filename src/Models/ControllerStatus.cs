/*
 * Describes the controller's state, port and message, and starts out as inactive on port 5151.
 */
using System;

namespace TicketPrinterAgent.Models
{
    public class ControllerStatus
    {
        public ControllerState State { get; set; }
        public int Port { get; set; } = 5151;
        public string Message { get; set; } = "Controlador inactivo";
        public DateTime? LastRequest { get; set; }
    }
}

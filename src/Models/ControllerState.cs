/*
 * The HTTP controller's state; the default is inactive.
 */
namespace TicketPrinterAgent.Models
{
    public enum ControllerState
    {
        Inactive,
        Active,
        Error
    }
}

/*
 * The kinds of AppDialogWindow, and what the user chose in one.
 */
namespace TicketPrinterAgent.Models
{
    public enum AppDialogType
    {
        Info,
        Success,
        Warning,
        Error,
        Danger,
        Confirm
    }

    public enum AppDialogResult
    {
        None,
        Ok,
        Cancel,
        Primary,
        Secondary
    }
}

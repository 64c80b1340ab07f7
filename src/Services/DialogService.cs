/*
 * Shows AppDialogWindow messages and confirmations, owned by the main window when it is shown.
 * A confirmation answers true only when the primary button was pressed.
 */
using System.Windows;
using TicketPrinterAgent.Models;
using TicketPrinterAgent.Views.Dialogs;

namespace TicketPrinterAgent.Services;

/// <summary>
/// Every dialog is modal. Each method blocks on ShowDialog, then returns an already completed task,
/// so awaiting it does not yield.
/// </summary>
public class DialogService
{
    /// <summary>
    /// The message methods discard the boolean result and use the default primary text "Aceptar".
    /// </summary>
    public Task ShowInfoAsync(string title, string message, string detail = "")
        => ShowAsync(title, message, detail, AppDialogType.Info);

    public Task ShowSuccessAsync(string title, string message, string detail = "")
        => ShowAsync(title, message, detail, AppDialogType.Success);

    public Task ShowWarningAsync(string title, string message, string detail = "")
        => ShowAsync(title, message, detail, AppDialogType.Warning);

    public Task ShowErrorAsync(string title, string message, string detail = "")
        => ShowAsync(title, message, detail, AppDialogType.Error);

    /// <summary>
    /// True only when the primary button was chosen; closing the window, cancelling or choosing
    /// secondary gives false.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message, string detail, string primaryText)
        => ShowAsync(title, message, detail, AppDialogType.Confirm, true, primaryText);

    /// <summary>
    /// Same as ConfirmAsync, but with the Danger dialog type.
    /// </summary>
    public Task<bool> ConfirmDangerAsync(string title, string message, string detail, string primaryText)
        => ShowAsync(title, message, detail, AppDialogType.Danger, true, primaryText);

    private static Task<bool> ShowAsync(
        string title,
        string message,
        string detail,
        AppDialogType type,
        bool isConfirmation = false,
        string primaryText = "Aceptar")
    {
        var dialog = new AppDialogWindow(title, message, detail, type, isConfirmation, primaryText);
        // Application.Current is null outside a running WPF application; the dialog then opens
        // without an owner.
        var owner = Application.Current?.MainWindow;

        // An owner is set only while the main window is visible; WPF refuses as owner a window
        // that has never been shown.
        if (owner is not null && owner.IsVisible)
        {
            dialog.Owner = owner;
        }

        dialog.ShowDialog();

        return Task.FromResult(dialog.AppResult == AppDialogResult.Primary);
    }
}

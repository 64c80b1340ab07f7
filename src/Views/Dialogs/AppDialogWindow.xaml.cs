/*
 * Shows a borderless, themed message or confirmation dialog. The constructor fills the texts and
 * hides the detail line when it is blank. It shows the second button only for confirmations and
 * picks the icon, colours and subtitle from the dialog type. Each button sets AppResult and
 * DialogResult and then closes, so the caller reads the outcome after ShowDialog returns.
 */
using TicketPrinterAgent.Models;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TicketPrinterAgent.Views.Dialogs;

public partial class AppDialogWindow : Window
{
    /// <summary>
    /// Decides whether the buttons report Primary/Secondary or Ok/Cancel.
    /// </summary>
    private readonly bool _isConfirmation;

    /// <summary>
    /// Stays None if the window closes without going through one of its three buttons.
    /// </summary>
    public AppDialogResult AppResult { get; private set; } = AppDialogResult.None;

    public AppDialogWindow(
        string title,
        string message,
        string detail,
        AppDialogType type,
        bool isConfirmation = false,
        string primaryButtonText = "Aceptar",
        string secondaryButtonText = "Cancelar")
    {
        InitializeComponent();

        _isConfirmation = isConfirmation;

        TitleText.Text = title;
        MessageText.Text = message;

        if (string.IsNullOrWhiteSpace(detail))
        {
            DetailText.Visibility = Visibility.Collapsed;
        }
        else
        {
            DetailText.Text = detail;
            DetailText.Visibility = Visibility.Visible;
        }

        PrimaryButton.Content = primaryButtonText;
        SecondaryButton.Content = secondaryButtonText;
        SecondaryButton.Visibility = isConfirmation ? Visibility.Visible : Visibility.Collapsed;

        ApplyDialogType(type);
    }

    private void ApplyDialogType(AppDialogType type)
    {
        // Info and any value not listed here share the default blue theme.
        switch (type)
        {
            case AppDialogType.Success:
                ApplyTheme("✓", "#dcfce7", "#16a34a", "#16a34a", "Operación completada");
                break;

            case AppDialogType.Warning:
                ApplyTheme("!", "#fef3c7", "#d97706", "#f59e0b", "Revisa esta información");
                break;

            case AppDialogType.Error:
                ApplyTheme("×", "#fee2e2", "#dc2626", "#dc2626", "Se detectó un problema");
                break;

            case AppDialogType.Danger:
                ApplyTheme("!", "#fee2e2", "#dc2626", "#ef4444", "Acción delicada");
                break;

            case AppDialogType.Confirm:
                ApplyTheme("?", "#dbeafe", "#2563eb", "#2563eb", "Confirmación requerida");
                break;

            case AppDialogType.Info:
            default:
                ApplyTheme("i", "#dbeafe", "#2563eb", "#2563eb", "Información");
                break;
        }
    }

    private void ApplyTheme(
        string icon,
        string iconBackground,
        string iconForeground,
        string buttonBackground,
        string subtitle)
    {
        IconText.Text = icon;
        SubtitleText.Text = subtitle;

        IconContainer.Background = ToBrush(iconBackground);
        IconText.Foreground = ToBrush(iconForeground);
        PrimaryButton.Background = ToBrush(buttonBackground);
    }

    /// <summary>
    /// Parses a "#rrggbb" string such as "#16a34a" into an opaque colour; an unparsable string
    /// makes ColorConverter throw.
    /// </summary>
    private static SolidColorBrush ToBrush(string hex)
    {
        return new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(hex));
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        // With isConfirmation true this yields Primary, otherwise Ok; the Enter key also lands
        // here because this button is the default.
        AppResult = _isConfirmation
            ? AppDialogResult.Primary
            : AppDialogResult.Ok;

        DialogResult = true;
        Close();
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        AppResult = _isConfirmation
            ? AppDialogResult.Secondary
            : AppDialogResult.Cancel;

        DialogResult = false;
        Close();
    }

    /// <summary>
    /// The header × behaves exactly like the secondary button, so closing a confirmation counts as
    /// declining it.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        AppResult = _isConfirmation
            ? AppDialogResult.Secondary
            : AppDialogResult.Cancel;

        DialogResult = false;
        Close();
    }

    private void HeaderBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws if the left button is no longer down, so the check and the empty catch
        // keep a stray click from raising an error.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            try
            {
                DragMove();
            }
            catch
            {
            }
        }
    }
}

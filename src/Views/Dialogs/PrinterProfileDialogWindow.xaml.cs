/*
 * Creates or edits a printer profile in a borderless dialog. In create mode the HTTP target is
 * regenerated from the display name as it is typed; in edit mode it is fixed. Saving re-normalizes
 * the target and validates the fields in order, stopping at the first failure with an inline
 * message. Otherwise it builds a new PrinterProfile into Profile and closes with DialogResult
 * true. The ticket type list has two fixed formats, and its description follows the selection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TicketPrinterAgent.Views.Dialogs;

public partial class PrinterProfileDialogWindow : Window
{
    /// <summary>
    /// Must be set before the name box is filled; otherwise filling it in edit mode would fire
    /// TextChanged and overwrite the stored id.
    /// </summary>
    private readonly bool _isEditMode;

    /// <summary>
    /// Null until a successful save, and a fresh object rather than the profile passed in.
    /// </summary>
    public PrinterProfile? Profile { get; private set; }

    private readonly List<TicketFormatOption> _ticketFormats = new()
    {
        new TicketFormatOption
        {
            Value = "VENTA",
            Label = "Ticket de venta / cliente",
            Description = "Imprime ticket completo para caja o cliente: productos, precios, totales, pagos y mensaje final."
        },
        new TicketFormatOption
        {
            Value = "COCINA",
            Label = "Comanda de producción / cocina",
            Description = "Imprime comanda interna para cocina, barra o preparación: productos, cantidades y notas, normalmente sin precios ni totales."
        }
    };

    public PrinterProfileDialogWindow(
        string title,
        IEnumerable<string> installedPrinters,
        PrinterProfile? profile = null)
    {
        InitializeComponent();

        _isEditMode = profile != null;

        Title = title;
        TitleText.Text = title;

        TicketTypeComboBox.ItemsSource = _ticketFormats;
        TicketTypeComboBox.DisplayMemberPath = nameof(TicketFormatOption.Label);
        TicketTypeComboBox.SelectedValuePath = nameof(TicketFormatOption.Value);

        // Blank printer names are dropped and the rest are sorted alphabetically for the list.
        PhysicalPrinterComboBox.ItemsSource = installedPrinters
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .OrderBy(x => x)
            .ToList();

        if (profile != null)
        {
            DisplayNameTextBox.Text = profile.DisplayName;
            IdTextBox.Text = profile.Id;
            IdTextBox.IsReadOnly = true;

            // Stored types are upper-cased to match the option values. A value other than VENTA or
            // COCINA selects nothing, so the fallback description shows and saving asks for a
            // type.
            TicketTypeComboBox.SelectedValue =
                string.IsNullOrWhiteSpace(profile.TicketType)
                    ? "VENTA"
                    : profile.TicketType.ToUpperInvariant();

            UpdateTicketFormatDescription();
            // If the stored printer is not in the installed list, nothing is selected and saving
            // requires picking one.
            PhysicalPrinterComboBox.SelectedItem = profile.PrinterName;
            EnabledCheckBox.IsChecked = profile.Enabled;
        }
        else
        {
            TicketTypeComboBox.SelectedValue = "VENTA";
            UpdateTicketFormatDescription();
            EnabledCheckBox.IsChecked = true;
        }
    }

    private void DisplayNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isEditMode)
        {
            return;
        }

        IdTextBox.Text = NormalizeId(DisplayNameTextBox.Text);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        HideError();

        var displayName = DisplayNameTextBox.Text.Trim();
        // Normalized again because in create mode the target box stays editable after auto-fill.
        var id = NormalizeId(IdTextBox.Text);
        var ticketType = (TicketTypeComboBox.SelectedValue as string ?? string.Empty).Trim();
        var printerName = (PhysicalPrinterComboBox.SelectedItem as string ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(displayName))
        {
            ShowError("El nombre del perfil es obligatorio.");
            return;
        }

        if (string.IsNullOrWhiteSpace(id))
        {
            ShowError("El destino HTTP es obligatorio.");
            return;
        }

        // Checked after normalization, so typed variants such as "PRINT " also hit these reserved
        // names.
        if (id.Equals("status", StringComparison.OrdinalIgnoreCase))
        {
            ShowError("El destino HTTP 'status' está reservado. Usa otro identificador.");
            return;
        }

        if (id.Equals("print", StringComparison.OrdinalIgnoreCase))
        {
            ShowError("El destino HTTP 'print' está reservado. Usa otro identificador.");
            return;
        }

        if (string.IsNullOrWhiteSpace(ticketType))
        {
            ShowError("Selecciona el tipo de ticket.");
            return;
        }

        if (ticketType != "VENTA" && ticketType != "COCINA")
        {
            ShowError("El tipo de ticket no es válido.");
            return;
        }

        if (string.IsNullOrWhiteSpace(printerName))
        {
            ShowError("Selecciona una impresora física.");
            return;
        }

        Profile = new PrinterProfile
        {
            Id = id,
            DisplayName = displayName,
            PrinterName = printerName,
            TicketType = ticketType.ToUpperInvariant(),
            Enabled = EnabledCheckBox.IsChecked == true
        };

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void WindowHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorPanel.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        ErrorText.Text = string.Empty;
        ErrorPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Example: "Cocina #2 -- Sur" is trimmed and lower-cased, and spaces become dashes, giving
    /// "cocina-#2----sur". The # is then removed and the dash run collapses, so the result is
    /// "cocina-2-sur".
    /// </summary>
    private static string NormalizeId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var id = value.Trim().ToLowerInvariant();

        // Lower-casing first means "Á" and "Ñ" are covered too; other accented letters, like "ü",
        // are not mapped and are removed by the next filter.
        id = id
            .Replace("á", "a")
            .Replace("é", "e")
            .Replace("í", "i")
            .Replace("ó", "o")
            .Replace("ú", "u")
            .Replace("ñ", "n");

        id = id.Replace(" ", "-");
        id = Regex.Replace(id, @"[^a-z0-9\-_]", string.Empty);
        id = Regex.Replace(id, @"-+", "-");

        // Leading and trailing dashes are stripped, so "-barra-" becomes "barra". Input made only
        // of symbols returns empty, which Save reports as a missing target.
        return id.Trim('-');
    }

    private void TicketTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateTicketFormatDescription();
    }

    private void UpdateTicketFormatDescription()
    {
        var selectedValue = TicketTypeComboBox.SelectedValue as string ?? string.Empty;

        // An empty or unmatched value finds no option and leaves the generic prompt text.
        var option = _ticketFormats.FirstOrDefault(x =>
            x.Value.Equals(selectedValue, StringComparison.OrdinalIgnoreCase));

        TicketFormatDescriptionText.Text = option?.Description
            ?? "Selecciona cómo debe imprimirse el ticket en este perfil.";
    }
}

/// <summary>
/// One entry of the ticket type list: Value is the selected value stored in the profile, and Label
/// is the text shown in the combo box.
/// </summary>
public class TicketFormatOption
{
    public string Value { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;
}

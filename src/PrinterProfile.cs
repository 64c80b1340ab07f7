/*
 * Holds one printer profile and derives a readable label from its ticket type.
 */
using System;

public class PrinterProfile
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string PrinterName { get; set; } = string.Empty;

    public string TicketType { get; set; } = "VENTA";

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// The type is matched case-insensitively; a null or unknown type, such as "bar", falls to the
    /// undefined-format label.
    /// </summary>
    public string TicketTypeLabel =>
        TicketType?.ToUpperInvariant() switch
        {
            "COCINA" => "Comanda de producción / cocina",
            "VENTA" => "Ticket de venta / cliente",
            _ => "Formato no definido"
        };
}

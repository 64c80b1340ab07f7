/*
 * The JSON body a point of sale posts to the agent: the ticket to print, its items, payments and
 * taxes. PrinterTarget and PrinterProfileName are set by the agent when it routes the ticket.
 */
using System.Collections.Generic;

namespace TicketPrinterAgent.Models
{
    /// <summary>
    /// Bound from the request body with case-insensitive, camelCase options, so "folio" and "Folio"
    /// both fill Folio. Decimal fields accept JSON numbers only: a quoted number such as "12.50"
    /// fails deserialisation, and the agent answers 400.
    /// </summary>
    public class TicketRequest
    {
        /// <summary>
        /// If the body omits it, VENTA is kept; it is not COCINA, so POST /print routes to the caja
        /// profile. POST /print/{profileId} replaces it with that profile's TicketType.
        /// </summary>
        public string Tipo { get; set; } = "VENTA";
        public string Folio { get; set; } = string.Empty;
        public string Fecha { get; set; } = string.Empty;
        public string Cliente { get; set; } = string.Empty;
        public string Mesa { get; set; } = string.Empty;
        /// <summary>
        /// Metadata, Payments, Taxes and an item's Notes have no default and stay null when the
        /// body omits them, unlike Items, which starts as an empty list.
        /// </summary>
        public Dictionary<string, string>? Metadata { get; set; }
        public List<TicketItem> Items { get; set; } = new();
        public string NotaGeneral { get; set; } = string.Empty;
        public List<TicketPayment>? Payments { get; set; }
        public List<TicketTax>? Taxes { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal CargoServicio { get; set; }
        public decimal CostoEnvio { get; set; }
        public decimal Propina { get; set; }
        public decimal Total { get; set; }
        public string MetodoPago { get; set; } = string.Empty;
        public string Mensaje { get; set; } = string.Empty;
        /// <summary>
        /// Overwritten by the agent with the chosen profile's Id and DisplayName before printing;
        /// values sent by the client are replaced.
        /// </summary>
        public string PrinterTarget { get; set; } = string.Empty;
        public string PrinterProfileName { get; set; } = string.Empty;
    }

    /// <summary>
    /// One ticket line. Its amounts are read from the body as sent.
    /// </summary>
    public class TicketItem
    {
        public decimal Cantidad { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public decimal Precio { get; set; }
        public decimal Total { get; set; }
        public List<string>? Notes { get; set; }
    }

    public class TicketPayment
    {
        public string Metodo { get; set; } = string.Empty;
        public decimal Monto { get; set; }
        public string Referencia { get; set; } = string.Empty;
    }

    public class TicketTax
    {
        public string Nombre { get; set; } = string.Empty;
        public decimal Porcentaje { get; set; }
        public decimal Monto { get; set; }
    }
}

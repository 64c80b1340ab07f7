/*
 * Returns a fixed sample sale ticket for preview, with hard-coded items and amounts and only the
 * footer message taken from the configuration.
 */
using System;
using System.Collections.Generic;
using TicketPrinterAgent.Models;

namespace TicketPrinterAgent.Services;

/// <summary>
/// Servicio utilitario para generar un ticket de ejemplo para vista previa.
/// </summary>
public class PreviewService
{
    /// <summary>
    /// Crea un objeto TicketRequest de prueba con datos de ejemplo.
    /// </summary>
    public TicketRequest CreatePreviewTicket(AppConfig config)
    {
        // The amounts agree: 2 × 85 = 170 plus 25 gives a subtotal of 195, and with no discount
        // the total is 195.
        return new TicketRequest
        {
            Tipo = "PRUEBA",
            Folio = "PREVIEW-0001",
            Fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            Cliente = "Cliente general",
            Mesa = "Mesa 1",
            Items = new List<TicketItem>
            {
                new() { Cantidad = 2, Nombre = "Hamburguesa clásica", Precio = 85, Total = 170 },
                new() { Cantidad = 1, Nombre = "Refresco", Precio = 25, Total = 25 }
            },
            Subtotal = 195,
            Descuento = 0,
            Total = 195,
            MetodoPago = "Efectivo",
            Mensaje = config.FooterMessage
        };
    }
}

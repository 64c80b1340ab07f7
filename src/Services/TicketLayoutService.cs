/*
 * Decides what a printed ticket shows: tickets whose Tipo is "COCINA" in any case are kitchen
 * tickets, which hide prices and totals and get a PEDIDO header, while other tickets use the
 * business name and footer settings.
 */
using System;
using TicketPrinterAgent.Models;

namespace TicketPrinterAgent.Services;

public class TicketLayoutService
{
    public bool ShouldShowPrices(TicketRequest ticket)
    {
        return !IsKitchenTicket(ticket);
    }

    public bool ShouldShowTotals(TicketRequest ticket)
    {
        return !IsKitchenTicket(ticket);
    }

    /// <summary>
    /// The kitchen header prefers the profile name, then the printer target, trimmed and
    /// upper-cased: Tipo "cocina" with profile " bar " gives "PEDIDO BAR".
    /// </summary>
    public string GetHeaderTitle(TicketRequest ticket, AppConfig config)
    {
        if (string.Equals(ticket.Tipo, "COCINA", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(ticket.PrinterProfileName))
            {
                return $"PEDIDO {ticket.PrinterProfileName.Trim().ToUpperInvariant()}";
            }

            if (!string.IsNullOrWhiteSpace(ticket.PrinterTarget))
            {
                return $"PEDIDO {ticket.PrinterTarget.Trim().ToUpperInvariant()}";
            }

            return "PEDIDO COCINA";
        }

        if (!string.IsNullOrWhiteSpace(config.BusinessName))
        {
            return config.BusinessName;
        }

        return "TICKET DE VENTA";
    }

    /// <summary>
    /// A non-blank ticket message overrides the configured footer.
    /// </summary>
    public string GetFooterMessage(TicketRequest ticket, AppConfig config)
    {
        if (!string.IsNullOrWhiteSpace(ticket.Mensaje))
        {
            return ticket.Mensaje;
        }

        return config.FooterMessage;
    }

    private bool IsKitchenTicket(TicketRequest ticket)
    {
        return string.Equals(ticket.Tipo, "COCINA", StringComparison.OrdinalIgnoreCase);
    }
}

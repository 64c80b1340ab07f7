/*
 * Draws one sale or kitchen receipt onto a GDI+ surface from top to bottom, carrying a running y
 * position that every drawing step either returns or advances. RenderTicket takes its sizing from
 * the paper width in config. It asks TicketLayoutService whether to show prices and totals and
 * what header and footer text to use. It then draws, in a fixed order, the license notice, logo,
 * business block, ticket details, items, general note, payments and totals, footer and license
 * footer. DrawWrapped places most of the text. It measures the text against the column width, caps
 * the line count and returns the y just below the block.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using TicketPrinterAgent.Models;

namespace TicketPrinterAgent.Services
{
    public class TicketRenderService
    {
        /// <summary>
        /// Each renderer creates its own layout service; the layout service supplies the price and
        /// total switches and the header and footer text.
        /// </summary>
        private readonly TicketLayoutService _layoutService;

        public TicketRenderService()
        {
            _layoutService = new TicketLayoutService();
        }

        /// <summary>
        /// With centerForPdf set, the left margin is 80 and the full width is kept. Otherwise the
        /// margin is 4 and 24 px come off the width. printableWidthOverride can only narrow the
        /// column, never widen it. Example: an 80mm ticket with override 200 gives min(302, 200) =
        /// 200, and 176 after the printer trim. The final y stays local, so the drawn height is not
        /// reported to the caller.
        /// </summary>
        public void RenderTicket(
            Graphics g,
            TicketRequest ticket,
            AppConfig config,
            bool centerForPdf,
            LicenseValidationResult? licenseResult = null,
            int? printableWidthOverride = null)
        {
            // The surface is cleared first so that nothing drawn on it earlier shows between the
            // ticket's lines.
            g.Clear(Color.White);

            // Only the exact, case-sensitive text "58mm" selects the narrow sizes; any other
            // value, including the config default "80mm", uses the wide ones.
            var mm58 = config.TicketWidth == "58mm";
            var showPrices = _layoutService.ShouldShowPrices(ticket);
            var showTotals = _layoutService.ShouldShowTotals(ticket);

            var headerTitle = _layoutService.GetHeaderTitle(ticket, config);
            var footerMessage = _layoutService.GetFooterMessage(ticket, config);

            var defaultWidth = mm58 ? 220 : 302;

            var width = printableWidthOverride.HasValue
                ? Math.Min(defaultWidth, printableWidthOverride.Value)
                : defaultWidth;

            var margin = centerForPdf ? 80 : 4;
            // Every block below starts at y and hands back the y under itself, so the order of
            // these calls is the vertical order on the paper.
            var y = 10;

            if (!centerForPdf)
            {
                // Printer output spans 278 px on 80mm paper and 196 px on 58mm paper, starting at
                // x = 4.
                width -= 24;
            }

            // The fonts and the pen are disposed when the method returns. Their sizes step down
            // for 58mm paper, for example 8 pt normal text becomes 7.5 pt.
            using var fontTitle = new Font("Arial", mm58 ? 10 : 11, FontStyle.Bold);
            using var fontNormal = new Font("Arial", mm58 ? 7.5f : 8);
            using var fontSmall = new Font("Arial", mm58 ? 6.5f : 7);
            using var fontBold = new Font("Arial", mm58 ? 7.5f : 8, FontStyle.Bold);
            using var fontTotal = new Font("Arial", mm58 ? 8 : 9, FontStyle.Bold);
            using var pen = new Pen(Color.Black);

            // When the license needs no notice, this returns y unchanged and adds no space.
            y = DrawLicenseHeaderNotice(
                g,
                licenseResult,
                fontTotal,
                fontNormal,
                pen,
                margin,
                y,
                width);

            // The logo is drawn only when a path is set and the file exists. An unreadable image
            // makes Image.FromFile throw, which ends the render.
            if (!string.IsNullOrWhiteSpace(config.LogoPath) && File.Exists(config.LogoPath))
            {
                using var img = Image.FromFile(config.LogoPath);
                int logoWidth = mm58 ? 70 : 80;
                int logoHeight = mm58 ? 52 : 60;

                // The logo is stretched into a fixed box and centred on the column. On 80mm
                // printer output: 4 + 278/2 - 80/2 = 103.
                g.DrawImage(img, margin + (width / 2) - (logoWidth / 2), y, logoWidth, logoHeight);
                y += logoHeight + 10;
            }

            // The header title is centred and capped at two lines; any longer text is cut with an
            // ellipsis inside DrawWrapped.
            y = DrawWrapped(
                g,
                headerTitle,
                fontTitle,
                Brushes.Black,
                margin,
                y,
                width,
                mm58 ? 17 : 19,
                2,
                StringAlignment.Center);

            y += 5;

            // A blank address or phone draws nothing, but the fixed gaps after them still apply.
            y = DrawWrapped(
                g,
                config.Address,
                fontNormal,
                Brushes.Black,
                margin,
                y,
                width,
                mm58 ? 13 : 14,
                3,
                StringAlignment.Center);

            y += 4;

            y = DrawWrapped(
                g,
                config.Phone,
                fontNormal,
                Brushes.Black,
                margin,
                y,
                width,
                mm58 ? 13 : 14,
                2,
                StringAlignment.Center);

            y += 8;
            g.DrawLine(pen, margin, y, margin + width, y);
            y += 10;

            // Folio and Fecha are always printed, because the label keeps the text non-blank even
            // when the value is empty.
            y = DrawWrapped(
                g,
                $"Folio: {ticket.Folio}",
                fontNormal,
                Brushes.Black,
                margin,
                y,
                width,
                mm58 ? 13 : 14,
                2,
                StringAlignment.Near);
            y += 2;

            y = DrawWrapped(
                g,
                $"Fecha: {ticket.Fecha}",
                fontNormal,
                Brushes.Black,
                margin,
                y,
                width,
                mm58 ? 13 : 14,
                2,
                StringAlignment.Near);
            y += 2;

            if (!string.IsNullOrWhiteSpace(ticket.Mesa))
            {
                y = DrawWrapped(
                    g,
                    $"Mesa: {ticket.Mesa}",
                    fontNormal,
                    Brushes.Black,
                    margin,
                    y,
                    width,
                    mm58 ? 13 : 14,
                    2,
                    StringAlignment.Near);
                y += 2;
            }

            // Kitchen tickets leave out the customer line.
            if (!string.IsNullOrWhiteSpace(ticket.Cliente) && !IsKitchenTicket(ticket))
            {
                y = DrawWrapped(
                    g,
                    $"Cliente: {ticket.Cliente}",
                    fontNormal,
                    Brushes.Black,
                    margin,
                    y,
                    width,
                    mm58 ? 13 : 14,
                    2,
                    StringAlignment.Near);
                y += 2;
            }

            // Metadata entries print in the order they are enumerated. Entries with a blank value
            // are skipped. Keys pass through FormatMetadataLabel, so a blank key prints as ":
            // value".
            if (ticket.Metadata != null && ticket.Metadata.Any())
            {
                foreach (var meta in ticket.Metadata)
                {
                    if (string.IsNullOrWhiteSpace(meta.Value))
                        continue;

                    var label = FormatMetadataLabel(meta.Key);

                    y = DrawWrapped(
                        g,
                        $"{label}: {meta.Value}",
                        fontNormal,
                        Brushes.Black,
                        margin,
                        y,
                        width,
                        mm58 ? 13 : 14,
                        2,
                        StringAlignment.Near);
                    y += 2;
                }
            }

            g.DrawLine(pen, margin, y, margin + width, y);
            y += 10;

            // Each item takes a name row of up to three lines, then its notes indented 10 px in
            // gray. The price, when shown, goes on its own row under the notes.
            foreach (var item in ticket.Items)
            {
                y = DrawWrapped(
                    g,
                    $"{item.Cantidad} x {item.Nombre}",
                    fontNormal,
                    Brushes.Black,
                    margin,
                    y,
                    width,
                    mm58 ? 13 : 14,
                    3,
                    StringAlignment.Near);
                y += 2;

                if (item.Notes != null && item.Notes.Any())
                {
                    foreach (var note in item.Notes)
                    {
                        y = DrawWrapped(
                            g,
                            $"• {note}",
                            fontNormal,
                            Brushes.DimGray,
                            margin + 10,
                            y,
                            width - 10,
                            mm58 ? 12 : 13,
                            2,
                            StringAlignment.Near);
                        y += 1;
                    }
                }

                if (showPrices)
                {
                    // The amount is formatted with the current culture's currency format. It is
                    // right-aligned by its measured width, so it ends at the column's right edge.
                    var amount = item.Total.ToString("C");
                    var amountSize = g.MeasureString(amount, fontNormal);
                    g.DrawString(amount, fontNormal, Brushes.Black, margin + width - amountSize.Width, y);
                    y += mm58 ? 16 : 18;
                }
                else
                {
                    // Without prices, items are separated by only a 6 px gap.
                    y += 6;
                }
            }

            // The general note is a bold label followed by up to four indented gray lines.
            if (!string.IsNullOrWhiteSpace(ticket.NotaGeneral))
            {
                y += 4;
                g.DrawString("NOTA:", fontBold, Brushes.Black, margin, y);
                y += mm58 ? 13 : 15;

                y = DrawWrapped(
                    g,
                    ticket.NotaGeneral,
                    fontNormal,
                    Brushes.DimGray,
                    margin + 10,
                    y,
                    width - 10,
                    mm58 ? 13 : 14,
                    4,
                    StringAlignment.Near);
                y += 4;
            }

            g.DrawLine(pen, margin, y, margin + width, y);
            y += 12;

            // The whole money block, payments included, is skipped when the layout service turns
            // totals off. Kitchen-style tickets can then end with the footer right after the
            // items.
            if (showTotals)
            {
                if (ticket.Payments != null && ticket.Payments.Any())
                {
                    y += 4;
                    g.DrawString("Detalles de Pago:", fontBold, Brushes.Black, margin, y);
                    y += mm58 ? 14 : 16;

                    foreach (var pago in ticket.Payments)
                    {
                        // A payment with a blank method is labeled "Pago".
                        var metodo = string.IsNullOrWhiteSpace(pago.Metodo) ? "Pago" : pago.Metodo;

                        DrawRight(g, $"{metodo}: {pago.Monto:C}", fontNormal, margin, y, width);
                        y += mm58 ? 14 : 16;

                        if (!string.IsNullOrWhiteSpace(pago.Referencia))
                        {
                            y = DrawWrapped(
                                g,
                                $"Ref: {pago.Referencia}",
                                fontNormal,
                                Brushes.DimGray,
                                margin + 10,
                                y,
                                width - 10,
                                mm58 ? 12 : 13,
                                2,
                                StringAlignment.Near);
                            y += 1;
                        }
                    }

                    var totalPagado = ticket.Payments.Sum(p => p.Monto);
                    // Change is the sum of payments minus the ticket total, and it prints only
                    // when positive. Example: payments of 100 and 100 against a total of 185.50
                    // give Pagado 200.00 and Cambio 14.50. An exact or short payment prints no
                    // change line.
                    var cambio = totalPagado - ticket.Total;
                    DrawRight(g, $"Pagado: {totalPagado:C}", fontBold, margin, y, width);
                    y += mm58 ? 14 : 16;

                    if (cambio > 0)
                    {
                        DrawRight(g, $"Cambio: {cambio:C}", fontBold, margin, y, width);
                        y += mm58 ? 14 : 16;
                    }
                }

                g.DrawLine(pen, margin, y, margin + width, y);
                y += 12;

                // Subtotal and TOTAL always print in this block. Discount, service, shipping and
                // tip print only when greater than zero. The amounts come from the ticket as sent
                // and are not recomputed here.
                DrawRight(g, $"Subtotal: {ticket.Subtotal:C}", fontBold, margin, y, width);
                y += mm58 ? 16 : 18;

                if (ticket.Descuento > 0)
                {
                    DrawRight(g, $"Descuento: {ticket.Descuento:C}", fontNormal, margin, y, width);
                    y += mm58 ? 16 : 18;
                }

                if (ticket.Taxes != null && ticket.Taxes.Any())
                {
                    foreach (var tax in ticket.Taxes)
                    {
                        // The percentage is added only when positive, with up to two decimals. For
                        // example, 16 shows as "16%" and 8.5 as "8.5%".
                        var taxLabel = tax.Porcentaje > 0
                            ? $"{tax.Nombre} {tax.Porcentaje:0.##}%"
                            : tax.Nombre;

                        DrawRight(g, $"{taxLabel}: {tax.Monto:C}", fontNormal, margin, y, width);
                        y += mm58 ? 16 : 18;
                    }
                }

                if (ticket.CargoServicio > 0)
                {
                    DrawRight(g, $"Servicio: {ticket.CargoServicio:C}", fontNormal, margin, y, width);
                    y += mm58 ? 16 : 18;
                }

                if (ticket.CostoEnvio > 0)
                {
                    DrawRight(g, $"Envío: {ticket.CostoEnvio:C}", fontNormal, margin, y, width);
                    y += mm58 ? 16 : 18;
                }

                if (ticket.Propina > 0)
                {
                    DrawRight(g, $"Propina: {ticket.Propina:C}", fontNormal, margin, y, width);
                    y += mm58 ? 16 : 18;
                }

                DrawRight(g, $"TOTAL: {ticket.Total:C}", fontTitle, margin, y, width);
                y += mm58 ? 20 : 22;
            }

            // The footer comes from the layout service, is centred, and is capped at three lines.
            y = DrawWrapped(
                g,
                footerMessage,
                fontNormal,
                Brushes.Black,
                margin,
                y,
                width,
                mm58 ? 13 : 14,
                3,
                StringAlignment.Center);

            y += 8;

            y = DrawLicenseFooterNotice(
                g,
                licenseResult,
                fontSmall,
                pen,
                margin,
                y,
                width);
        }

        // ==========================
        // METODOS PRIVADOS DE AVISOS
        // ==========================

        private int DrawLicenseHeaderNotice(
            Graphics g,
            LicenseValidationResult? licenseResult,
            Font warningFont,
            Font normalFont,
            Pen pen,
            int x,
            int y,
            int widthPx)
        {
            // There are three license cases. With no result or an invalid one, the header warns of
            // a test ticket without a license. With a developer license, it shows the development
            // notice. A valid non-developer license gets no notice, so the block takes no space.
            var title = GetLicenseHeaderNotice(licenseResult);

            if (string.IsNullOrWhiteSpace(title))
            {
                return y;
            }

            g.DrawLine(pen, x, y, x + widthPx, y);
            y += 8;

            y = DrawWrapped(
                g,
                title,
                warningFont,
                Brushes.Black,
                x,
                y,
                widthPx,
                16,
                2,
                StringAlignment.Center);

            y += 2;

            // The developer check comes before the validity check. An invalid developer license
            // therefore pairs the "sin licencia" title from GetLicenseHeaderNotice with the
            // "pruebas" subline.
            if (licenseResult?.License?.IsDeveloperLicense == true)
            {
                y = DrawWrapped(
                    g,
                    "Ticket generado para pruebas",
                    normalFont,
                    Brushes.Black,
                    x,
                    y,
                    widthPx,
                    14,
                    2,
                    StringAlignment.Center);
            }
            else if (licenseResult == null || !licenseResult.IsValid)
            {
                y = DrawWrapped(
                    g,
                    "Impresion no autorizada para produccion",
                    normalFont,
                    Brushes.Black,
                    x,
                    y,
                    widthPx,
                    14,
                    2,
                    StringAlignment.Center);
            }

            y += 4;
            g.DrawLine(pen, x, y, x + widthPx, y);
            y += 12;

            return y;
        }

        private int DrawLicenseFooterNotice(
            Graphics g,
            LicenseValidationResult? licenseResult,
            Font font,
            Pen pen,
            int x,
            int y,
            int widthPx)
        {
            // The footer notice uses the same three cases but draws only a top rule. For an
            // invalid license it includes the result's Code.
            var text = GetLicenseFooterNotice(licenseResult);

            if (string.IsNullOrWhiteSpace(text))
            {
                return y;
            }

            g.DrawLine(pen, x, y, x + widthPx, y);
            y += 8;

            y = DrawWrapped(
                g,
                text,
                font,
                Brushes.Black,
                x,
                y,
                widthPx,
                12,
                2,
                StringAlignment.Center);

            y += 4;

            return y;
        }

        private string? GetLicenseHeaderNotice(LicenseValidationResult? licenseResult)
        {
            if (licenseResult == null)
            {
                return "TICKET DE PRUEBA - SIN LICENCIA";
            }

            if (!licenseResult.IsValid)
            {
                return "TICKET DE PRUEBA - SIN LICENCIA";
            }

            if (licenseResult.License?.IsDeveloperLicense == true)
            {
                return "LICENCIA DE DESARROLLO";
            }

            return null;
        }

        private string? GetLicenseFooterNotice(LicenseValidationResult? licenseResult)
        {
            if (licenseResult == null)
            {
                return "Sin licencia instalada";
            }

            if (!licenseResult.IsValid)
            {
                return $"Licencia no valida: {licenseResult.Code}";
            }

            if (licenseResult.License?.IsDeveloperLicense == true)
            {
                return "Uso exclusivo para desarrollo / pruebas";
            }

            return null;
        }

        // ==========================
        // HELPERS
        // ==========================

        private bool IsKitchenTicket(TicketRequest ticket)
        {
            // Only Tipo equal to "COCINA", compared without case, counts as a kitchen ticket; a
            // null Tipo does not.
            return string.Equals(ticket.Tipo, "COCINA", StringComparison.OrdinalIgnoreCase);
        }

        private void DrawCentered(Graphics g, string text, Font font, int x, int y, int width)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            var size = g.MeasureString(text, font);
            // The left edge is x plus half the space left after the measured text width.
            g.DrawString(text, font, Brushes.Black, x + ((width - size.Width) / 2), y);
        }

        private void DrawRight(Graphics g, string text, Font font, int x, int y, int width)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            var size = g.MeasureString(text, font);
            // The text is right-aligned by its measured width with no wrapping, so text wider than
            // the column starts to the left of x.
            g.DrawString(text, font, Brushes.Black, x + width - size.Width, y);
        }

        /// <summary>
        /// The text's measured height within the column width is divided by lineHeight and rounded
        /// up, with a minimum of one line. The count is then capped by maxLines, where 0 means no
        /// cap. The result sets the height of the drawing rectangle, and any text beyond it ends in
        /// a word ellipsis. Example: a measured height of 40 with lineHeight 14 gives ceil(2.86) =
        /// 3 lines. With maxLines 2 this becomes 2, so the method returns y + 28.
        /// </summary>
        private int DrawWrapped(
            Graphics g,
            string text,
            Font font,
            Brush brush,
            int x,
            int y,
            int width,
            int lineHeight,
            int maxLines = 0,
            StringAlignment alignment = StringAlignment.Near)
        {
            if (string.IsNullOrWhiteSpace(text))
                return y;

            // A zero or negative width, which can come from the indented width - 10 calls on a
            // tiny column, draws nothing and leaves y as it was.
            if (width <= 0)
                return y;

            var value = text.Trim();

            using var format = new StringFormat
            {
                Alignment = alignment,
                LineAlignment = StringAlignment.Near,
                Trimming = StringTrimming.EllipsisWord
            };

            var measured = g.MeasureString(value, font, width, format);
            int totalLines = Math.Max(1, (int)Math.Ceiling(measured.Height / lineHeight));

            if (maxLines > 0)
            {
                totalLines = Math.Min(totalLines, maxLines);
            }

            var rect = new RectangleF(x, y, width, totalLines * lineHeight);
            g.DrawString(value, font, brush, rect, format);

            return y + (totalLines * lineHeight);
        }

        /// <summary>
        /// The matches are exact and case-sensitive. Unknown keys print as they came in, so "Caja"
        /// passes through unchanged instead of matching "caja".
        /// </summary>
        private string FormatMetadataLabel(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return string.Empty;

            return key switch
            {
                "sucursal" => "Sucursal",
                "caja" => "Caja",
                "cajero" => "Cajero",
                "vendedor" => "Vendedor",
                "mesero" => "Mesero",
                "origenPedido" => "Origen",
                "canalVenta" => "Canal",
                "numeroOrden" => "Orden",
                "tipoEntrega" => "Entrega",
                "tiempoEstimado" => "Tiempo estimado",
                "facturaSolicitada" => "Factura",
                _ => key
            };
        }
    }
}

/*
 * Renders invoice records into A4 PDF files with the QuestPDF fluent API, either one invoice to a
 * given path or a batch into a folder. GenerateInvoicePdf builds one page definition whose header,
 * content and footer slots are each filled by a private compose method that receives the same
 * invoice. The content method then stacks the client card, item table, totals and optional notes
 * in that order. All sections read from one shared set of colour constants. FormatDate and
 * GetStatusStyle turn raw stored strings into display text before it is drawn.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using Aplicactie_brutarie.Data;

namespace Aplicactie_brutarie
{
    public static class InvoicePdfGenerator
    {
        /// <summary>
        /// Shared palette used across the header, totals, notes and footer, so changing one value
        /// restyles every section that uses it.
        /// </summary>
        private static readonly string PrimaryGreen = "#10B981";
        private static readonly string DarkText = "#1F2937";
        private static readonly string GrayText = "#6B7280";
        private static readonly string LightBg = "#F9FAFB";
        private static readonly string BorderGray = "#E5E7EB";

        /// <summary>
        /// Writes the PDF straight to the path given. QuestPDF repeats header and footer slots on
        /// every page, so a long item table that flows onto more pages keeps the title, dates,
        /// status badge and page numbering on each page.
        /// </summary>
        public static void GenerateInvoicePdf(string path, InvoiceRow invoice, string? companyName = null)
        {
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(40);
                    page.DefaultTextStyle(x => x.FontSize(10).FontColor(DarkText));

                    page.Header().Element(c => ComposeHeader(c, invoice, companyName));
                    page.Content().Element(c => ComposeContent(c, invoice));
                    page.Footer().Element(c => ComposeFooter(c, invoice));
                });
            }).GeneratePdf(path);
        }

        /// <summary>
        /// Names each file after the invoice number, so two invoices with the same number target
        /// the same path. The count is incremented only after a PDF is written, so it equals the
        /// number of invoices processed, and 0 for an empty sequence. An exception from one invoice
        /// ends the loop and leaves earlier files in place without returning a count.
        /// </summary>
        public static int GenerateMultiplePdfs(string folder, IEnumerable<InvoiceRow> invoices, string? companyName = null)
        {
            int count = 0;
            foreach (var invoice in invoices)
            {
                var path = Path.Combine(folder, $"Factura_{invoice.invoice_number}.pdf");
                GenerateInvoicePdf(path, invoice, companyName);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Layout is a thin coloured bar, then a row with a flexible left column for the title,
        /// number and optional company name and a fixed 180-point right column for the dates and
        /// status badge, then a divider line.
        /// </summary>
        private static void ComposeHeader(IContainer container, InvoiceRow invoice, string? companyName)
        {
            container.Column(column =>
            {
                column.Item().Height(6).Background(PrimaryGreen);

                column.Item().PaddingTop(16).Row(row =>
                {
                    row.RelativeItem().Column(left =>
                    {
                        left.Item().Text("FACTURA")
                            .FontSize(28)
                            .Bold()
                            .FontColor(DarkText);

                        left.Item().PaddingTop(4).Text(invoice.invoice_number)
                            .FontSize(16)
                            .SemiBold()
                            .FontColor(PrimaryGreen);

                        // A null, empty or whitespace-only company name adds no line, so the
                        // header has no blank gap.
                        if (!string.IsNullOrWhiteSpace(companyName))
                        {
                            left.Item().PaddingTop(8).Text(companyName)
                                .FontSize(11)
                                .FontColor(GrayText);
                        }
                    });

                    row.ConstantItem(180).Column(right =>
                    {
                        right.Item().Row(dateRow =>
                        {
                            dateRow.RelativeItem().Text("Data emiterii:").FontSize(9).FontColor(GrayText);
                            // Each date value sits in a fixed 90-point, right-aligned slot so the
                            // two dates line up under each other.
                            dateRow.ConstantItem(90).AlignRight().Text(FormatDate(invoice.issued_date)).FontSize(10).SemiBold();
                        });
                        right.Item().PaddingTop(6).Row(dateRow =>
                        {
                            dateRow.RelativeItem().Text("Scadenta:").FontSize(9).FontColor(GrayText);
                            dateRow.ConstantItem(90).AlignRight().Text(FormatDate(invoice.due_date)).FontSize(10).SemiBold();
                        });

                        right.Item().PaddingTop(10).AlignRight().Element(c =>
                        {
                            // The badge colour and label both come from the stored status string,
                            // so an unlisted status still gets a badge in the grey fallback style.
                            var (statusText, statusColor) = GetStatusStyle(invoice.status);
                            c.Background(statusColor)
                                .Padding(4)
                                .PaddingHorizontal(12)
                                .Text(statusText)
                                .FontSize(9)
                                .Bold()
                                .FontColor(Colors.White);
                        });
                    });
                });

                column.Item().PaddingTop(16).LineHorizontal(1).LineColor(BorderGray);
            });
        }

        private static void ComposeContent(IContainer container, InvoiceRow invoice)
        {
            container.PaddingTop(16).Column(column =>
            {
                column.Item().Element(c => ComposeClientCard(c, invoice));
                column.Item().PaddingTop(20).Element(c => ComposeItemsTable(c, invoice));
                column.Item().PaddingTop(12).Element(c => ComposeTotals(c, invoice));

                // Notes are drawn only when they contain non-whitespace text. That check is why
                // the null-forgiving operator on the next line is valid.
                if (!string.IsNullOrWhiteSpace(invoice.notes))
                {
                    column.Item().PaddingTop(20).Element(c => ComposeNotes(c, invoice.notes!));
                }
            });
        }

        /// <summary>
        /// Shows the client name, or a dash when it is null. The CUI and address blocks are each
        /// added only when non-blank. When both are missing, the row under the name stays empty.
        /// </summary>
        private static void ComposeClientCard(IContainer container, InvoiceRow invoice)
        {
            container.Background(LightBg).Padding(16).Column(column =>
            {
                column.Item().Text("CLIENT").FontSize(8).FontColor(GrayText).Bold().LetterSpacing(0.1f);
                column.Item().PaddingTop(6).Text(invoice.client_name ?? "-").FontSize(14).SemiBold().FontColor(DarkText);

                column.Item().PaddingTop(4).Row(row =>
                {
                    if (!string.IsNullOrWhiteSpace(invoice.client_cui))
                    {
                        // AutoItem sizes the CUI block to its text, and the address block below
                        // takes whatever width is left.
                        row.AutoItem().PaddingRight(24).Column(c =>
                        {
                            c.Item().Text("CUI").FontSize(8).FontColor(GrayText);
                            c.Item().Text(invoice.client_cui).FontSize(10).SemiBold();
                        });
                    }
                    if (!string.IsNullOrWhiteSpace(invoice.client_address))
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Adresa").FontSize(8).FontColor(GrayText);
                            c.Item().Text(invoice.client_address).FontSize(10);
                        });
                    }
                });
            });
        }

        /// <summary>
        /// The first column is fixed at 35 points. The other four share the remaining width in the
        /// ratio 4 : 1 : 1.2 : 1.2, a total of 8.4, so the product name gets about 48% and each
        /// numeric column about 12–14%.
        /// </summary>
        private static void ComposeItemsTable(IContainer container, InvoiceRow invoice)
        {
            container.Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(35);
                    columns.RelativeColumn(4);
                    columns.RelativeColumn(1);
                    columns.RelativeColumn(1.2f);
                    columns.RelativeColumn(1.2f);
                });

                // Cells declared in the table header are repeated by QuestPDF at the top of every
                // page the table spans.
                table.Header(header =>
                {
                    header.Cell().Element(c => c.Background("#065F46").Padding(8).DefaultTextStyle(x => x.FontSize(9).Bold().FontColor(Colors.White))).Text("Nr");
                    header.Cell().Element(c => c.Background("#065F46").Padding(8).DefaultTextStyle(x => x.FontSize(9).Bold().FontColor(Colors.White))).Text("Produs");
                    header.Cell().Element(c => c.Background("#065F46").Padding(8).AlignRight().DefaultTextStyle(x => x.FontSize(9).Bold().FontColor(Colors.White))).Text("Cantitate");
                    header.Cell().Element(c => c.Background("#065F46").Padding(8).AlignRight().DefaultTextStyle(x => x.FontSize(9).Bold().FontColor(Colors.White))).Text("Pret unitar");
                    header.Cell().Element(c => c.Background("#065F46").Padding(8).AlignRight().DefaultTextStyle(x => x.FontSize(9).Bold().FontColor(Colors.White))).Text("Total");
                });

                for (int i = 0; i < invoice.items.Count; i++)
                {
                    var item = invoice.items[i];
                    // Stripes alternate by index: rows 0, 2, 4… are white and rows 1, 3, 5… use
                    // the light background.
                    var bg = i % 2 == 0 ? "#FFFFFF" : LightBg;

                    static IContainer DataCell(IContainer c, string bgColor) =>
                        c.Background(bgColor).BorderBottom(1).BorderColor(BorderGray).Padding(8).DefaultTextStyle(x => x.FontSize(10));

                    // Shows a 1-based position, so the first item shows 1.
                    table.Cell().Element(c => DataCell(c, bg)).Text($"{i + 1}");
                    table.Cell().Element(c => DataCell(c, bg)).Text(item.description ?? "-");
                    // N2 formats with the current culture's separators and two decimals.
                    // Quantities therefore always show two decimals, so 3 is shown as 3.00 in an
                    // invariant-style culture.
                    table.Cell().Element(c => DataCell(c, bg)).AlignRight().Text($"{item.quantity:N2}");
                    table.Cell().Element(c => DataCell(c, bg)).AlignRight().Text($"{item.unit_price:N2}");
                    // The line total is drawn as stored and not recomputed from quantity times
                    // unit price, so it shows whatever the record holds.
                    table.Cell().Element(c => DataCell(c, bg)).AlignRight().Text($"{item.total:N2}").SemiBold();
                }
            });
        }

        /// <summary>
        /// Right-aligned 220-point block. Subtotal, VAT amount and total are printed as stored
        /// values with the RON suffix, and nothing here checks that they add up.
        /// </summary>
        private static void ComposeTotals(IContainer container, InvoiceRow invoice)
        {
            container.AlignRight().Width(220).Column(column =>
            {
                column.Item().Row(row =>
                {
                    row.RelativeItem().Text("Subtotal:").FontSize(10).FontColor(GrayText);
                    row.ConstantItem(100).AlignRight().Text($"{invoice.subtotal:N2} RON").FontSize(10);
                });
                column.Item().PaddingTop(4).Row(row =>
                {
                    // The rate is printed with default formatting, unlike the amounts, so a stored
                    // rate of 19 appears as 19 followed by a percent sign.
                    row.RelativeItem().Text($"TVA ({invoice.tva_rate}%):").FontSize(10).FontColor(GrayText);
                    row.ConstantItem(100).AlignRight().Text($"{invoice.tva_amount:N2} RON").FontSize(10);
                });
                column.Item().PaddingVertical(6).LineHorizontal(1).LineColor(DarkText);
                column.Item().Row(row =>
                {
                    row.RelativeItem().Text("TOTAL:").FontSize(14).Bold().FontColor(DarkText);
                    row.ConstantItem(120).AlignRight().Text($"{invoice.total:N2} RON").FontSize(14).Bold().FontColor(PrimaryGreen);
                });
            });
        }

        private static void ComposeNotes(IContainer container, string notes)
        {
            container.BorderLeft(3).BorderColor(PrimaryGreen).PaddingLeft(12).Column(column =>
            {
                column.Item().Text("Note").FontSize(9).FontColor(GrayText).Bold();
                column.Item().PaddingTop(2).Text(notes).FontSize(10).FontColor(DarkText);
            });
        }

        /// <summary>
        /// Page number and total page count are placeholders that QuestPDF fills in at render time,
        /// which is how each page can show its own position out of the final count.
        /// </summary>
        private static void ComposeFooter(IContainer container, InvoiceRow invoice)
        {
            container.Column(footer =>
            {
                footer.Item().LineHorizontal(1).LineColor(BorderGray);
                footer.Item().PaddingTop(8).Row(row =>
                {
                    row.RelativeItem().Text(text =>
                    {
                        text.Span("Generat de ").FontSize(8).FontColor(GrayText);
                        text.Span("BelneVel").FontSize(8).SemiBold().FontColor(PrimaryGreen);
                    });
                    row.ConstantItem(100).AlignRight().Text(text =>
                    {
                        text.Span("Pagina ").FontSize(8).FontColor(GrayText);
                        text.CurrentPageNumber().FontSize(8).FontColor(GrayText);
                        text.Span(" / ").FontSize(8).FontColor(GrayText);
                        text.TotalPages().FontSize(8).FontColor(GrayText);
                    });
                });
            });
        }

        /// <summary>
        /// A blank or null value becomes a dash. A value that DateTime.TryParse accepts under the
        /// current culture is reformatted as two-digit day, two-digit month and four-digit year,
        /// separated by dots. Any other text is returned unchanged rather than rejected.
        /// </summary>
        private static string FormatDate(string? dateStr)
        {
            if (string.IsNullOrWhiteSpace(dateStr)) return "-";
            if (DateTime.TryParse(dateStr, out var date))
                return date.ToString("dd.MM.yyyy");
            return dateStr;
        }

        /// <summary>
        /// Maps six known lowercase status codes to a label and badge colour. The match is
        /// case-sensitive, so any other value, including a differently cased code, falls to the
        /// last arm and is shown upper-cased in grey.
        /// </summary>
        private static (string text, string color) GetStatusStyle(string status)
        {
            return status switch
            {
                "draft" => ("CIORNA", GrayText),
                "sent" => ("TRIMISA", "#3B82F6"),
                "paid" => ("PLATITA", PrimaryGreen),
                "overdue" => ("RESTANTA", "#EF4444"),
                "cancelled" => ("ANULATA", "#9CA3AF"),
                "archived" => ("ARHIVATA", "#8B5CF6"),
                _ => (status.ToUpper(), GrayText)
            };
        }
    }
}

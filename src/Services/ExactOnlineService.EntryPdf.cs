/*
 * Renders a nopCommerce order to PDF with the shop's PDF service and files it in Exact Online as a
 * document linked to a sales entry. Three Exact calls run in order: create the document, add the
 * base64 PDF as an attachment, then link the document to the entry. Both later calls use the
 * document id from the first. Failures are logged and returned as error text, and the document id
 * is returned whenever it exists, even if attaching or linking failed. An exception thrown
 * anywhere, including while rendering, becomes an error with no document id.
 */
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.ExactOnline.Services
{
    /// <summary>
    /// Synchronizes completed nopCommerce orders to Exact Online as sales invoices.
    /// </summary>
    public partial class ExactOnlineService : IExactOnlineService
    {
        #region Utilities

        /// <summary>
        /// Renders the order invoice as PDF, stores it as an Exact document and links it to the sales entry.
        /// </summary>
        /// <returns>The Exact document id, when created, and an error message, when something failed.</returns>
        private async Task<(string? DocumentId, string? Error)> AttachOrderPdfAsync(Order order, ExactOnlineSettings settings,
            ExactConnection connection, string entryId, string accountId, string number, DateTime documentDate)
        {
            try
            {
                // Renders in the customer's language from the order.
                var language = await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId);

                await using var stream = new MemoryStream();

                await _pdfService.PrintOrderToPdfAsync(stream, order, language);

                var pdf = stream.ToArray();

                // The limit is 5 × 1024 × 1024 = 5,242,880 bytes. Larger PDFs stop here, before
                // any Exact document is created.
                if (pdf.Length > 5 * 1024 * 1024)
                    return (null, $"Invoice PDF for {number} is larger than 5 MB and was not attached.");

                // The document type falls back to 10 when the setting is zero or negative. The
                // subject is cut to 200 characters.
                var documentResponse = await _exactHttpClient.CreateDocumentAsync(connection, new ExactDocument
                {
                    Type = settings.SalesInvoiceDocumentType > 0 ? settings.SalesInvoiceDocumentType : 10,
                    Subject = ExactInvoiceBuilder.Cut(ExactDocumentTexts.Get(await _invoiceBuilder.GetDocumentLanguageAsync(order, settings), ExactDocumentTexts.InvoicePdf) + " " + order.CustomOrderNumber, 200),
                    Account = accountId,
                    DocumentDate = ExactHttpClient.FormatDate(documentDate)
                });

                // A success response without an id also counts as failure, because the next calls
                // need that id.
                if (!documentResponse.IsSuccess || string.IsNullOrWhiteSpace(documentResponse.Data?.ID))
                {
                    await _logService.LogAsync(settings, order.StoreId, ExactLogType.Document, ExactLogLevel.Error,
                        $"Order {order.CustomOrderNumber}: failed to create the document for invoice {number}: {documentResponse.Error}",
                        documentResponse.FormatDetails(), order.Id, null);

                    return (null, "Failed to create the invoice document: " + documentResponse.Error);
                }

                var documentId = documentResponse.Data.ID;

                // Falls back to the order id. Invalid file-name characters are removed, so "A/12"
                // becomes "A12.pdf".
                var orderNumber = order.CustomOrderNumber ?? order.Id.ToString();
                var fileName = string.Concat(orderNumber.Split(Path.GetInvalidFileNameChars())) + ".pdf";

                var attachmentResponse = await _exactHttpClient.CreateDocumentAttachmentAsync(connection, new ExactDocumentAttachment
                {
                    Document = documentId,
                    FileName = fileName,
                    Attachment = Convert.ToBase64String(pdf)
                });

                // The document already exists, so its id is returned together with the error.
                if (!attachmentResponse.IsSuccess)
                {
                    await _logService.LogAsync(settings, order.StoreId, ExactLogType.Document, ExactLogLevel.Warning,
                        "Order " + order.CustomOrderNumber + ": failed to attach the invoice PDF: " + attachmentResponse.Error,
                        JoinDetails(documentResponse.FormatDetails(), attachmentResponse.FormatDetails()), order.Id, null);

                    return (documentId, "Failed to attach the invoice PDF: " + attachmentResponse.Error);
                }

                // Links the document to the sales entry.
                var linkResponse = await _exactHttpClient.SetSalesEntryDocumentAsync(connection, entryId, documentId);

                if (!linkResponse.IsSuccess)
                {
                    await _logService.LogAsync(settings, order.StoreId, ExactLogType.Document, ExactLogLevel.Error,
                        $"Order {order.CustomOrderNumber}: failed to link the document to the sales entry of invoice {number}: {linkResponse.Error}",
                        linkResponse.FormatDetails(), order.Id, null);

                    return (documentId, "Failed to link the document to the sales entry: " + linkResponse.Error);
                }

                return (documentId, null);
            }
            catch (Exception exception)
            {
                // Returns no document id even if the document was already created before the
                // exception.
                return (null, "Failed to attach the invoice PDF: " + exception.Message);
            }
        }

        #endregion
    }
}

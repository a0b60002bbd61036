/*
 * Holds one order's sync state for an admin page, with identifiers, numeric codes beside their
 * display text, invoice details, retry count and last error, timestamps, refunds and action flags.
 * It has no logic: a caller fills every property and a view reads them. Construction only creates
 * an empty Refunds list. Labels come from the resource keys on the display attributes.
 */
using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.ExactOnline.Models
{
    /// <summary>
    /// As a record it compares by value over its properties, but Refunds is a list compared by
    /// reference, so two models are equal only when they share the same list instance.
    /// </summary>
    public record ExactOrderSyncModel : BaseNopEntityModel
    {
        /// <summary>
        /// Starting Refunds as an empty list lets a view loop over it without a null check.
        /// </summary>
        public ExactOrderSyncModel()
        {
            Refunds = new List<ExactRefundModel>();
        }

        /// <summary>
        /// Has no display attribute, so it gets no localized label; the label for the order id sits
        /// on CustomOrderNumber.
        /// </summary>
        public int OrderId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.OrderId")]
        public string CustomOrderNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.Store")]
        public string StoreName { get; set; }

        /// <summary>
        /// Each numeric id here pairs with a text property; nothing in the model links them, so the
        /// caller must set both from the same value.
        /// </summary>
        public int StatusId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.Status")]
        public string Status { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.DocumentType")]
        public string DocumentType { get; set; }

        public int DocumentTypeId { get; set; }

        public int PaymentStatusId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.PaymentStatus")]
        public string PaymentStatus { get; set; }

        public int DocumentStatusId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.DocumentStatus")]
        public string DocumentStatus { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.Invoice")]
        public string InvoiceId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.InvoiceNumber")]
        public string InvoiceNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.InvoiceStatus")]
        public string InvoiceStatus { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.InvoiceTotal")]
        public string InvoiceTotal { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.TaxType")]
        public string TaxType { get; set; }

        public string VatCodes { get; set; }

        public int ExactStatusId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.Division")]
        public int Division { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.OpenAccount")]
        public string AccountCode { get; set; }

        /// <summary>
        /// Nullable timestamps stay null until set, so a view can tell an event that has not
        /// happened from one that has.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.ProcessedOn")]
        public DateTime? ProcessedOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.LastSource")]
        public string LastSource { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.Attempts")]
        public int Attempts { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.LastError")]
        public string LastError { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.NextAttemptOn")]
        public DateTime? NextAttemptOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.UploadedOn")]
        public DateTime? UploadedOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.PaidOn")]
        public DateTime? PaidOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.MarkedPaidOn")]
        public DateTime? MarkedPaidOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.DocumentSentOn")]
        public DateTime? DocumentSentOn { get; set; }

        /// <summary>
        /// Not nullable, so if it is never set it reads as DateTime.MinValue rather than empty.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.UpdatedOn")]
        public DateTime UpdatedOn { get; set; }

        /// <summary>
        /// Set separately from the Refunds list, so the summary and the list can disagree if only
        /// one is filled.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.Refunds")]
        public string RefundsSummary { get; set; }

        public string OpenInExactUrl { get; set; }

        /// <summary>
        /// Booleans default to false, so anything gated on these flags stays off unless the caller
        /// sets them.
        /// </summary>
        public bool IsEnabled { get; set; }

        public bool CanEdit { get; set; }

        public bool CanViewLog { get; set; }

        public bool HasPdf { get; set; }

        public int LogCount { get; set; }

        /// <summary>
        /// The setter is public, so the list made in the constructor can still be replaced, or set
        /// to null, later.
        /// </summary>
        public IList<ExactRefundModel> Refunds { get; set; }
    }
}

/*
 * Carries data between the admin controllers and views for syncing orders and refunds, and holds
 * no logic of its own. ExactRefundModel describes one refund as it is shown: a nop-based status
 * id, an amount kept as a preformatted string, the credit note's number, status, link and
 * queued-pdf flag, and retry details in Attempts, LastError and the nullable NextAttemptOn.
 * ExactOrderSyncSearchModel pairs each id filter with the dropdown list that offers its choices,
 * and adds an optional order id, invoice text and an optional date range for missing orders.
 * ExactOrderSyncListModel carries one page of ExactOrderSyncModel rows for the grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.ExactOnline.Models
{
    /// <summary>
    /// Represents a custom nop model to create and update a sales invoice refund
    /// </summary>
    public record ExactRefundModel : BaseNopEntityModel
    {
        #region Properties

        /// <summary>
        /// Gets or sets the refund type
        /// </summary>
        public string RefundType { get; set; }

        /// <summary>
        /// Gets or sets the status id - based on nop refund status
        /// </summary>
        public int StatusId { get; set; }

        /// <summary>
        /// Gets or sets the status
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the refunded amount
        /// </summary>
        public string Amount { get; set; }

        /// <summary>
        /// Gets or sets the credit note number
        /// </summary>
        public string CreditNoteNumber { get; set; }

        /// <summary>
        /// Gets or sets the credit note status
        /// </summary>
        public string CreditNoteStatus { get; set; }

        /// <summary>
        /// Gets or sets the credit note url
        /// </summary>
        public string CreditNoteUrl { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a pdf in the queue exists for this credit note
        /// </summary>
        public bool HasPdf { get; set; }

        /// <summary>
        /// Gets or sets the number of attempts for creating this refund
        /// </summary>
        public int Attempts { get; set; }

        /// <summary>
        /// Gets or sets the last error
        /// </summary>
        public string LastError { get; set; }

        /// <summary>
        /// Gets or sets the Next time this refund export will be tried
        /// </summary>
        public DateTime? NextAttemptOn { get; set; }

        /// <summary>
        /// Gets or sets the date on which this refund has been requested
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the date on which this refund has been transferred to Exact Online
        /// </summary>
        public DateTime? CompletedOn { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this refund request is still pending
        /// </summary>
        public bool CanSend { get; set; }

        #endregion
    }

    /// <summary>
    /// Represents a nop order search model
    /// </summary>
    public record ExactOrderSyncSearchModel : BaseSearchModel
    {
        #region Ctor

        /// <summary>
        /// The parameterless constructor also runs when the model is bound from a request, so every
        /// dropdown list starts empty rather than null. A view can then loop over them before the
        /// controller has filled them.
        /// </summary>
        public ExactOrderSyncSearchModel()
        {
            // Store options start with no items and are filled later, before the view renders the
            // store filter.
            AvailableStores = new List<SelectListItem>();
            AvailableStatuses = new List<SelectListItem>();
            AvailablePaymentStatuses = new List<SelectListItem>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the store id
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.Search.Store")]
        public int StoreId { get; set; }

        /// <summary>
        /// Store choices for the StoreId filter. Each item's Value is a string that is posted back
        /// and bound to the int StoreId, so it must hold a whole number such as "1", or binding
        /// fails.
        /// </summary>
        public IList<SelectListItem> AvailableStores { get; set; }

        /// <summary>
        /// Gets or sets status id - based on nop order status
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.Search.Status")]
        public int StatusId { get; set; }

        /// <summary>
        /// Choices for the StatusId filter. Their Values are nop order status ids written as text,
        /// so the selected item binds straight to the int StatusId.
        /// </summary>
        public IList<SelectListItem> AvailableStatuses { get; set; }

        /// <summary>
        /// Gets or sets payment status id - based on nop payment status
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.Search.PaymentStatus")]
        public int PaymentStatusId { get; set; }

        /// <summary>
        /// Choices for the PaymentStatusId filter. They follow the same rule as the other lists:
        /// each item's Value must be the text form of an integer nop payment status id so that it
        /// binds to PaymentStatusId.
        /// </summary>
        public IList<SelectListItem> AvailablePaymentStatuses { get; set; }

        /// <summary>
        /// Gets or sets the order id
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.Search.OrderId")]
        [UIHint("Int32Nullable")]
        public int? OrderId { get; set; }

        /// <summary>
        /// Gets or sets the text that should appear on the invoice
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.Search.InvoiceText")]
        public string InvoiceText { get; set; }

        /// <summary>
        /// Gets or sets the start period for missing order search filter
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.Missing.From")]
        [UIHint("DateNullable")]
        public DateTime? MissingFrom { get; set; }

        /// <summary>
        /// Gets or sets the end period for missing order search filter
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Sync.Missing.To")]
        [UIHint("DateNullable")]
        public DateTime? MissingTo { get; set; }

        #endregion
    }

    /// <summary>
    /// Represents a nop order list model
    /// </summary>
    public record ExactOrderSyncListModel : BasePagedListModel<ExactOrderSyncModel>
    {
    }
}

/*
 * Describes a payment order that payment services work with: its identity, contact details,
 * currency, total, payment state and the line items it exposes.
 */
using System;
using System.Collections.Generic;

namespace Elvavex.Payments
{
    public interface IPayOrder
    {
        public string PaySystemCode { get; set; }
        public PayState PayState { get; set; }
        public int? PaymentId { get; set; }
        string Currency { get;  set; }
        string Number { get;  set; }
        string Email { get;  set; }
        decimal? PriceTotal { get;  set; }
        string UUID { get; set; }
        string OrderSite { get; set; }

        /// <summary>
        /// This property is get-only, unlike the rest of the order data.
        /// </summary>
        string FullName { get; }

        IEnumerable<IPayOrderItem> GetOrderItems();

        public string ToString(string format);
    }
}

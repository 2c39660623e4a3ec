/*
 * Data shapes for MasterDelivery: OrderRequest and its nested items and delivery are serialized as
 * the CreateOrder body, and OrderInfo is read back from GetOrder.
 */
using System;
using System.Collections.Generic;
using Client.MasterDelivery.Enums;

namespace Client.MasterDelivery.Models.Order
{
    /// <summary>
    /// Заказ, передаваемый в MasterDelivery
    /// </summary>
    public class OrderRequest
    {
        public Guid PlaceId { get; set; }
        public string Number { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// Null when no delivery time is set. It is then written to JSON as null.
        /// </summary>
        public DateTime? Time { get; set; }
        public string Comment { get; set; }
        public decimal Sum { get; set; }
        public List<OrderProduct> Items { get; set; }
        public OrderDelivery Delivery { get; set; }
    }

    public class OrderProduct
    {
        public string Name { get; set; }
        /// <summary>
        /// Decimal, so fractional quantities pass through unchanged.
        /// </summary>
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
    }

    public class OrderDelivery
    {
        public PaymentMethod PaymentMethod { get; set; }
    }

    /// <summary>
    /// Заказ в MasterDelivery
    /// </summary>
    public class OrderInfo
    {
        /// <summary>
        /// Filled by Json.NET from the response's status field.
        /// </summary>
        public StatusOrder Status { get; set; }
        public string CancelReason { get; set; }
    }
}

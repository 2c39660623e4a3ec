/*
 * One iikoFront delivery order as tracked by the stack, with its iikoFront and MasterDelivery
 * states side by side.
 */
using System;
using Client.MasterDelivery.Enums;
using Resto.Front.Api.Data.Brd;

namespace Plugin.App.Models
{
    /// <summary>
    /// Заказ iikoFront, отслеживаемый в MasterDelivery
    /// </summary>
    public class MasterDeliveryOrder
    {
        public Guid IikoDeliveryOrderId { get; set; }
        /// <summary>
        /// Null for entries added by the stack's subscription.
        /// </summary>
        public Guid? MasterDeliveryId { get; set; }
        public DeliveryStatus Status { get; set; }
        public StatusOrder MasterDeliveryStatus { get; set; }
        public Guid? CourierId { get; set; }
    }
}

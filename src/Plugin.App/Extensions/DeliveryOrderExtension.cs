/*
 * Maps an iikoFront delivery order onto the MasterDelivery request shape.
 */
using System.Linq;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Models.Order;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions
{
    /// <summary>
    /// Расширение заказа доставки iikoFront
    /// </summary>
    public static class DeliveryOrderExtension
    {
        /// <summary>
        /// Заказ для MasterDelivery, с оплатой наличными
        /// </summary>
        /// <param name="order"></param>
        public static OrderRequest ToMDOrder(this IDeliveryOrder order)
        {
            // PlaceId is left at its default for the caller to set. Only items not marked deleted
            // are sent. Sum is ResultSum as given, not recomputed from the kept items. Payment is
            // always Cash, whatever the order's payments are.
            return new OrderRequest
            {
                Number = order.Number.ToString(),
                Phone = order.Phone,
                Address = order.Address,
                Time = order.ExpectedDeliverTime,
                Comment = order.Comment,
                Sum = order.ResultSum,
                Items = order.Items.Where(q => !q.Deleted)
                    .Select(q => new OrderProduct { Name = q.Name, Amount = q.Amount, Price = q.Price })
                    .ToList(),
                Delivery = new OrderDelivery { PaymentMethod = PaymentMethod.Cash }
            };
        }
    }
}

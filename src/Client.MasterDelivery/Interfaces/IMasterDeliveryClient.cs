using System;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;

namespace Client.MasterDelivery.Interfaces
{
    /// <summary>
    /// Клиент сервиса MasterDelivery
    /// </summary>
    public interface IMasterDeliveryClient
    {
        /// <summary>
        /// ID ресторана по ID отдела; null, если ресторан не известен
        /// </summary>
        Guid? GetPlaceId(string departmentId);

        /// <summary>
        /// Создает заказ; null, если сервис не выдал ID
        /// </summary>
        Guid? CreateOrder(OrderRequest order);

        StatusOrder CheckOrderStatus(Guid orderId);

        CourierInfo GetCourier(Guid orderId);

        OrderInfo GetOrder(Guid orderId);

        /// <summary>
        /// Отменяет заказ; true, если отмена принята
        /// </summary>
        bool CancelOrder(Guid orderId, CancelCode code, string comment);
    }
}

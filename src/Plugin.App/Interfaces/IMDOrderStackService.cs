using System;
using System.Collections.Generic;
using Client.MasterDelivery.Enums;
using Plugin.App.Models;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Стек заказов, отслеживаемых в MasterDelivery
    /// </summary>
    public interface IMDOrderStackService
    {
        IReadOnlyList<MasterDeliveryOrder> GetListOrderInStatus(StatusOrder status);

        /// <summary>
        /// Сохраняет заказ с его статусами
        /// </summary>
        bool ChangeStatus(MasterDeliveryOrder order);

        /// <summary>
        /// Выводит заказ из обработки
        /// </summary>
        bool RemoveStatus(MasterDeliveryOrder order);

        /// <summary>
        /// Отмечает заказ iikoFront проблемой доставки с текстом; true, если отмечен
        /// </summary>
        bool ChangeDeliveryProblem(Guid orderId, string problem);
    }
}

using System.Collections.Generic;

namespace Client.MasterDelivery.Models
{
    /// <summary>
    /// Настройки MasterDelivery
    /// </summary>
    public class MasterDeliveryConfig
    {
        public string Url { get; set; }

        /// <summary>
        /// Типы оплат, передаваемые как онлайн-оплата картой
        /// </summary>
        public List<string> PaymentTypes { get; set; }

        /// <summary>
        /// Источники заказов, передаваемых в MasterDelivery; пусто - все
        /// </summary>
        public List<string> DeliverySources { get; set; }
    }
}

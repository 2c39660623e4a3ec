using System;

namespace Client.MasterDelivery.Models.Courier
{
    /// <summary>
    /// Курьер, назначенный на заказ
    /// </summary>
    public class CourierInfo
    {
        public Guid CourierId { get; set; }
        public string CourierName { get; set; }
        public string PhoneNumber { get; set; }
    }
}

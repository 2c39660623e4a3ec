// Stand-in for iikoFront's plug-in API (Resto.Front.Api): the data the plug-in reads.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Brd
{
    public enum DeliveryStatus { New, Waiting, OnWay, Delivered, Cancelled }

    public class Restaurant
    {
        public Guid DepartmentId { get; set; }
    }

    public interface IDeliveryCancelCause
    {
        string Name { get; }
    }

    public class DeliveryCancelCause : IDeliveryCancelCause
    {
        public string Name { get; set; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public enum UserType { User, System }

    public interface IUser
    {
        string Name { get; }
        UserType Type { get; }
    }

    public class User : IUser
    {
        public string Name { get; set; }
        public UserType Type { get; set; }
        public List<Role> Roles { get; } = new List<Role>();
    }

    public class Role
    {
        public string Name { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum OrderItemStatus { Added, Printed }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentStatus { New, Processed }

    public class PaymentType
    {
        public string Name { get; set; }
    }

    public class PaymentItem
    {
        public PaymentType Type { get; set; }
        public PaymentStatus Status { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum WriteoffType { None, Writeoff }

    public class RemovalType
    {
        public string Name { get; set; }
        public WriteoffType WriteoffType { get; set; }
    }

    public class WriteoffOptions
    {
        public RemovalType RemovalType { get; private set; }

        public static WriteoffOptions WithoutWriteoff(RemovalType removalType)
        {
            return new WriteoffOptions { RemovalType = removalType };
        }
    }

    public class OrderItem
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public OrderItemStatus Status { get; set; }
        public DateTime? PrintTime { get; set; }
        public bool Deleted { get; set; }
    }

    public interface IDeliveryOrder
    {
        Guid Id { get; }
        int Number { get; }
        DeliveryStatus DeliveryStatus { get; }
        string OriginName { get; }
        string Phone { get; }
        string Address { get; }
        string Comment { get; }
        DateTime? ExpectedDeliverTime { get; }
        decimal ResultSum { get; }
        IReadOnlyList<PaymentItem> Payments { get; }
        IReadOnlyList<OrderItem> Items { get; }
        string CancelComment { get; }
    }

    public class DeliveryOrder : IDeliveryOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
        public string OriginName { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string Comment { get; set; }
        public DateTime? ExpectedDeliverTime { get; set; }
        public decimal ResultSum => Items.Where(q => !q.Deleted).Sum(q => q.Amount * q.Price);
        public IReadOnlyList<PaymentItem> Payments { get; set; }
        public IReadOnlyList<OrderItem> Items { get; set; }
        public string CancelComment { get; set; }
        public IDeliveryCancelCause CancelCause { get; set; }
        public DateTime? ConfirmTime { get; set; }
        public DateTime? ActualDeliverTime { get; set; }
        public IUser Courier { get; set; }
        public string Problem { get; set; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OrderExtensions
    {
        /// <summary>
        /// Позиции заказа, еще не отправленные на кухню
        /// </summary>
        public static List<OrderItem> GetOrderCookingItems(this IDeliveryOrder order)
        {
            return order.Items.Where(q => q.Status == OrderItemStatus.Added && !q.Deleted).ToList();
        }
    }
}

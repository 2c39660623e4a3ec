// Stand-in for iikoFront: an in-memory front behind IOperationService; each call changes the stored order as iikoFront would.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api
{
    public class Front : IOperationService, INotificationService
    {
        private readonly Subject<IDeliveryOrder> _created = new Subject<IDeliveryOrder>();
        private readonly ICredentials _credentials = new Credentials();
        private int _lastNumber;

        public Restaurant Restaurant { get; } = new Restaurant();
        public List<User> Users { get; } = new List<User>();
        public List<DeliveryCancelCause> CancelCauses { get; } = new List<DeliveryCancelCause>();
        public List<RemovalType> RemovalTypes { get; } = new List<RemovalType>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public ConcurrentDictionary<Guid, DeliveryOrder> Orders { get; } = new ConcurrentDictionary<Guid, DeliveryOrder>();
        public IObservable<IDeliveryOrder> DeliveryOrderCreated => _created;

        /// <summary>
        /// Пример фронта: кассир и курьер, причины отмены, удаление со списанием, типы оплат
        /// </summary>
        public static Front Sample(Guid departmentId) => new Front
        {
            Restaurant = { DepartmentId = departmentId },
            Users =
            {
                new User { Name = "Анна", Type = UserType.User, Roles = { new Role { Name = "Кассир" } } },
                new User { Name = "Иван", Type = UserType.User, Roles = { new Role { Name = "Курьер" } } }
            },
            CancelCauses = { new DeliveryCancelCause { Name = "Клиент отказался" }, new DeliveryCancelCause { Name = "Другое" } },
            RemovalTypes = { new RemovalType { Name = "Списание", WriteoffType = WriteoffType.Writeoff } },
            PaymentTypes = { new PaymentType { Name = "Наличные" }, new PaymentType { Name = "Visa" } }
        };

        /// <summary>
        /// Оператор принимает новый заказ доставки
        /// </summary>
        public DeliveryOrder AddDeliveryOrder(string origin, string paymentType, bool paid)
        {
            var order = new DeliveryOrder
            {
                Number = Interlocked.Increment(ref _lastNumber),
                OriginName = origin,
                Phone = "+79990000000",
                Address = "ул. Ленина, 1",
                Comment = "Домофон не работает",
                ExpectedDeliverTime = DateTime.Now.AddHours(1),
                Items = new List<OrderItem>
                {
                    new OrderItem { Name = "Пицца", Amount = 1, Price = 500 },
                    new OrderItem { Name = "Кола", Amount = 2, Price = 100 }
                },
                Payments = new List<PaymentItem>
                {
                    new PaymentItem
                    {
                        Type = PaymentTypes.Single(q => q.Name == paymentType),
                        Status = paid ? PaymentStatus.Processed : PaymentStatus.New
                    }
                }
            };
            Orders[order.Id] = order;
            _created.OnNext(order);
            return order;
        }

        /// <summary>
        /// Оператор отменяет заказ с комментарием
        /// </summary>
        public void CancelAtFront(IDeliveryOrder order, string comment) => CancelNewDelivery(_credentials, order, null, comment);

        public ICredentials GetCredentials() => _credentials;
        public Restaurant GetHostRestaurant() => Restaurant;
        public IEnumerable<IUser> GetUsers() => Users;
        public IEnumerable<Role> GetUserRoles(IUser user) => ((User)user).Roles;
        public IEnumerable<IDeliveryCancelCause> GetDeliveryCancelCauses() => CancelCauses;
        public IEnumerable<RemovalType> GetActiveRemovalTypes() => RemovalTypes;

        public IDeliveryOrder GetDeliveryOrderById(Guid id) =>
            Orders.TryGetValue(id, out var order) ? order : throw new EntityNotFoundException($"Заказ {id} не найден");

        public void ChangeDeliveryConfirmTime(DateTime? time, IDeliveryOrder order, ICredentials credentials) =>
            Stored(order).ConfirmTime = time;

        public void PrintOrderItems(ICredentials credentials, IDeliveryOrder order, IEnumerable<OrderItem> items)
        {
            foreach (var item in items)
            {
                item.Status = OrderItemStatus.Printed;
                item.PrintTime = DateTime.Now;
            }
        }

        public void PrepareDeliveryForSending(ICredentials credentials, IDeliveryOrder order, bool printBill) =>
            Move(order, DeliveryStatus.New, DeliveryStatus.Waiting);

        public void ChangeDeliveryCourier(bool notify, IDeliveryOrder order, IUser courier, ICredentials credentials) =>
            Stored(order).Courier = courier;

        public void SendDelivery(ICredentials credentials, IDeliveryOrder order) =>
            Move(order, DeliveryStatus.Waiting, DeliveryStatus.OnWay);

        public void CancelNewDelivery(ICredentials credentials, IDeliveryOrder order, IDeliveryCancelCause cause, string comment)
        {
            var stored = Move(order, DeliveryStatus.New, DeliveryStatus.Cancelled);
            stored.CancelCause = cause;
            stored.CancelComment = comment;
        }

        public IEditSession CreateEditSession() => new EditSession(this);

        public void SubmitChanges(ICredentials credentials, IEditSession session) => ((EditSession)session).Changes.ForEach(q => q());

        private DeliveryOrder Stored(IDeliveryOrder order) => (DeliveryOrder)GetDeliveryOrderById(order.Id);

        private DeliveryOrder Move(IDeliveryOrder order, DeliveryStatus from, DeliveryStatus to)
        {
            var stored = Stored(order);
            if (stored.DeliveryStatus != from)
                throw new InvalidOperationException($"Заказ №{stored.Number} в статусе {stored.DeliveryStatus}, а не {from}");
            stored.DeliveryStatus = to;
            return stored;
        }

        private class Credentials : ICredentials
        {
        }

        private class EditSession : IEditSession
        {
            private readonly Front _front;

            public EditSession(Front front) => _front = front;

            public List<Action> Changes { get; } = new List<Action>();

            public void SetDeliveryDelivered(IDeliveryOrder order) =>
                Changes.Add(() => _front.Move(order, DeliveryStatus.OnWay, DeliveryStatus.Delivered));

            public void ChangeDeliveryActualDeliverTime(DateTime? time, IDeliveryOrder order) =>
                Changes.Add(() => _front.Stored(order).ActualDeliverTime = time);

            public void DeletePrintedOrderItems(string comment, WriteoffOptions options, IDeliveryOrder order, IEnumerable<OrderItem> items) =>
                Changes.Add(() => items.Where(q => q.PrintTime != null).ToList().ForEach(q => q.Deleted = true));

            public void ChangeDeliveryProblem(string problem, IDeliveryOrder order) =>
                Changes.Add(() => _front.Stored(order).Problem = problem);
        }
    }
}

// Stand-in for iikoFront's plug-in API (Resto.Front.Api): only the members the plug-in calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api
{
    /// <summary>
    /// Плагин, который создает iikoFront
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>
    /// Сервисы iikoFront, доступные плагину
    /// </summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
    }

    public interface INotificationService
    {
        IObservable<IDeliveryOrder> DeliveryOrderCreated { get; }
    }

    public interface IOperationService
    {
        ICredentials GetCredentials();
        Restaurant GetHostRestaurant();
        IEnumerable<IUser> GetUsers();
        IEnumerable<Role> GetUserRoles(IUser user);
        IEnumerable<IDeliveryCancelCause> GetDeliveryCancelCauses();
        IEnumerable<RemovalType> GetActiveRemovalTypes();
        IDeliveryOrder GetDeliveryOrderById(Guid id);
        void ChangeDeliveryConfirmTime(DateTime? time, IDeliveryOrder order, ICredentials credentials);
        void PrintOrderItems(ICredentials credentials, IDeliveryOrder order, IEnumerable<OrderItem> items);
        void PrepareDeliveryForSending(ICredentials credentials, IDeliveryOrder order, bool printBill);
        void ChangeDeliveryCourier(bool notify, IDeliveryOrder order, IUser courier, ICredentials credentials);
        void SendDelivery(ICredentials credentials, IDeliveryOrder order);
        void CancelNewDelivery(ICredentials credentials, IDeliveryOrder order, IDeliveryCancelCause cause, string comment);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession session);
    }

    /// <summary>
    /// Изменения, применяемые вместе при SubmitChanges
    /// </summary>
    public interface IEditSession
    {
        void SetDeliveryDelivered(IDeliveryOrder order);
        void ChangeDeliveryActualDeliverTime(DateTime? time, IDeliveryOrder order);
        void DeletePrintedOrderItems(string comment, WriteoffOptions options, IDeliveryOrder order, IEnumerable<OrderItem> items);
        void ChangeDeliveryProblem(string problem, IDeliveryOrder order);
    }
}

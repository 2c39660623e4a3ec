/*
 * Holds tracked orders in memory, keyed by the iikoFront delivery order id. Each delivery order
 * that iikoFront reports as created is stored as Created. Other code reads orders by
 * MasterDelivery status, replaces them through ChangeStatus and drops them through RemoveStatus.
 * Nothing is persisted, so the stack is empty again after a restart.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Client.MasterDelivery.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Plugin.App.Services
{
    /// <summary>
    /// Стек заказов в памяти: каждый новый заказ доставки iikoFront попадает в него как Created
    /// </summary>
    public class MDOrderStackService : IMDOrderStackService, IDisposable
    {
        /// <summary>
        /// A concurrent dictionary, so the creation callback and readers can touch it without extra
        /// locking.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, MasterDeliveryOrder> _orders =
            new ConcurrentDictionary<Guid, MasterDeliveryOrder>();
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly IDisposable _subscription;

        public MDOrderStackService(IOperationService operationService, ICredentials credentials,
            IObservable<IDeliveryOrder> createdOrders)
        {
            _operationService = operationService;
            _credentials = credentials;
            // If the same id arrives again, the new Created entry overwrites the old one through
            // ChangeStatus.
            _subscription = createdOrders.Subscribe(order => ChangeStatus(new MasterDeliveryOrder
            {
                IikoDeliveryOrderId = order.Id,
                Status = order.DeliveryStatus,
                MasterDeliveryStatus = StatusOrder.Created
            }));
        }

        public IReadOnlyList<MasterDeliveryOrder> GetListOrderInStatus(StatusOrder status)
        {
            // Returns a snapshot list, but its items are the stored objects themselves, so editing
            // one changes the stored entry.
            return _orders.Values.Where(q => q.MasterDeliveryStatus == status).ToList();
        }

        public bool ChangeStatus(MasterDeliveryOrder order)
        {
            // Upsert by iikoFront id that always returns true. A second order with the same id
            // replaces the first.
            _orders[order.IikoDeliveryOrderId] = order;
            return true;
        }

        public bool RemoveStatus(MasterDeliveryOrder order)
        {
            // False when the id is not stored.
            return _orders.TryRemove(order.IikoDeliveryOrderId, out _);
        }

        /// <summary>
        /// The lookup, the edit and the submit all sit in one try, so any exception, such as an
        /// unknown id, comes back as false.
        /// </summary>
        public bool ChangeDeliveryProblem(Guid orderId, string problem)
        {
            try
            {
                var editSession = _operationService.CreateEditSession();
                editSession.ChangeDeliveryProblem(problem, _operationService.GetDeliveryOrderById(orderId));
                _operationService.SubmitChanges(_credentials, editSession);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Only stops new orders from arriving. Stored entries stay in the dictionary.
            _subscription.Dispose();
        }
    }
}

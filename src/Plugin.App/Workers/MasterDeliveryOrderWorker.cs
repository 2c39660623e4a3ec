/*
 * Every 30 seconds this worker goes through the delivery orders held by the order stack service.
 * The orders are grouped by the status MasterDelivery last reported. For each group it runs a
 * handler that reads the matching front delivery order, asks the MasterDelivery client for the
 * current state, moves the front order forward (kitchen print, send, delivered, cancel) and writes
 * the new state back to the stack. The constructor builds the status-to-handler table, loads the
 * payment-type and delivery-source filters from configuration and replaces them when configuration
 * changes, then starts the timer. Every handler uses the same error policy per order:
 * EntityNotFoundException drops the entry, and any other exception records a delivery problem and
 * drops the entry only if that recording succeeded. Dispose stops the polling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LazyCache;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Data.Orders;
using Serilog;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Exceptions;
using Client.MasterDelivery.Interfaces;
using Client.MasterDelivery.Models;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;
using Plugin.App.Services;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Workers
{
    /// <summary>
    /// The polling subscription lives in _disposable, so an instance keeps polling until Dispose is
    /// called.
    /// </summary>
    [Precreation]
    public class MasterDeliveryOrderWorker : IWorker, IDisposable
    {
        /// <summary>
        /// Each handler receives every stack entry that currently has one MasterDelivery status and
        /// processes them one by one.
        /// </summary>
        private delegate void OrderHandler(IReadOnlyList<Models.MasterDeliveryOrder> deliveryOrders);

        private readonly Serilog.ILogger _logger;
        private readonly IAppCache _cache;
        private readonly IMasterDeliveryClient _client;
        private readonly IMDOrderStackService _orderStackService;
        private readonly IOperationService _operationService;
        private readonly Resto.Front.Api.Data.Security.ICredentials _credentials;
        /// <summary>
        /// Replaced as a whole list by the configuration subscription rather than edited, and never
        /// null after construction; an empty list means every order origin is accepted.
        /// </summary>
        private List<string> _deliverySources;
        /// <summary>
        /// Payment type names that mark an order as paid online by card; an empty list means no
        /// order gets that payment method.
        /// </summary>
        private List<string> _paymentTypes;
        /// <summary>
        /// Keys are MasterDelivery statuses; a status without an entry is never polled, so its
        /// entries stay in the stack untouched.
        /// </summary>
        private readonly Dictionary<StatusOrder, OrderHandler> _orderHandlers;

        /// <summary>
        /// Holds the polling timer subscription, which Dispose releases.
        /// </summary>
        private readonly CompositeDisposable _disposable = new CompositeDisposable();

        /// <summary>
        /// Serilog template whose placeholders are filled by position, so the arguments in
        /// OrderCreateHandler must keep the order Number, IikoId, IikoStatus, MdId, MdStatus.
        /// </summary>
        private readonly string _informationSendOrderToMd =
            "Заказ №{Number}, был передан в службу доставки, были присвоены следующие данные:\r\n" +
            "[IIKO] Id - {IikoId}\r\n" +
            "[IIKO] Status - {IikoStatus}\r\n" +
            "[MasterDelivery] Id - {MdId}\r\n" +
            "[MasterDelivery] Status - {MdStatus}";

        /// <summary>
        /// Logged when CreateOrder returns no id; the entry is then kept for a retry on the next
        /// tick.
        /// </summary>
        private readonly string _warningSendOrderToMd =
            "Заказ №{Number} не был обработан так как не удалось получить данные от службы MasterDelivery";

        public MasterDeliveryOrderWorker(Serilog.ILogger logger, IMasterDeliveryClient client, IAppCache cache,
            IMDOrderStackService orderStackService, IOperationService operationService,
            Resto.Front.Api.Data.Security.ICredentials credentials,
            BaseConfigurationService<MasterDeliveryConfig> configurationService)
        {
            _logger = logger;
            _client = client;
            _cache = cache;
            _credentials = credentials;
            _operationService = operationService;
            _orderStackService = orderStackService;
            // Most intermediate statuses only refresh the stored status through
            // OrderPostedHandler; CourierAccepted and CourierReceived drive the front order;
            // Delivered closes it; Cancelled and CancelRestaurantConfirmed cancel both sides;
            // CancelCalled and PaymentError turn the entry into a delivery problem.
            _orderHandlers = new Dictionary<StatusOrder, OrderHandler>
            {
                { StatusOrder.Created, OrderCreateHandler },
                { StatusOrder.Confirmed, OrderPostedHandler },
                { StatusOrder.CookingStarted, OrderPostedHandler },
                { StatusOrder.AwaitingPreparation, OrderPostedHandler },
                { StatusOrder.Prepared, OrderPostedHandler },
                { StatusOrder.CourierAccepted, CourierAcceptedHandler },
                { StatusOrder.CourierArrived, OrderPostedHandler },
                { StatusOrder.Receiving, OrderPostedHandler },
                { StatusOrder.CourierReceived, CourierReceivedOrderHandler },
                { StatusOrder.DeliveryInProgress, OrderPostedHandler },
                { StatusOrder.OnHold, OrderPostedHandler },
                { StatusOrder.CancelCalled, ProblemOrderHandler },
                { StatusOrder.Delivered, OrderDeliveredHandler },
                { StatusOrder.Cancelled, OrderCanceledHandler },
                { StatusOrder.CancelDeliveryConfirmed, OrderPostedHandler },
                { StatusOrder.CancelDeliveryCalled, OrderPostedHandler },
                { StatusOrder.CancelCookingCalled, OrderPostedHandler },
                { StatusOrder.CancelRestaurantConfirmed, OrderCanceledHandler },
                { StatusOrder.PaymentError, PaymentErrorHandler }
            };
            // Initial filters are read once here; later values arrive through Changed below.
            var config = configurationService.Get();
            _paymentTypes = config.PaymentTypes ?? new List<string>();
            _deliverySources = config.DeliverySources ?? new List<string>();
            // Null configurations are filtered out, so the previous filters remain in force until
            // a non-null one arrives.
            configurationService.Changed
                .Where(q => q != null)
                .Subscribe(conf =>
                {
                    _paymentTypes = conf.PaymentTypes ?? new List<string>();
                    _deliverySources = conf.DeliverySources ?? new List<string>();
                });

            // Every 30 seconds each status in the table is queried from the stack separately, so
            // an entry is handled by whichever handler matches its stored status when that key
            // comes up.
            Observable.Interval(TimeSpan.FromSeconds(30))
                .Subscribe(_ =>
                {
                    foreach (var status in _orderHandlers)
                        status.Value.Invoke(_orderStackService.GetListOrderInStatus(status.Key));
                })
                .DisposeWith(_disposable);
        }

        /// <summary>
        /// Sends new orders to MasterDelivery; after success the entry carries the MasterDelivery
        /// id and status, so later ticks route it to another handler.
        /// </summary>
        private void OrderCreateHandler(IReadOnlyList<Models.MasterDeliveryOrder> deliveryOrders)
        {
            foreach (var orderData in deliveryOrders)
            {
                try
                {
                    // Throws EntityNotFoundException when the front order no longer exists, which
                    // the first catch below turns into removal from the stack.
                    var order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);
                    _logger.Information(
                        "Execute [{Method}] \r\nOrder - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\nStatus - [{OrderStatus}]/[{MDStatus}]",
                        nameof(OrderCreateHandler), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);
                    // An order cancelled in the front before it was sent is only removed from the
                    // stack, without contacting MasterDelivery; the log line is written only if
                    // removal reports success.
                    if (order.DeliveryStatus.Equals(Resto.Front.Api.Data.Brd.DeliveryStatus.Cancelled))
                    {
                        if (_orderStackService.RemoveStatus(orderData))
                            _logger.Information(
                                "Заказ №{Number} был выведен из обработки", order.Number);
                        continue;
                    }

                    // Origin filter, case-insensitive in the current culture: with sources
                    // ["App"], an OriginName of "app" passes and "Site" is skipped, and a skipped
                    // entry stays in Created and is rechecked every tick.
                    if (_deliverySources.Any() &&
                        !_deliverySources.Contains(order.OriginName, StringComparer.CurrentCultureIgnoreCase))
                        continue;
                    // PlaceId comes from the front department; a null answer throws
                    // ArgumentException, which the general catch records as a delivery problem.
                    var requestOrder = order.ToMDOrder();
                    requestOrder.PlaceId = _client.GetPlaceId(_operationService.GetDepartmentId()) ??
                                           throw new ArgumentException("Не удалось получить ID ресторана в Master Delivery");
                    // Ordinal, case-insensitive match: with configured types ["Card"], a payment
                    // whose type name is "card" switches the request to online card payment.
                    if (order.Payments.Any(payment =>
                            _paymentTypes.Contains(payment.Type.Name, StringComparer.OrdinalIgnoreCase)))
                        requestOrder.Delivery.PaymentMethod = PaymentMethod.CreditCardOnline;

                    // Records the front status at send time; it reaches the stack together with
                    // the new id only when creation succeeds.
                    orderData.Status = order.DeliveryStatus;
                    // A null id means MasterDelivery did not accept the order; the entry is not
                    // rewritten and stays in Created, so creation is tried again next tick.
                    orderData.MasterDeliveryId = _client.CreateOrder(requestOrder);
                    if (orderData.MasterDeliveryId is not null)
                    {
                        // The MasterDelivery status is read right away so that the next tick
                        // dispatches the entry to the handler for that status instead of creating
                        // it again.
                        orderData.MasterDeliveryStatus =
                            _client.CheckOrderStatus((Guid)orderData.MasterDeliveryId);
                        _orderStackService.ChangeStatus(orderData);
                        _logger.Information(_informationSendOrderToMd, order.Number, orderData.IikoDeliveryOrderId,
                            orderData.Status, orderData.MasterDeliveryId, orderData.MasterDeliveryStatus);
                    }
                    else
                        _logger.Warning(_warningSendOrderToMd, order.Number);
                }
                catch (EntityNotFoundException exception)
                {
                    // The front order is gone, so the entry is dropped instead of retried forever.
                    _logger.Error(exception, "Не удалось зайти заказ - [{orderId}]", orderData.IikoDeliveryOrderId);
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "При обработке нового заказа произошел сбой: {exMessage}", exception.Message);
                    // Removal depends on the problem being recorded; if recording fails, the entry
                    // stays in Created and is processed again next tick.
                    if (_orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, exception.Message))
                        _orderStackService.RemoveStatus(orderData);
                }
            }
        }

        /// <summary>
        /// Shared by most intermediate statuses; it only follows MasterDelivery, except that it
        /// assigns the courier while the order is in Receiving.
        /// </summary>
        private void OrderPostedHandler(IReadOnlyList<Models.MasterDeliveryOrder> deliveryOrders)
        {
            foreach (var orderData in deliveryOrders)
            {
                try
                {
                    var order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);
                    _logger.Information(
                        "Execute [{Method}] \r\nOrder - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\nStatus - [{OrderStatus}]/[{MDStatus}]",
                        nameof(OrderPostedHandler), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);
                    // A front cancellation moves the entry to CancelRestaurantConfirmed, so
                    // OrderCanceledHandler cancels it in MasterDelivery on that key or a later
                    // tick.
                    if (IsCancelledOrder(orderData, order))
                        continue;
                    // Entries without a MasterDelivery id are left unchanged here.
                    if (orderData.MasterDeliveryId is not null &&
                        !orderData.MasterDeliveryId.Equals(Guid.Empty))
                    {
                        var status = _client.CheckOrderStatus((Guid)orderData.MasterDeliveryId);
                        // Runs even when the status has not changed, because SetCourierToOrder
                        // compares courier ids itself before writing anything.
                        if (status.Equals(StatusOrder.Receiving))
                            SetCourierToOrder(orderData, order);

                        // An unchanged status skips the write, so the stored front status is not
                        // refreshed in that case.
                        if (orderData.MasterDeliveryStatus == status)
                            continue;

                        // A new status re-files the entry; for example Prepared turning into
                        // CourierAccepted makes the next tick hand it to CourierAcceptedHandler.
                        orderData.MasterDeliveryStatus = status;
                        orderData.Status = order.DeliveryStatus;
                        _orderStackService.ChangeStatus(orderData);
                    }
                }
                catch (EntityNotFoundException exception)
                {
                    _logger.Error(exception, "Не удалось зайти заказ - [{orderId}]", orderData.IikoDeliveryOrderId);
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (Exception exception)
                {
                    // Same removal rule as in OrderCreateHandler: drop the entry only once the
                    // problem has been recorded.
                    if (_orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, exception.Message))
                        _orderStackService.RemoveStatus(orderData);
                }
            }
        }

        /// <summary>
        /// Both callers check that MasterDeliveryId is set and not empty before calling, which the
        /// Guid cast below relies on.
        /// </summary>
        private void SetCourierToOrder(Models.MasterDeliveryOrder orderData, IDeliveryOrder order)
        {
            var courier = _client.GetCourier((Guid)orderData.MasterDeliveryId);
            // The kitchen print runs only while the front order is New and still has items in
            // Added status, so an order whose items are all past Added does not trigger it again.
            if (order.DeliveryStatus.Equals(Resto.Front.Api.Data.Brd.DeliveryStatus.New))
            {
                if (order.Items.Any(q => q.Status.Equals(OrderItemStatus.Added)))
                {
                    var itemsToPrint = order.GetOrderCookingItems();
                    // The confirm time is set to the local current time before the cooking items
                    // are printed.
                    _operationService.ChangeDeliveryConfirmTime(DateTime.Now, order, _credentials);
                    _operationService.PrintOrderItems(_credentials, order, itemsToPrint);
                    _logger?.Information("Заказ [{OrderNum}:{OrderId}] был передан на кухню", order.Number, order.Id);
                    // Re-read after the edits so the log lines below work on the current front
                    // order.
                    order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);
                }
            }

            // Comparing courier ids avoids logging and rewriting on every tick while the courier
            // stays the same; a different courier from MasterDelivery replaces the stored one.
            if (orderData.CourierId.Equals(courier.CourierId)) return;
            orderData.CourierId = courier.CourierId;
            _logger?.Information(
                "На заказ [{OrderNum}:{OrderId}] был назначен курьер {CourierName}, тел: {PhoneNumber}", order.Number,
                order.Id, courier.CourierName, courier.PhoneNumber);
            _orderStackService.ChangeStatus(orderData);
        }

        /// <summary>
        /// Unlike OrderPostedHandler, this writes the status back on every tick even when it has
        /// not changed.
        /// </summary>
        private void CourierAcceptedHandler(IReadOnlyList<Models.MasterDeliveryOrder> deliveryOrders)
        {
            foreach (var orderData in deliveryOrders)
            {
                try
                {
                    var order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);
                    _logger.Information(
                        "Execute [{Method}] \r\nOrder - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\nStatus - [{OrderStatus}]/[{MDStatus}]",
                        nameof(CourierAcceptedHandler), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);
                    if (IsCancelledOrder(orderData, order))
                        continue;

                    if (orderData.MasterDeliveryId != null &&
                        !orderData.MasterDeliveryId.Equals(Guid.Empty))
                    {
                        var status = _client.CheckOrderStatus((Guid)orderData.MasterDeliveryId);
                        // The courier is taken over only while MasterDelivery still reports
                        // CourierAccepted; any other status just re-files the entry.
                        if (status.Equals(StatusOrder.CourierAccepted))
                            SetCourierToOrder(orderData, order);
                        orderData.MasterDeliveryStatus = status;
                        orderData.Status = order.DeliveryStatus;
                        _orderStackService.ChangeStatus(orderData);
                    }
                }
                catch (EntityNotFoundException exception)
                {
                    _logger.Error(exception, "Не удалось зайти заказ - [{orderId}]", orderData.IikoDeliveryOrderId);
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (Exception exception)
                {
                    if (_orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, exception.Message))
                        _orderStackService.RemoveStatus(orderData);
                }
            }
        }

        /// <summary>
        /// Once MasterDelivery reports the order as picked up, moves the front order from New
        /// through Waiting to sent.
        /// </summary>
        private void CourierReceivedOrderHandler(IReadOnlyList<Models.MasterDeliveryOrder> deliveryOrders)
        {
            foreach (var orderData in deliveryOrders)
            {
                try
                {
                    var order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);
                    _logger.Information(
                        "Execute [{Method}] \r\nOrder - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\nStatus - [{OrderStatus}]/[{MDStatus}]",
                        nameof(CourierReceivedOrderHandler), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);
                    if(IsCancelledOrder(orderData, order))
                        continue;
                    if (orderData.MasterDeliveryId != null &&
                        !orderData.MasterDeliveryId.Equals(Guid.Empty))
                    {
                        var status = _client.CheckOrderStatus((Guid)orderData.MasterDeliveryId);
                        if (status.Equals(StatusOrder.CourierReceived))
                        {
                            var courier = _client.GetCourier((Guid)orderData.MasterDeliveryId);
                            // A New front order is prepared for sending first and then re-read, so
                            // that the Waiting check below sees the result.
                            if (order.DeliveryStatus.Equals(Resto.Front.Api.Data.Brd.DeliveryStatus.New))
                            {
                                _operationService.PrepareDeliveryForSending(_credentials, order, false);
                                order = _operationService.GetDeliveryOrderById(order.Id);
                            }

                            // The courier assigned in the front comes from
                            // _operationService.GetCourier(_cache), not from MasterDelivery; the
                            // MasterDelivery courier appears only in the log line.
                            if (order.DeliveryStatus.Equals(Resto.Front.Api.Data.Brd.DeliveryStatus.Waiting))
                            {
                                _operationService.ChangeDeliveryCourier(
                                    true,
                                    order,
                                    _operationService.GetCourier(_cache),
                                    _credentials);
                                // Re-read after the courier change so SendDelivery receives the
                                // current order.
                                order = _operationService.GetDeliveryOrderById(order.Id);
                                _operationService.SendDelivery(_credentials, order);
                                // This template uses numbered placeholders, so values are bound by
                                // position.
                                _logger?.Information("Заказ №{0} был отправлен клиенту.\r\nКурьер - {1}\r\nТелефон - {2}", order.Number, courier.CourierName,
                                    courier.PhoneNumber);
                            }
                        }

                        // The status is written even if the front steps were skipped; with an
                        // unchanged MasterDelivery status the entry stays here and the steps are
                        // tried again next tick.
                        orderData.MasterDeliveryStatus = status;
                        orderData.Status = order.DeliveryStatus;
                        _orderStackService.ChangeStatus(orderData);
                    }
                }
                catch (EntityNotFoundException exception)
                {
                    _logger.Error(exception, "Не удалось зайти заказ - [{orderId}]", orderData.IikoDeliveryOrderId);
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (Exception exception)
                {
                    if (_orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, exception.Message))
                        _orderStackService.RemoveStatus(orderData);
                }
            }
        }

        /// <summary>
        /// Handles CancelCalled: the MasterDelivery cancel reason becomes a delivery problem and
        /// the entry leaves the stack.
        /// </summary>
        private void ProblemOrderHandler(IReadOnlyList<Models.MasterDeliveryOrder> deliveryOrders)
        {
            foreach (var orderData in deliveryOrders)
            {
                try
                {
                    var order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);
                    _logger.Information(
                        "Execute [{Method}] \r\nOrder - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\nStatus - [{OrderStatus}]/[{MDStatus}]",
                        nameof(ProblemOrderHandler), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);
                    if(IsCancelledOrder(orderData, order))
                        continue;
                    if (orderData.MasterDeliveryId is not null &&
                        !orderData.MasterDeliveryId.Equals(Guid.Empty))
                    {
                        var status = _client.CheckOrderStatus((Guid)orderData.MasterDeliveryId);
                        // The MasterDelivery order is fetched on each pass to read its
                        // CancelReason.
                        var orderInfo = _client.GetOrder((Guid)orderData.MasterDeliveryId);
                        // Short-circuit order matters: removal is tried only after the problem is
                        // recorded, and only if both succeed is the status write skipped;
                        // otherwise the entry is re-filed and retried.
                        if (status.Equals(StatusOrder.CancelCalled) &&
                            _orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, orderInfo.CancelReason) && _orderStackService.RemoveStatus(orderData)) continue;
                        orderData.Status = order.DeliveryStatus;
                        orderData.MasterDeliveryStatus = status;
                        _orderStackService.ChangeStatus(orderData);
                    }
                }
                catch (EntityNotFoundException exception)
                {
                    _logger.Error(exception, "Не удалось зайти заказ - [{orderId}]", orderData.IikoDeliveryOrderId);
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (Exception exception)
                {
                    if (_orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, exception.Message))
                        _orderStackService.RemoveStatus(orderData);
                }
            }
        }

        /// <summary>
        /// Closes the front order once MasterDelivery reports it delivered.
        /// </summary>
        private void OrderDeliveredHandler(IReadOnlyList<Models.MasterDeliveryOrder> deliveryOrders)
        {
            foreach (var orderData in deliveryOrders)
            {
                try
                {
                    var order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);
                    _logger.Information(
                        "Execute [{Method}] \r\nOrder - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\nStatus - [{OrderStatus}]/[{MDStatus}]",
                        nameof(OrderDeliveredHandler), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);
                    if (IsCancelledOrder(orderData, order))
                        continue;
                    if (orderData.MasterDeliveryId != null &&
                        !orderData.MasterDeliveryId.Equals(Guid.Empty))
                    {
                        var status = _client.CheckOrderStatus((Guid)orderData.MasterDeliveryId);
                        if (status.Equals(StatusOrder.Delivered))
                        {
                            // Only an OnWay front order is closed; delivered state and the actual
                            // delivery time of now go in one edit session and one SubmitChanges.
                            if (order.DeliveryStatus.Equals(Resto.Front.Api.Data.Brd.DeliveryStatus.OnWay))
                            {
                                var editSession = _operationService.CreateEditSession();
                                editSession.SetDeliveryDelivered(order);
                                editSession.ChangeDeliveryActualDeliverTime(DateTime.Now, order);
                                _operationService.SubmitChanges(_credentials, editSession);
                                _logger?.Information("Заказ {0} был доставлен", order.Number);
                                // If removal fails, the code falls through and rewrites the entry;
                                // on the next tick the front order is no longer OnWay, so the
                                // close is not submitted again.
                                if (_orderStackService.RemoveStatus(orderData))
                                    continue;
                            }
                        }

                        orderData.MasterDeliveryStatus = status;
                        orderData.Status = order.DeliveryStatus;
                        _orderStackService.ChangeStatus(orderData);
                    }
                }
                catch (EntityNotFoundException exception)
                {
                    _logger.Error(exception, "Не удалось зайти заказ - [{orderId}]", orderData.IikoDeliveryOrderId);
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (Exception exception)
                {
                    if (_orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, exception.Message))
                        _orderStackService.RemoveStatus(orderData);
                }
            }
        }

        /// <summary>
        /// Used for Cancelled and for CancelRestaurantConfirmed, the status IsCancelledOrder sets;
        /// it cancels the front order if still New and then the MasterDelivery order.
        /// </summary>
        private void OrderCanceledHandler(IReadOnlyList<Models.MasterDeliveryOrder> deliveryOrders)
        {
            foreach (var orderData in deliveryOrders)
            {
                try
                {
                    var order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);
                    _logger.Information(
                        "Execute [{Method}] \r\nOrder - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\nStatus - [{OrderStatus}]/[{MDStatus}]",
                        nameof(OrderCanceledHandler), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);
                    // An order that never reached MasterDelivery has nothing to cancel there, so
                    // it only leaves the stack.
                    if (orderData.MasterDeliveryId == null ||
                        orderData.MasterDeliveryId.Equals(Guid.Empty))
                    {
                        _orderStackService.RemoveStatus(orderData);
                        continue;
                    }
                    var orderInfo = _client.GetOrder((Guid)orderData.MasterDeliveryId);
                    // Only a New front order is cancelled here; an order already cancelled in the
                    // front goes straight to the MasterDelivery cancel below.
                    if (order.DeliveryStatus.Equals(Resto.Front.Api.Data.Brd.DeliveryStatus.New))
                    {
                        // A processed payment is reported as a problem with the cancel reason, but
                        // the return value is ignored and cancellation continues.
                        if(order.Payments.Any(q=>q.Status.Equals(PaymentStatus.Processed)))
                            _orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId,
                                $"ЗАКАЗ ОТМЕНЕН: {orderInfo?.CancelReason}");
                        // Printed, not yet deleted items have to be deleted before the delivery
                        // can be cancelled; unprinted items are not touched.
                        var items = order.Items.Where(q => q.PrintTime != null && !q.Deleted)
                            .ToList();
                        if (items.Count > 0)
                        {
                            var edit = PluginContext.Operations.CreateEditSession();
                            // Last throws InvalidOperationException when no active removal type
                            // has the Writeoff type, which the general catch records as a problem.
                            var removalType = PluginContext.Operations.GetActiveRemovalTypes()
                                .Last(rt => rt.WriteoffType.Equals(Resto.Front.Api.Data.Orders.WriteoffType.Writeoff));
                            // The printed items are removed without a write-off, with the
                            // MasterDelivery cancel reason as the comment.
                            edit.DeletePrintedOrderItems(
                                orderInfo?.CancelReason,
                                WriteoffOptions.WithoutWriteoff(removalType),
                                order,
                                items);
                            PluginContext.Operations.SubmitChanges(_credentials, edit);
                            // Re-read so CancelNewDelivery receives the order without the deleted
                            // items.
                            order = PluginContext.Operations.GetDeliveryOrderById(order.Id);
                        }

                        _operationService.CancelNewDelivery(
                            _credentials,
                            order,
                            _operationService.GetCancelCause(_cache),
                            orderInfo?.CancelReason);
                    }

                    // If MasterDelivery rejects the cancel, the entry stays; on the next tick the
                    // front order is usually no longer New, so only this call is repeated.
                    if (!_client.CancelOrder((Guid)orderData.MasterDeliveryId, CancelCode.DeliveryReject,
                            order.CancelComment)) continue;
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (EntityNotFoundException exception)
                {
                    _logger.Error(exception, "Не удалось зайти заказ - [{orderId}]", orderData.IikoDeliveryOrderId);
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (Exception exception)
                {
                    if (_orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, exception.Message))
                        _orderStackService.RemoveStatus(orderData);
                }
            }
        }

        /// <summary>
        /// Handles PaymentError like ProblemOrderHandler, except that removal happens once the
        /// problem is recorded, whatever RemoveStatus returns.
        /// </summary>
        private void PaymentErrorHandler(IReadOnlyList<Models.MasterDeliveryOrder> deliveryOrders)
        {
            foreach (var orderData in deliveryOrders)
            {
                try
                {
                    var order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);
                    _logger.Information(
                        "Execute [{Method}] \r\nOrder - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\nStatus - [{OrderStatus}]/[{MDStatus}]",
                        nameof(PaymentErrorHandler), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);
                    if(IsCancelledOrder(orderData, order))
                        continue;
                    if (orderData.MasterDeliveryId != null &&
                        !orderData.MasterDeliveryId.Equals(Guid.Empty))
                    {
                        var status = _client.CheckOrderStatus((Guid)orderData.MasterDeliveryId);
                        var orderInfo = _client.GetOrder((Guid)orderData.MasterDeliveryId);
                        // When MasterDelivery still reports a payment error and the problem is
                        // recorded, the entry leaves the stack; otherwise it is re-filed under the
                        // current status.
                        if (status.Equals(StatusOrder.PaymentError) &&
                            _orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, orderInfo.CancelReason))
                        {
                            _orderStackService.RemoveStatus(orderData);
                            continue;
                        }
                        orderData.MasterDeliveryStatus = status;
                        orderData.Status = order.DeliveryStatus;
                        _orderStackService.ChangeStatus(orderData);
                    }
                }
                catch (EntityNotFoundException exception)
                {
                    _logger.Error(exception, "Не удалось зайти заказ - [{orderId}]", orderData.IikoDeliveryOrderId);
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (Exception exception)
                {
                    if (_orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, exception.Message))
                        _orderStackService.RemoveStatus(orderData);
                }
            }
        }

        /// <summary>
        /// Returns true only when the front order is cancelled and the stack accepted the move to
        /// CancelRestaurantConfirmed; callers skip the rest of their work only then.
        /// </summary>
        private bool IsCancelledOrder(Models.MasterDeliveryOrder orderData, IDeliveryOrder order)
        {
            try
            {
                if (order.DeliveryStatus.Equals(Resto.Front.Api.Data.Brd.DeliveryStatus.Cancelled))
                {
                    _logger.Information(
                        "Execute [{Method}] \r\nOrder - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\nStatus - [{OrderStatus}]/[{MDStatus}]",
                        nameof(IsCancelledOrder), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);
                    // Both statuses are set by hand so the next pass routes the entry to
                    // OrderCanceledHandler.
                    orderData.MasterDeliveryStatus = StatusOrder.CancelRestaurantConfirmed;
                    orderData.Status = Resto.Front.Api.Data.Brd.DeliveryStatus.Cancelled;
                    return _orderStackService.ChangeStatus(orderData);
                }

                return false;
            }
            catch (Exception exception)
            {
                _logger?.Error(exception, "При переводе заказа №{Number} в статус отмены произошел сбой: {exMessage}",
                    order.Number, exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Disposing the composite ends the 30-second timer, so no handler starts after this call.
        /// </summary>
        public void Dispose()
        {
            _disposable?.Dispose();
        }
    }
}

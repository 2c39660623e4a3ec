using Client.MasterDelivery.Enums;
using Resto.Front.Api.Data.Brd;
using Xunit;

namespace Plugin.Tests;

/// <summary>
/// The jobs, through the plug-in as iikoFront creates it, with the worker's own 30 s timer; one plug-in at a time.
/// </summary>
public class PluginTests
{
    [Fact]
    public void Start_ReadsSettingsLogsAndTicksUntilDisposed()
    {
        using var scene = new Scene();
        var order = scene.Front.AddDeliveryOrder("Сайт", "Наличные", false);
        Assert.True(Scene.Until(() => scene.Md(order) != null));

        // After Dispose, no further tick is expected. The service cancels the order, yet the front
        // order must still not be cancelled after a wait of 35, which is longer than one 30 s
        // timer period.
        scene.Plugin.Dispose();
        scene.Move(order, StatusOrder.Cancelled, reason: "Нет курьеров");
        Assert.False(Scene.Until(() => order.DeliveryStatus == DeliveryStatus.Cancelled, 35));
        Assert.Contains($"[MasterDelivery] Id - \"{scene.Md(order).Id}\"", Scene.Log());
    }

    [Fact]
    public void NewOrders_GoWithPlaceAndPayment_UnlessUnlistedCancelledOrWithoutPlace()
    {
        // Only "Сайт" and "Телефон" are listed as delivery sources, so the "Агрегатор" order is
        // expected never to reach the service.
        using var scene = new Scene("[\"Сайт\", \"Телефон\"]");
        var online = scene.Front.AddDeliveryOrder("Сайт", "Visa", true);
        var cash = scene.Front.AddDeliveryOrder("Телефон", "Наличные", false);
        var unlisted = scene.Front.AddDeliveryOrder("Агрегатор", "Наличные", false);
        var cancelled = scene.Front.AddDeliveryOrder("Сайт", "Наличные", false);
        // This order is cancelled at the front right after it is taken in, and it is expected not
        // to be sent.
        scene.Front.CancelAtFront(cancelled, "Ошибка оператора");
        Assert.True(Scene.Until(() => scene.Md(online) != null && scene.Md(cash) != null));
        Assert.Equal(PaymentMethod.CreditCardOnline, scene.Md(online).Order.Delivery.PaymentMethod);
        Assert.Equal(PaymentMethod.Cash, scene.Md(cash).Order.Delivery.PaymentMethod);
        // 700 traces AddDeliveryOrder's fixed items through ResultSum: one Пицца at 500 plus two
        // Кола at 100 each.
        Assert.Equal(700, scene.Md(cash).Order.Sum);

        // A new department id makes the place lookup fail for the next order. That order is
        // expected to be flagged on the front with the problem text instead of being sent.
        scene.Front.Restaurant.DepartmentId = Guid.NewGuid();
        var withoutPlace = scene.Front.AddDeliveryOrder("Сайт", "Наличные", false);
        Assert.True(Scene.Until(() => withoutPlace.Problem == "Не удалось получить ID ресторана в Master Delivery"));
        Assert.Null(scene.Md(unlisted));
        Assert.Null(scene.Md(cancelled));
    }

    [Fact]
    public void Courier_PrintsOnAcceptOrReceiving_SendsOnReceived_ClosesOnDelivered()
    {
        using var scene = new Scene();
        var order = scene.Front.AddDeliveryOrder("Сайт", "Наличные", false);
        var receiving = scene.Front.AddDeliveryOrder("Сайт", "Наличные", false);
        Assert.True(Scene.Until(() => scene.Md(order) != null && scene.Md(receiving) != null));

        // Both an accepted order and a receiving order are expected to get their items printed.
        // The accepted one is also expected to get a confirm time.
        scene.Move(order, StatusOrder.CourierAccepted, "Пётр");
        scene.Move(receiving, StatusOrder.Receiving, "Павел");
        Assert.True(Scene.Until(() => order.ConfirmTime != null && order.Items.All(q => q.PrintTime != null) &&
                                      receiving.Items.All(q => q.PrintTime != null)));

        // In the stub front, Waiting to OnWay only works after PrepareDeliveryForSending has moved
        // the order out of New. The courier is expected to be the front's own courier-role user
        // "Иван", not the name given on the service side.
        scene.Move(order, StatusOrder.CourierReceived);
        Assert.True(Scene.Until(() => order.DeliveryStatus == DeliveryStatus.OnWay));
        Assert.Equal("Иван", order.Courier.Name);

        // In the stub, SetDeliveryDelivered only succeeds from OnWay, so this step depends on the
        // previous one having completed.
        scene.Move(order, StatusOrder.Delivered);
        Assert.True(Scene.Until(() => order.DeliveryStatus == DeliveryStatus.Delivered && order.ActualDeliverTime != null));
    }

    [Fact]
    public void CancelFromMasterDelivery_WritesOffPrintedItems_FlagsPaidOrder()
    {
        using var scene = new Scene();
        var printed = scene.Front.AddDeliveryOrder("Сайт", "Наличные", false);
        var paid = scene.Front.AddDeliveryOrder("Сайт", "Visa", true);
        Assert.True(Scene.Until(() => scene.Md(printed) != null && scene.Md(paid) != null));
        scene.Move(printed, StatusOrder.CourierAccepted, "Пётр");
        scene.Move(paid, StatusOrder.Cancelled, reason: "Клиент не отвечает");
        Assert.True(Scene.Until(() => printed.Items.All(q => q.PrintTime != null) && paid.DeliveryStatus == DeliveryStatus.Cancelled));
        // A paid order cancelled by the service is expected to be cancelled at the front and
        // flagged with the reason after a fixed prefix.
        Assert.Equal("ЗАКАЗ ОТМЕНЕН: Клиент не отвечает", paid.Problem);

        // Printing does not change the front status, so this order is still New, which the stub's
        // CancelNewDelivery requires. Its printed items are expected to be written off, the reason
        // is expected to become the cancel comment with no problem set, and DeliveryReject is
        // expected to be sent back.
        scene.Move(printed, StatusOrder.CancelRestaurantConfirmed, reason: "Нет продуктов");
        Assert.True(Scene.Until(() => printed.DeliveryStatus == DeliveryStatus.Cancelled));
        Assert.True(printed.Items.All(q => q.Deleted));
        Assert.Equal("Нет продуктов", printed.CancelComment);
        Assert.Null(printed.Problem);
        Assert.Equal(CancelCode.DeliveryReject, scene.Md(printed).CancelCode);
    }

    [Fact]
    public void CancelAtFront_TellsMasterDeliveryWithTheComment()
    {
        using var scene = new Scene();
        var order = scene.Front.AddDeliveryOrder("Сайт", "Наличные", false);
        Assert.True(Scene.Until(() => scene.Md(order) != null));

        // The front cancellation is expected to reach the service's cancel route with the same
        // comment and the DeliveryReject code.
        scene.Front.CancelAtFront(order, "Клиент передумал");
        Assert.True(Scene.Until(() => scene.Md(order).CancelComment == "Клиент передумал"));
        Assert.Equal(CancelCode.DeliveryReject, scene.Md(order).CancelCode);
    }

    [Fact]
    public void Problems_FlagTheOrder_AndAMissingOrderIsDropped()
    {
        using var scene = new Scene();
        var cancelCalled = scene.Front.AddDeliveryOrder("Сайт", "Наличные", false);
        var paymentError = scene.Front.AddDeliveryOrder("Сайт", "Visa", true);
        var failing = scene.Front.AddDeliveryOrder("Сайт", "Наличные", false);
        var missing = scene.Front.AddDeliveryOrder("Сайт", "Наличные", false);
        Assert.True(Scene.Until(() => scene.Md(missing) != null && scene.Md(failing) != null));

        // CancelCalled and PaymentError are expected to flag the front order with the service's
        // reason as its problem text.
        scene.Move(cancelCalled, StatusOrder.CancelCalled, reason: "Адрес вне зоны");
        scene.Move(paymentError, StatusOrder.PaymentError, reason: "Платеж отклонен");
        scene.Move(failing, StatusOrder.CourierAccepted);
        // Removing the order from the front makes the stub's GetDeliveryOrderById throw
        // EntityNotFoundException for it.
        scene.Front.Orders.TryRemove(missing.Id, out _);
        Assert.True(Scene.Until(() => cancelCalled.Problem == "Адрес вне зоны" && paymentError.Problem == "Платеж отклонен" &&
                                      failing.Problem?.Contains("404") == true));

        // The wait spans another 30 s period. Split yields one more piece than there are matches,
        // so a single element after Skip(1) means the missing order was logged exactly once, not
        // once per tick.
        Thread.Sleep(TimeSpan.FromSeconds(31));
        Assert.Single(Scene.Log().Split($"Не удалось зайти заказ - [\"{missing.Id}\"]").Skip(1));
    }

    [Fact]
    public void SettingsReload_ChangesSourcesAndPaymentTypesAtOnce()
    {
        // Only "Сайт" is listed at first, so the paid "Телефон" order is held back from the
        // service.
        using var scene = new Scene("[\"Сайт\"]");
        var listed = scene.Front.AddDeliveryOrder("Сайт", "Наличные", false);
        var unlisted = scene.Front.AddDeliveryOrder("Телефон", "Наличные", true);
        Assert.True(Scene.Until(() => scene.Md(listed) != null));
        Assert.Null(scene.Md(unlisted));

        // The new settings list both sources and make "Наличные" a card payment type. The
        // held-back order is then expected to go as CreditCardOnline, so both changes take effect
        // without a restart.
        scene.WriteSettings("[\"Сайт\", \"Телефон\"]", "Наличные");
        Assert.True(Scene.Until(() => scene.Md(unlisted) != null));
        Assert.Equal(PaymentMethod.CreditCardOnline, scene.Md(unlisted).Order.Delivery.PaymentMethod);
    }
}

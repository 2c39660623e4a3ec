namespace Client.MasterDelivery.Enums
{
    /// <summary>
    /// Статус заказа в MasterDelivery
    /// </summary>
    public enum StatusOrder
    {
        Created,
        Confirmed,
        CookingStarted,
        AwaitingPreparation,
        Prepared,
        CourierAccepted,
        CourierArrived,
        Receiving,
        CourierReceived,
        DeliveryInProgress,
        OnHold,
        CancelCalled,
        Delivered,
        Cancelled,
        CancelDeliveryConfirmed,
        CancelDeliveryCalled,
        CancelCookingCalled,
        CancelRestaurantConfirmed,
        PaymentError
    }

    /// <summary>
    /// Способ оплаты заказа
    /// </summary>
    public enum PaymentMethod
    {
        Cash,
        CreditCardOnline
    }

    /// <summary>
    /// Код причины отмены заказа
    /// </summary>
    public enum CancelCode
    {
        DeliveryReject
    }
}

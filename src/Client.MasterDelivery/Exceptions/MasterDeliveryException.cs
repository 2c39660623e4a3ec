using System;

namespace Client.MasterDelivery.Exceptions
{
    /// <summary>
    /// Ошибка, которой ответил сервис MasterDelivery
    /// </summary>
    public class MasterDeliveryException : Exception
    {
        public MasterDeliveryException(string message) : base(message)
        {
        }
    }
}

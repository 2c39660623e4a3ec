using System;
using System.Reactive.Disposables;

namespace Plugin.Sdk.Extensions
{
    /// <summary>
    /// Расширение освобождаемых объектов
    /// </summary>
    public static class DisposableExtension
    {
        /// <summary>
        /// Добавляет объект в группу, освобождаемую вместе
        /// </summary>
        public static T DisposeWith<T>(this T disposable, CompositeDisposable composite) where T : IDisposable
        {
            composite.Add(disposable);
            return disposable;
        }
    }
}

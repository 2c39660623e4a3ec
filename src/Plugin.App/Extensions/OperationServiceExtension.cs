/*
 * Adds helpers to IOperationService that read the host restaurant's department id and look up a
 * courier user and a delivery cancel cause. Both lookups run through the passed IAppCache under
 * fixed keys with a two-hour lifetime, so repeated calls within that window reuse the first result
 * instead of querying users, roles or causes again.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using LazyCache;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Security;

namespace Plugin.App.Extensions
{
    /// <summary>
    /// Расширение операционного сервиса
    /// </summary>
    public static class OperationServiceExtension
    {
        /// <summary>
        /// возвращает ID отдела
        /// </summary>
        /// <param name="operationService"></param>
        public static string GetDepartmentId(this IOperationService operationService)
        {
            return operationService.GetHostRestaurant().DepartmentId.ToString();
        }

        /// <summary>
        /// Возвращает курьера
        /// </summary>
        /// <param name="operationService"></param>
        /// <param name="cache"></param>
        public static IUser GetCourier(this IOperationService operationService, IAppCache cache)
        {
            const string roleName = "Курьер";

            return cache.GetOrAdd("Courier", () =>
            {
                foreach (var user in operationService.GetUsers()
                             .Where(q => q.Type == UserType.User)
                             .ToList())
                {
                    // Regex.Escape makes the role name literal, so this is a case-insensitive
                    // substring test; a role named "Старший курьер" would also match.
                    var userRole = operationService.GetUserRoles(user)
                        .FirstOrDefault(q => Regex.IsMatch(
                            q.Name,
                            Regex.Escape(roleName),
                            RegexOptions.IgnoreCase));

                    if (userRole != null)
                    {
                        // The first qualifying user in the order GetUsers returns wins.
                        return user;
                    }
                }

                // Reached only when no user of type User has a matching role, so the exception
                // reaches the caller.
                throw new ArgumentException($"Не удалось найти пользоателя с ролью [{roleName}]");
            }, TimeSpan.FromHours(2));
        }
        
        /// <summary>
        /// Получает причину отмены
        /// </summary>
        /// <param name="operationService"></param>
        /// <param name="cache"></param>
        public static IDeliveryCancelCause GetCancelCause(this IOperationService operationService, IAppCache cache)
        {
            return cache.GetOrAdd("CancelCause", () =>
            {
                var causes = operationService.GetDeliveryCancelCauses().ToList();

                // A single cause is returned whatever its name.
                if (causes.Count == 1)
                {
                    return causes.FirstOrDefault();
                }

                // Prefers a cause whose name contains "Другое", then one containing the second
                // phrase, otherwise null.
                return causes.FirstOrDefault(q => q.Name.ToLower().Contains("Другое".ToLower()))
                       ?? causes.FirstOrDefault(q =>
                           q.Name.ToLower().Contains("Удаление данных в ресторане".ToLower()));
            }, TimeSpan.FromHours(2));
        }
    }
}

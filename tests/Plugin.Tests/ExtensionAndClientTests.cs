using Client.MasterDelivery;
using Client.MasterDelivery.Exceptions;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Xunit;

namespace Plugin.Tests;

public class ExtensionAndClientTests
{
    private readonly Front _front = Front.Sample(Guid.NewGuid());

    /// <summary>
    /// Each call gets a new memory cache. This way, a value the extension cached on an earlier call
    /// cannot hide a change the test has just made to the front.
    /// </summary>
    private static IAppCache NewCache() => new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));

    [Fact]
    public void Courier_IsTheUserWithTheCourierRole_ElseArgumentException()
    {
        // The system user is put first and also has the courier role. Expecting "Иван" therefore
        // shows that users of type System are passed over, not merely that the first courier found
        // wins.
        _front.Users.Insert(0, new User { Name = "Система", Type = UserType.System, Roles = { new Role { Name = "Курьер" } } });
        Assert.Equal("Иван", _front.GetCourier(NewCache()).Name);

        // With "Иван" gone, the only user left with the courier role is of type System, and that
        // case is expected to throw.
        _front.Users.RemoveAll(q => q.Name == "Иван");
        Assert.Throws<ArgumentException>(() => _front.GetCourier(NewCache()));
    }

    [Fact]
    public void CancelCause_IsTheOnlyOne_ElseOther_ElseDataRemoval()
    {
        // The sample has "Клиент отказался" and "Другое"; with two causes, the one named "Другое"
        // is expected.
        Assert.Equal("Другое", _front.GetCancelCause(NewCache()).Name);

        // Once no cause is named "Другое", the one named for data removal is expected rather than
        // the first in the list.
        _front.CancelCauses[1].Name = "Удаление данных в ресторане";
        Assert.Equal("Удаление данных в ресторане", _front.GetCancelCause(NewCache()).Name);

        // With a single cause left, that cause is expected whatever its name.
        _front.CancelCauses.RemoveAt(1);
        Assert.Equal("Клиент отказался", _front.GetCancelCause(NewCache()).Name);
    }

    [Fact]
    public void DepartmentId_IsTheRestaurants() =>
        Assert.Equal(_front.Restaurant.DepartmentId.ToString(), _front.GetDepartmentId());

    [Fact]
    public void Client_UnknownDepartmentIsNull_ErrorAnswerThrows()
    {
        using var server = Scene.StartServer(Guid.NewGuid());
        var client = new MasterDeliveryClient(server.Urls.First());

        Assert.Null(client.GetPlaceId(Guid.NewGuid().ToString()));
        Assert.Throws<MasterDeliveryException>(() => client.CheckOrderStatus(Guid.NewGuid()));
    }
}

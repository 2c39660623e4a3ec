// Stand-in of the MasterDelivery service: holds its orders in memory and answers the plug-in's client;
// its control (GET /orders, POST /orders/{id}/status) plays the service's side.
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;

namespace MasterDelivery.Server;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        var app = builder.Build();
        var places = app.Configuration.GetSection("Places");
        var orders = new ConcurrentDictionary<Guid, ServerOrder>();

        app.MapGet("/places", (string departmentId) =>
            places[departmentId] is { } place ? Results.Ok(new { id = Guid.Parse(place) }) : Results.NotFound());
        app.MapPost("/orders", (OrderRequest order) =>
        {
            var stored = new ServerOrder { Order = order };
            orders[stored.Id] = stored;
            return new { id = stored.Id };
        });
        app.MapGet("/orders", () => orders.Values.OrderBy(q => q.Created));
        app.MapGet("/orders/{id:guid}", (Guid id) => orders.TryGetValue(id, out var order) ? Results.Ok(order) : Results.NotFound());
        app.MapGet("/orders/{id:guid}/courier", (Guid id) =>
            orders.TryGetValue(id, out var order) && order.Courier != null ? Results.Ok(order.Courier) : Results.NotFound());
        app.MapPost("/orders/{id:guid}/cancel", (Guid id, CancelRequest cancel) =>
        {
            if (!orders.TryGetValue(id, out var order))
                return Results.NotFound();
            var accepted = order.Status != StatusOrder.Delivered;
            if (accepted)
                (order.Status, order.CancelCode, order.CancelComment) = (StatusOrder.Cancelled, cancel.Code, cancel.Comment);
            return Results.Ok(new { accepted });
        });
        app.MapPost("/orders/{id:guid}/status", (Guid id, StatusChange change) =>
        {
            if (!orders.TryGetValue(id, out var order))
                return Results.NotFound();
            order.Status = change.Status;
            if (change.CourierName != null)
                order.Courier = new CourierInfo
                {
                    CourierId = order.Courier?.CourierId ?? Guid.NewGuid(),
                    CourierName = change.CourierName,
                    PhoneNumber = change.Phone
                };
            order.CancelReason = change.CancelReason ?? order.CancelReason;
            return Results.Ok(order);
        });
        return app;
    }
}

public class ServerOrder
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTime Created { get; init; } = DateTime.Now;
    public OrderRequest Order { get; init; }
    public StatusOrder Status { get; set; } = StatusOrder.Confirmed;
    public CourierInfo Courier { get; set; }
    public string CancelReason { get; set; }
    public CancelCode? CancelCode { get; set; }
    public string CancelComment { get; set; }
}

public record CancelRequest(CancelCode Code, string Comment);

public record StatusChange(StatusOrder Status, string CourierName, string Phone, string CancelReason);

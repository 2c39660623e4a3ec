// Example host: does iikoFront's part with the in-memory front of stubs/Resto.Front.Api, loads the MasterDelivery
// plug-in as iikoFront would and plays the front's operator from typed commands.
using Plugin.App;
using Resto.Front.Api;

// The department that the MasterDelivery stand-in's appsettings.json knows.
var front = Front.Sample(Guid.Parse("6f1c5a8e-2b7d-4c3a-9e41-0d5b8f2a7c19"));
PluginContext.Operations = front;
PluginContext.Notifications = front;
using var plugin = new MasterDeliveryPlugin();
const string help = "Commands: add <origin> <payment type> [paid] | cancel <number> <comment> | list | quit";
Console.WriteLine(help);
Console.WriteLine("Payment types: " + string.Join(", ", front.PaymentTypes.Select(q => q.Name)));
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var order = words.Length > 1 && int.TryParse(words[1], out var number)
        ? front.Orders.Values.FirstOrDefault(q => q.Number == number)
        : null;
    switch (words.FirstOrDefault())
    {
        case "add" when words.Length >= 3 && front.PaymentTypes.Any(q => q.Name == words[2]):
            Console.WriteLine($"Order #{front.AddDeliveryOrder(words[1], words[2], words.Length > 3 && words[3] == "paid").Number} taken in");
            break;
        case "cancel" when order != null:
            try
            {
                front.CancelAtFront(order, string.Join(' ', words.Skip(2)));
                Console.WriteLine($"Order #{order.Number} cancelled");
            }
            catch (InvalidOperationException exception)
            {
                Console.WriteLine(exception.Message);
            }
            break;
        case "list":
            foreach (var o in front.Orders.Values.OrderBy(q => q.Number))
                Console.WriteLine($"#{o.Number} {o.OriginName} {o.DeliveryStatus} courier: {o.Courier?.Name ?? "-"} " +
                                  $"problem: {o.Problem ?? "-"} items: " + string.Join(", ", o.Items.Select(q =>
                                      $"{q.Name} {(q.Deleted ? "deleted" : q.PrintTime != null ? "printed" : "not printed")}")));
            break;
        default:
            Console.WriteLine("Unknown command, order number or payment type. " + help);
            break;
    }
}

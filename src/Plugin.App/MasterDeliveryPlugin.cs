/*
 * Runs when iikoFront creates the plugin. It builds the log, the JSON settings, the in-memory
 * order stack and the worker, and ties their lifetimes together so that Dispose releases them as
 * one group.
 */
using System.IO;
using System.Reactive.Disposables;
using Client.MasterDelivery;
using Client.MasterDelivery.Models;
using LazyCache;
using Plugin.App.Services;
using Plugin.App.Workers;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App
{
    /// <summary>
    /// Плагин MasterDelivery, который создает iikoFront
    /// </summary>
    public sealed class MasterDeliveryPlugin : IFrontPlugin
    {
        private readonly CompositeDisposable _disposable;

        public MasterDeliveryPlugin()
        {
            // The plugin assembly's folder holds both the logs and MasterDelivery.json.
            var folder = Path.GetDirectoryName(typeof(MasterDeliveryPlugin).Assembly.Location);
            // Serilog rolls the file daily and inserts the date after the hyphen in the name.
            var logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(folder, "logs", "MasterDelivery-.log"), rollingInterval: RollingInterval.Day)
                .CreateLogger();
            var configurationService =
                new BaseConfigurationService<MasterDeliveryConfig>(Path.Combine(folder, "MasterDelivery.json"));
            var operations = PluginContext.Operations;
            // Credentials are fetched once and shared by the stack service and the worker for
            // submitting changes.
            var credentials = operations.GetCredentials();
            var orderStackService = new MDOrderStackService(operations, credentials,
                PluginContext.Notifications.DeliveryOrderCreated);
            // Url is read once here, so later edits to the file do not change the client's
            // address. Get throws if the file is missing or invalid, which fails plugin start.
            var worker = new MasterDeliveryOrderWorker(logger,
                new MasterDeliveryClient(configurationService.Get().Url), new CachingService(), orderStackService,
                operations, credentials, configurationService);
            // The logger is in the group too, so it is closed with the rest.
            _disposable = new CompositeDisposable(worker, orderStackService, configurationService, logger);
            logger.Information("Плагин MasterDelivery запущен");
        }

        public void Dispose()
        {
            _disposable.Dispose();
        }
    }
}

/*
 * Plugin entry point: the constructor registers the payment processor, looks up its active payment
 * type, discovers gift flows by reflection, loads configuration, and starts the waiter connector
 * and the cloud service. Shared objects are exposed through static properties for the rest of the
 * plugin. Dispose stops everything that was started.
 */
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.SyveTor;
using Resto.Front.Api.SyveTor.GiftsFlow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Resto.Front.Api.SyveTor
{
    [PluginLicenseModuleId(21016818)]
    public class SyveTorPlugin : IFrontPlugin
    {
        /// <summary>
        /// A stack, so Dispose releases services in reverse start order: cloud service, then waiter
        /// connector, then configuration.
        /// </summary>
        private readonly Stack<IDisposable> _subscriptions = new Stack<IDisposable>();
        public static Resto.Front.Api.Data.Payments.IPaymentType Payment { get; private set; }
        public static CloudService CloudService { get; private set; }

        public static Dictionary<string, IGiftFlow> FlowProcessors { get; private set; }

        public SyveTorPlugin()
        {
            SyveTorPaymentProcessor provider = new SyveTorPaymentProcessor();
            try
            {
                // A registration failure is only logged; the payment type lookup below decides
                // whether startup continues.
                PluginContext.Operations.RegisterPaymentSystem(provider);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("SyveTor payment type is not registered: " + e.Message);
            }
            Payment = PluginContext.Operations.GetActivePaymentTypes(provider).FirstOrDefault();
            if (Payment == null)
            {
                PluginContext.Operations.AddErrorMessage(StringsI18N.LPPaymentNotRegistred, "SyveTor");
                PluginContext.Log.Error("SyveTor payment type is not registered!");
                // Throwing here aborts plugin startup before any flow or service is created.
                throw new InvalidOperationException(StringsI18N.LPPaymentNotRegistred);
            }
            FlowProcessors = new Dictionary<string, IGiftFlow>();
            var assembly = Assembly.GetExecutingAssembly();

            // The second condition excludes IGiftFlow itself, which IsAssignableFrom accepts but
            // whose GetInterfaces does not list IGiftFlow.
            var types = (from type in assembly.GetTypes()
                         where typeof(IGiftFlow).IsAssignableFrom(type) && type.GetInterfaces().Contains(typeof(IGiftFlow))
                         select type).ToList();

            foreach (var type in types)
            {
                var instance = (IGiftFlow)Activator.CreateInstance(type);
                // Two flows returning the same GetFlowType value make Add throw, which stops
                // startup.
                FlowProcessors.Add(instance.GetFlowType(), instance);
            }
            var configuration = new ConfigurationService();
            _subscriptions.Push(configuration);
            // A configuration that fails to load only shows a message; startup continues.
            if (!configuration.LoadConfiguration())
                PluginContext.Operations.AddErrorMessage(StringsI18N.NoConfiguration, "SyveTor");

            PluginContext.Log.Info("Supported gifts flows: " + $"{string.Join(", ", FlowProcessors.Keys)}");
            PluginContext.Log.Info("Current selected gifts flow: " + Properties.Settings.Default.Flow);

            var waiter = new IikoWaiterConnector();
            _subscriptions.Push(waiter);
            waiter.Run();

            CloudService = new CloudService();
            _subscriptions.Push(CloudService);
            CloudService.Run();
            PluginContext.Operations.AddNotificationMessage(StringsI18N.PluginStarted, "SyveTor");
        }
        public void Dispose()
        {
            // A stack enumerates newest first, which gives the reverse start order.
            foreach (var subscription in _subscriptions)
                subscription.Dispose();
            _subscriptions.Clear();
        }
    }
}

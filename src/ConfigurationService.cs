/*
 * Pulls the remote configuration for this restaurant and copies it into the persisted application
 * settings. The identifier is the host restaurant's name, read once in the constructor, and it is
 * sent through a single requester shared by every instance. LoadConfiguration returns true only
 * when a reply arrived, was accepted and carried a Config; it then overwrites the settings field
 * by field and saves them. Dispose does nothing.
 */
using Resto.Front.Api.SyveTor.Data;
using Newtonsoft.Json;
using Resto.Front.Api.SyveTor.Properties;

namespace Resto.Front.Api.SyveTor
{
    public class ConfigurationService : System.IDisposable
    {
        /// <summary>
        /// Shared by all instances and created at type initialization, so its URL and timeout come
        /// from the settings as they were at that moment.
        /// </summary>
        private static readonly ConfigurationRequester _ConfigurationRequester = new ConfigurationRequester();

        private readonly string Identifier;
        
        public ConfigurationService()
        {
            // The host restaurant's name is what gets posted as the identifier.
            Identifier = PluginContext.Operations.GetHostRestaurant().Name;

            PluginContext.Log.Info("--------------------------------------------------------------------------------------");
            PluginContext.Log.Info($"---- Uniquie identifier: {Identifier}");
            PluginContext.Log.Info("--------------------------------------------------------------------------------------");
        }
        
        public void Dispose()
        {
        }

        public bool LoadConfiguration()
        {
            var config = GetConfiguration();
            if (config != null)
            {
                PluginContext.Log.Info("New configuration available. Saving and refreshing current application settings");
                SaveAndRefreshConfig(config);
                return true;
            }
            else
            {
                PluginContext.Log.Info("Configuration is not available");
                return false;
            }
        }

        private Configuration GetConfiguration()
        {
            var data = _ConfigurationRequester.SendConfigurationRequest(Identifier);
            // Accepted must be exactly true; any other value is handled the same as receiving no
            // reply.
            if (data != null && data.Accepted == true && data.Config != null)
            {
                return data.Config;
            }
            return null;
        }

        private void SaveAndRefreshConfig(Configuration configuration)
        {
            // List settings are replaced, not merged: a null or empty list in the reply clears the
            // stored list, so old gift codes never survive a refresh.
            if (configuration.GiftCodes != null && configuration.GiftCodes.Count > 0)
            {
                Settings.Default.GiftCode.Clear();
                configuration.GiftCodes.ForEach(a => Settings.Default.GiftCode.Add(a));
            }
            else
            {
                Settings.Default.GiftCode.Clear();
            }

            if (configuration.RestrictedPaymentIds != null && configuration.RestrictedPaymentIds.Count > 0)
            {
                Settings.Default.RestrictedPaymentIds.Clear();
                configuration.RestrictedPaymentIds.ForEach(a => Settings.Default.RestrictedPaymentIds.Add(a));
            }
            else
            {
                Settings.Default.RestrictedPaymentIds.Clear();
            }

            // Scalar settings work differently: a null, empty or out-of-range value keeps the
            // currently stored value instead of clearing it.
            if (!string.IsNullOrEmpty(configuration.ApiUrl))
            {
                Settings.Default.BaseUrl = configuration.ApiUrl;
            }

            if (!string.IsNullOrEmpty(configuration.ApiVersion))
            {
                Settings.Default.Version = configuration.ApiVersion;
            }

            // Negative amounts are ignored and zero is accepted; the cast to decimal runs only
            // after the null check.
            if (configuration.MinCashPayment != null && configuration.MinCashPayment >= 0)
            {
                Settings.Default.MinCashPayment = (decimal) configuration.MinCashPayment;
            }

            if (configuration.GiftPrice != null && configuration.GiftPrice >= 0)
            {
                Settings.Default.GiftPrice = (decimal)configuration.GiftPrice;
            }

            if (configuration.GiftMinSum != null && configuration.GiftMinSum >= 0)
            {
                Settings.Default.GiftMinSum = (decimal)configuration.GiftMinSum;
            }

            if (!string.IsNullOrEmpty(configuration.Language))
            {
                Settings.Default.Language = configuration.Language;
            }

            if (!string.IsNullOrEmpty(configuration.EstablishmentId))
            {
                // Parsed with int.Parse, which throws on text that is not an integer; nothing here
                // catches it, so it propagates out of LoadConfiguration.
                Settings.Default.EstablismentId = int.Parse(configuration.EstablishmentId);
            }

            if (!string.IsNullOrEmpty(configuration.TerminalId))
            {
                Settings.Default.TerminalNumber = configuration.TerminalId;
            }

            if (!string.IsNullOrEmpty(configuration.Password))
            {
                Settings.Default.APIKey = configuration.Password;
            }

            if (!string.IsNullOrEmpty(configuration.DiscountId))
            {
                Settings.Default.DiscountId = configuration.DiscountId;
            }

            // Timeout must be strictly positive, unlike the amounts; the shared requester already
            // exists, so only a requester constructed later uses the new value.
            if (configuration.Timeout != null && configuration.Timeout > 0)
            {
                Settings.Default.Timeout = (int)configuration.Timeout;
            }

            if (configuration.MaxPointsPercent != null && configuration.MaxPointsPercent >= 0)
            {
                Settings.Default.MaxPWPPercent = (decimal)configuration.MaxPointsPercent;
            }

            if (!string.IsNullOrEmpty(configuration.Flow))
            {
                Settings.Default.Flow = configuration.Flow;
            }

            // Unlike the other scalars, this flag is always overwritten: a missing or false value
            // resets it to false.
            if (configuration.PayForRequiredModifiers == true)
            {
                Settings.Default.PayForReqModifiers = true;
            }
            else
            {
                Settings.Default.PayForReqModifiers = false;
            }

            // Save persists the changed values and Reload then re-reads them, so the in-memory
            // settings match what was stored.
            Settings.Default.Save();
            Settings.Default.Reload();
        }

    }
}

/*
 * Ties vPilot events to the relay. Initialize loads Config, and only a valid config leads to
 * creating the rate limiter and attaching the event handlers. Private messages and SELCAL alerts,
 * each if enabled, pass through one shared RateLimiter before being forwarded with the CID to
 * ApiClient. Connect and disconnect events only track the callsign for log and debug output.
 */
using System;
using RossCarlson.Vatsim.Vpilot.Plugins;
using RossCarlson.Vatsim.Vpilot.Plugins.Events;

namespace vPilot_PrineZa
{
    public class Plugin : IPlugin
    {
        private IBroker vPilot;
        private Config config;
        private RateLimiter rateLimiter;
        /// <summary>
        /// Set on connect and cleared on disconnect; it is read here only for log and debug text.
        /// </summary>
        private string connectedCallsign;

        public string Name { get; } = "PrineZa";

        public void Initialize(IBroker broker)
        {
            vPilot = broker;
            Logger.Clear();

            try
            {
                Logger.Info("Plugin initializing");

                config = new Config();
                config.Load();

                // Returning here leaves rateLimiter null and no handlers attached, so the handlers
                // below never run without a valid config and limiter.
                if (!config.IsValid)
                {
                    Logger.Error($"Config invalid: {config.ErrorMessage}");
                    SendDebug(config.ErrorMessage);
                    return;
                }

                // Both event types share this one limiter: at most 10 notifications of either kind
                // within any 60-second span.
                rateLimiter = new RateLimiter(10, TimeSpan.FromSeconds(60));

                // Removing the handlers before adding them keeps a repeated Initialize from
                // attaching each one a second time.
                vPilot.NetworkConnected -= OnNetworkConnected;
                vPilot.NetworkDisconnected -= OnNetworkDisconnected;
                vPilot.PrivateMessageReceived -= OnPrivateMessageReceived;
                vPilot.SelcalAlertReceived -= OnSelcalAlertReceived;

                vPilot.NetworkConnected += OnNetworkConnected;
                vPilot.NetworkDisconnected += OnNetworkDisconnected;

                if (config.PrivateMessagesEnabled)
                {
                    vPilot.PrivateMessageReceived += OnPrivateMessageReceived;
                }

                if (config.SelcalEnabled)
                {
                    vPilot.SelcalAlertReceived += OnSelcalAlertReceived;
                }

                Logger.Info($"Plugin loaded for CID {config.CID} (PM={config.PrivateMessagesEnabled}, SELCAL={config.SelcalEnabled})");
                SendDebug($"PrineZa plugin loaded for CID {config.CID}");
            }
            catch (Exception ex)
            {
                // Failures after the config check are only logged; nothing is posted to the vPilot
                // debug output.
                Logger.Error($"Plugin failed to initialize: {ex}");
            }
        }

        private void OnNetworkConnected(object sender, NetworkConnectedEventArgs e)
        {
            connectedCallsign = e.Callsign;
            Logger.Info($"Connected as {connectedCallsign}");
            SendDebug($"PrineZa: Connected as {connectedCallsign}");
        }

        private void OnNetworkDisconnected(object sender, EventArgs e)
        {
            connectedCallsign = null;
            Logger.Info("Disconnected");
            SendDebug("PrineZa: Disconnected");
        }

        private void OnPrivateMessageReceived(object sender, PrivateMessageReceivedEventArgs e)
        {
            Logger.Info($"Private message from {e.From}: {e.Message}");

            if (!rateLimiter.TryAcquire())
            {
                Logger.Info("Rate limit exceeded, skipping notification");
                SendDebug("PrineZa: Rate limit exceeded, skipping notification");
                return;
            }

            // The call is not awaited, so this handler returns before the POST completes.
            ApiClient.RelayNotification(config.CID, e.From, e.Message, "private_message");
        }

        private void OnSelcalAlertReceived(object sender, SelcalAlertReceivedEventArgs e)
        {
            Logger.Info($"SELCAL alert from {e.From}");

            if (!rateLimiter.TryAcquire())
            {
                Logger.Info("Rate limit exceeded, skipping notification");
                SendDebug("PrineZa: Rate limit exceeded, skipping notification");
                return;
            }

            // The alert carries no text of its own, so a fixed message is sent with the type
            // "selcal".
            ApiClient.RelayNotification(config.CID, e.From, "SELCAL Alert", "selcal");
        }

        private void SendDebug(string text)
        {
            vPilot.PostDebugMessage(text);
        }
    }
}

// Stand-in for vPilot's plugin SDK: only the members that the plugin uses, written from its callers.
using System;
using RossCarlson.Vatsim.Vpilot.Plugins.Events;

namespace RossCarlson.Vatsim.Vpilot.Plugins
{
    public interface IPlugin
    {
        string Name { get; }

        void Initialize(IBroker broker);
    }

    public interface IBroker
    {
        event EventHandler<NetworkConnectedEventArgs> NetworkConnected;
        event EventHandler NetworkDisconnected;
        event EventHandler<PrivateMessageReceivedEventArgs> PrivateMessageReceived;
        event EventHandler<SelcalAlertReceivedEventArgs> SelcalAlertReceived;

        void PostDebugMessage(string text);
    }
}

namespace RossCarlson.Vatsim.Vpilot.Plugins.Events
{
    public class NetworkConnectedEventArgs : EventArgs
    {
        public NetworkConnectedEventArgs(string callsign)
        {
            Callsign = callsign;
        }

        public string Callsign { get; }
    }

    public class PrivateMessageReceivedEventArgs : EventArgs
    {
        public PrivateMessageReceivedEventArgs(string from, string message)
        {
            From = from;
            Message = message;
        }

        public string From { get; }
        public string Message { get; }
    }

    public class SelcalAlertReceivedEventArgs : EventArgs
    {
        public SelcalAlertReceivedEventArgs(string from)
        {
            From = from;
        }

        public string From { get; }
    }
}

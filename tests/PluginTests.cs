using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using RossCarlson.Vatsim.Vpilot.Plugins;
using RossCarlson.Vatsim.Vpilot.Plugins.Events;
using vPilot_PrineZa;
using Xunit;

public class PluginTests
{
    private class TestBroker : IBroker
    {
        public readonly List<string> Debug = new List<string>();

        public event EventHandler<NetworkConnectedEventArgs> NetworkConnected;
        public event EventHandler NetworkDisconnected;
        public event EventHandler<PrivateMessageReceivedEventArgs> PrivateMessageReceived;
        public event EventHandler<SelcalAlertReceivedEventArgs> SelcalAlertReceived;

        public void PostDebugMessage(string text)
        {
            Debug.Add(text);
        }

        public bool HasAlertHandlers => PrivateMessageReceived != null || SelcalAlertReceived != null;

        public void Connect(string callsign) => NetworkConnected?.Invoke(this, new NetworkConnectedEventArgs(callsign));

        public void Disconnect() => NetworkDisconnected?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Points HKCU\Software\vPilot Install_Dir at a new folder holding Plugins\vPilot-PrineZa.ini, or
    /// removes the key when ini is null, then initializes a plugin on a test broker.
    /// </summary>
    private static TestBroker Load(string ini)
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\vPilot", false);
        if (ini != null)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "Plugins"));
            File.WriteAllText(Path.Combine(dir, "Plugins", "vPilot-PrineZa.ini"), ini);
            Registry.CurrentUser.CreateSubKey(@"Software\vPilot").SetValue("Install_Dir", dir);
        }

        var broker = new TestBroker();
        new Plugin().Initialize(broker);
        return broker;
    }

    [Fact]
    public void LoadsWithValidCid()
    {
        TestBroker broker = Load("[General]\nCID=123456\n");

        Assert.Equal(new[] { "PrineZa plugin loaded for CID 123456" }, broker.Debug);
        string log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "vPilot-PrineZa.log"));
        Assert.Contains("Plugin loaded for CID 123456", log);
    }

    [Fact]
    public void RefusesInvalidCidWithoutHandlers()
    {
        TestBroker broker = Load("[General]\nCID=abc\n");

        Assert.Equal(new[] { "CID not set or invalid. Edit vPilot-PrineZa.ini in your vPilot Plugins folder." }, broker.Debug);
        Assert.False(broker.HasAlertHandlers);
    }

    [Fact]
    public void RefusesWithoutRegistryKey()
    {
        Assert.Equal(new[] { "Registry key not found. Is vPilot installed correctly?" }, Load(null).Debug);
    }

    [Fact]
    public void PostsConnectionStatus()
    {
        TestBroker broker = Load("[General]\nCID=123456\n");

        broker.Connect("AAL123");
        broker.Disconnect();

        Assert.Equal(new[] { "PrineZa: Connected as AAL123", "PrineZa: Disconnected" }, broker.Debug.GetRange(1, 2));
    }
}

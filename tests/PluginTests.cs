/*
 * Tests the plugin end to end against a fake broker and an in-process HTTP relay. The static
 * constructor starts a loopback HttpListener, points NOTIFY_RELAY_URL at it, and queues each
 * request's X-API-KEY header and parsed JSON body in posts, which TakePost drains. Each test calls
 * Load to write an ini, set the vPilot registry key and initialize a Plugin on a TestBroker. It
 * then raises events through the broker's helpers and checks the debug messages the broker
 * collected and the posts that reached the relay. Because posts is shared by every test, the
 * posting tests take what they caused, and some then wait briefly to show nothing more arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using RossCarlson.Vatsim.Vpilot.Plugins;
using RossCarlson.Vatsim.Vpilot.Plugins.Events;
using vPilot_PrineZa;
using Xunit;

public class PluginTests
{
    /// <summary>
    /// Blocking queue filled by the relay's background loop, so a test can wait for a post that the
    /// plugin sends from another thread.
    /// </summary>
    private static readonly BlockingCollection<(string ApiKey, JObject Body)> posts = new BlockingCollection<(string, JObject)>();

    /// <summary>
    /// ApiClient reads NOTIFY_RELAY_URL once per process, so one relay on a free loopback port serves every test.
    /// </summary>
    static PluginTests()
    {
        // Binding to port 0 lets the OS pick a free port; the probe is stopped at once so the
        // HttpListener below can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Set before any test initializes a plugin, with no trailing slash, unlike the listener
        // prefix.
        Environment.SetEnvironmentVariable("NOTIFY_RELAY_URL", $"http://127.0.0.1:{port}");
        // Runs for the life of the test process; closing the response without setting a status
        // sends the default 200, so the plugin always sees success.
        Task.Run(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                posts.Add((context.Request.Headers["X-API-KEY"], JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd())));
                context.Response.Close();
            }
        });
    }

    private class TestBroker : IBroker
    {
        /// <summary>
        /// Every text passed to PostDebugMessage, in order; index 0 is the load or refusal message
        /// written by Initialize.
        /// </summary>
        public readonly List<string> Debug = new List<string>();

        public event EventHandler<NetworkConnectedEventArgs> NetworkConnected;
        public event EventHandler NetworkDisconnected;
        public event EventHandler<PrivateMessageReceivedEventArgs> PrivateMessageReceived;
        public event EventHandler<SelcalAlertReceivedEventArgs> SelcalAlertReceived;

        public void PostDebugMessage(string text)
        {
            Debug.Add(text);
        }

        /// <summary>
        /// True if the plugin subscribed to either alert event; a refused load is expected to leave
        /// both null.
        /// </summary>
        public bool HasAlertHandlers => PrivateMessageReceived != null || SelcalAlertReceived != null;

        public void Connect(string callsign) => NetworkConnected?.Invoke(this, new NetworkConnectedEventArgs(callsign));

        public void Disconnect() => NetworkDisconnected?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Every private message and SELCAL comes from AAL123, so the tests can check
        /// from_callsign.
        /// </summary>
        public void Pm(string text) => PrivateMessageReceived?.Invoke(this, new PrivateMessageReceivedEventArgs("AAL123", text));

        public void Selcal() => SelcalAlertReceived?.Invoke(this, new SelcalAlertReceivedEventArgs("AAL123"));
    }

    /// <summary>
    /// Points HKCU\Software\vPilot Install_Dir at a new folder holding Plugins\vPilot-PrineZa.ini, or
    /// removes the key when ini is null, then initializes a plugin on a test broker.
    /// </summary>
    private static TestBroker Load(string ini)
    {
        // Passing false means a missing key is not an error, so Load(null) works on a clean
        // machine.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\vPilot", false);
        if (ini != null)
        {
            // A new GUID folder per call keeps one test's ini from being read by another.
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
        // The log sits beside the plugin's DLL, the same place Logger writes it.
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

        // GetRange(1, 2) skips the load message at index 0, so exactly the connect and disconnect
        // messages must follow.
        Assert.Equal(new[] { "PrineZa: Connected as AAL123", "PrineZa: Disconnected" }, broker.Debug.GetRange(1, 2));
    }

    private static JObject TakePost()
    {
        // Waits up to five seconds for the plugin's post, then requires the header to carry
        // Secrets.ApiKey.
        Assert.True(posts.TryTake(out var post, 5000), "nothing was posted");
        Assert.Equal(Secrets.ApiKey, post.ApiKey);
        return post.Body;
    }

    [Fact]
    public void RelaysPrivateMessageAndSelcal()
    {
        TestBroker broker = Load("[General]\nCID=123456\n");

        // Quotes, a backslash and a newline must survive JSON escaping and come back unchanged.
        broker.Pm("say \"hi\" \\ now\nover");
        JObject pm = TakePost();
        broker.Selcal();
        JObject selcal = TakePost();

        // The cid is read as an int, so a quoted string like "123456" would still pass only if it
        // parses.
        Assert.Equal(123456, (int)pm["cid"]);
        Assert.Equal("AAL123", (string)pm["from_callsign"]);
        Assert.Equal("say \"hi\" \\ now\nover", (string)pm["message"]);
        Assert.Equal("private_message", (string)pm["message_type"]);
        Assert.Equal("SELCAL Alert", (string)selcal["message"]);
        Assert.Equal("selcal", (string)selcal["message_type"]);
    }

    [Fact]
    public void SkipsDisabledPrivateMessages()
    {
        TestBroker broker = Load("[General]\nCID=123456\nPrivateMessagesEnabled=false\n");

        broker.Pm("hello");
        broker.Selcal();

        Assert.Equal("selcal", (string)TakePost()["message_type"]);
        // Half a second with no further post shows the private message was skipped, not just late.
        Assert.False(posts.TryTake(out _, 500));
    }

    [Fact]
    public void DropsAlertsOverTheSharedLimit()
    {
        TestBroker broker = Load("[General]\nCID=123456\n");

        // Five private messages and five SELCALs make ten posts; the eleventh alert, a private
        // message, is refused, which shows both kinds count against one limit.
        for (int i = 0; i < 5; i++)
        {
            broker.Pm("hello");
            broker.Selcal();
        }

        broker.Pm("hello");
        for (int i = 0; i < 10; i++)
        {
            TakePost();
        }

        Assert.False(posts.TryTake(out _, 500));
        // After the load message the only debug text is the single refusal, so the ten accepted
        // alerts wrote none.
        Assert.Equal(new[] { "PrineZa: Rate limit exceeded, skipping notification" }, broker.Debug.GetRange(1, broker.Debug.Count - 1));
    }

    [Fact]
    public void RateLimiterRecordsNoRefusedCall()
    {
        // One call per second: the call at 0 ms is allowed and the one at about 600 ms is refused.
        // The call at about 1200 ms is allowed only if the refusal was not recorded; had it been,
        // the window would stay closed until about 1600 ms.
        var limiter = new RateLimiter(1, TimeSpan.FromSeconds(1));

        Assert.True(limiter.TryAcquire());
        Thread.Sleep(600);
        Assert.False(limiter.TryAcquire());
        Thread.Sleep(600);
        Assert.True(limiter.TryAcquire());
    }
}

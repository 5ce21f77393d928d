// Stand-in for vPilot, the pilot client: it loads the plugins in its Plugins folder, prints their debug
// messages, and raises the broker's events from commands typed one a line.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using RossCarlson.Vatsim.Vpilot.Plugins;
using RossCarlson.Vatsim.Vpilot.Plugins.Events;

namespace VpilotHost
{
    internal class Program : IBroker
    {
        public event EventHandler<NetworkConnectedEventArgs> NetworkConnected;
        public event EventHandler NetworkDisconnected;
        public event EventHandler<PrivateMessageReceivedEventArgs> PrivateMessageReceived;
        public event EventHandler<SelcalAlertReceivedEventArgs> SelcalAlertReceived;

        public void PostDebugMessage(string text)
        {
            Console.WriteLine(text);
        }

        private static void Main()
        {
            var host = new Program();
            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            Registry.CurrentUser.CreateSubKey(@"Software\vPilot").SetValue("Install_Dir", dir);

            foreach (string dll in Directory.GetFiles(Path.Combine(dir, "Plugins"), "*.dll"))
            {
                foreach (Type type in Assembly.LoadFrom(dll).GetExportedTypes())
                {
                    if (typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract)
                    {
                        var plugin = (IPlugin)Activator.CreateInstance(type);
                        Console.WriteLine($"Loaded plugin {plugin.Name}");
                        plugin.Initialize(host);
                    }
                }
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                // The command with its word count, so that an incomplete one prints the list.
                string command = words.Length > 0 ? words[0] + words.Length : "";
                if (command == "connect2")
                {
                    host.NetworkConnected?.Invoke(host, new NetworkConnectedEventArgs(words[1]));
                }
                else if (command == "disconnect1")
                {
                    host.NetworkDisconnected?.Invoke(host, EventArgs.Empty);
                }
                else if (command == "pm3")
                {
                    host.PrivateMessageReceived?.Invoke(host, new PrivateMessageReceivedEventArgs(words[1], words[2]));
                }
                else if (command == "selcal2")
                {
                    host.SelcalAlertReceived?.Invoke(host, new SelcalAlertReceivedEventArgs(words[1]));
                }
                else
                {
                    Console.WriteLine("Commands: connect CALLSIGN | disconnect | pm FROM TEXT... | selcal FROM");
                }
            }
        }
    }
}

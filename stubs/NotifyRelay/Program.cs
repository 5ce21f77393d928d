// Stand-in for the notification relay service: it takes the plugin's notifications on
// http://127.0.0.1:PORT/ and prints a line for each. Arguments: PORT API_KEY.
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NotifyRelay
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine($"Relay listening on http://127.0.0.1:{args[0]}/");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                context.Response.StatusCode = Handle(context.Request, args[1]);
                context.Response.Close();
            }
        }

        private static int Handle(HttpListenerRequest request, string apiKey)
        {
            if (request.Headers["X-API-KEY"] != apiKey)
            {
                return 401;
            }

            JObject body;
            try
            {
                body = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
            }
            catch (JsonException)
            {
                return 400;
            }

            if (new[] { "cid", "from_callsign", "message", "message_type" }.Any(name => body[name] == null))
            {
                return 400;
            }

            Console.WriteLine($"CID {body["cid"]} {body["message_type"]} from {body["from_callsign"]}: {body["message"]}");
            return 200;
        }
    }
}

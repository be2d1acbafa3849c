// STAND-IN: this program plays the remote analytics service on this machine, for the JalvaRo
// library's README walk-through and example. It is not the real service. It serves the remote
// configuration from settings.json, takes batches of messages and prints them, serves the
// engagements of engagements.json, and prints the error reports it receives.
// Start: dotnet run --project stubs/StandInService -- [port]   (default port 5080, on localhost)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace StandInService
{
    public static class Program
    {
        // Event names each session has tracked, and the engagements already served to it.
        private static readonly Dictionary<string, HashSet<string>> TrackedEvents = new Dictionary<string, HashSet<string>>();
        private static readonly Dictionary<string, HashSet<string>> ServedEngagements = new Dictionary<string, HashSet<string>>();

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Console.WriteLine($"STAND-IN analytics service (not the real service) listening on http://localhost:{port}");
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    // Also reached when the caller went away before its answer; then no 500 can be sent either.
                    Console.WriteLine($"error: {e.Message}");
                    try { Answer(context, 500, null); } catch { }
                }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            switch (request.HttpMethod + " " + request.Url.AbsolutePath)
            {
                case "GET /rte/v1/desktop/config":
                    Console.WriteLine($"config asked for apiKey={request.QueryString["apiKey"]}");
                    Answer(context, 200, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
                    break;
                case "POST /rte/v1/desktop/track/bulk":
                    TakeBatch(context, body);
                    break;
                case "GET /rte/v1/desktop/engagements/fetch":
                    ServeEngagement(context, request.QueryString["s"]);
                    break;
                case "POST /rte/v1/error/log":
                case "POST /rte/v1/activity/error":
                    Console.WriteLine($"error report {request.Url.AbsolutePath}: {body}");
                    Answer(context, 200, "{}");
                    break;
                default:
                    Answer(context, 404, null);
                    break;
            }
        }

        private static void TakeBatch(HttpListenerContext context, string body)
        {
            var batch = JsonNode.Parse(body) as JsonObject;
            var messages = batch?["messages"] as JsonArray;
            if (string.IsNullOrEmpty((string)batch?["apiKey"]) || messages == null)
            {
                Console.WriteLine("batch refused: no apiKey or messages");
                Answer(context, 400, "{\"error\":\"apiKey and messages are required\"}");
                return;
            }

            var veltefenId = (string)batch["veltefenId"];
            if (string.IsNullOrEmpty(veltefenId))
            {
                veltefenId = Guid.NewGuid().ToString();
            }

            foreach (var message in messages)
            {
                var payload = message["payload"];
                var session = (string)message["sessionId"];
                var eventName = (string)payload?["customEventName"];
                Console.WriteLine($"{message["type"]} messageId={message["messageId"]} visitorId={message["visitorId"]} veltefenId={veltefenId} session={session}"
                    + (eventName != null ? $" event={eventName} properties={payload["customEventProperties"]?.ToJsonString()}" : "")
                    + (payload?["user"] != null ? $" user={payload["user"].ToJsonString()}" : "")
                    + (payload?["account"] != null ? $" account={payload["account"].ToJsonString()}" : "")
                    + (payload?["globalContext"] != null ? $" globalContext={payload["globalContext"].ToJsonString()}" : ""));
                if (eventName != null && session != null)
                {
                    lock (TrackedEvents)
                    {
                        Set(TrackedEvents, session).Add(eventName);
                    }
                }
            }
            Answer(context, 200, new JsonObject { ["veltefenId"] = veltefenId }.ToJsonString());
        }

        private static void ServeEngagement(HttpListenerContext context, string session)
        {
            var engagements = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "engagements.json"))).AsArray();
            lock (TrackedEvents)
            {
                var due = engagements.FirstOrDefault(engagement => session != null
                    && Set(TrackedEvents, session).Contains((string)engagement["event"])
                    && !Set(ServedEngagements, session).Contains((string)engagement["content"]["id"]));
                if (due == null)
                {
                    Answer(context, 204, null);
                    return;
                }
                Set(ServedEngagements, session).Add((string)due["content"]["id"]);
                Console.WriteLine($"engagement {due["content"]["id"]} served to session={session}");
                Answer(context, 200, new JsonObject { ["engagement"] = new JsonObject { ["content"] = due["content"].DeepClone() } }.ToJsonString());
            }
        }

        private static HashSet<string> Set(Dictionary<string, HashSet<string>> sets, string key)
        {
            if (!sets.TryGetValue(key, out var set))
            {
                sets[key] = set = new HashSet<string>();
            }
            return set;
        }

        private static void Answer(HttpListenerContext context, int status, string json)
        {
            context.Response.StatusCode = status;
            if (json != null)
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }
    }
}

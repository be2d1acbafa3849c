// Uses JalvaRo as a desktop application would, against the stand-in service:
//   dotnet run --project examples/Example -- http://localhost 5080
using System;
using System.Collections.Generic;
using System.Threading;
using JalvaRo;
using JalvaRo.Configuration;
using JalvaRo.Engagements;
using JalvaRo.Model;
using JalvaRo.Utilities;

var host = args.Length > 0 ? args[0] : "http://localhost";
var port = args.Length > 1 ? int.Parse(args[1]) : 5080;
var engagementHandled = new ManualResetEventSlim();

EngagementsAvailable showEngagement = (monitor, html, scriptCommands, hostObjectName, engagementJson) =>
{
    Console.WriteLine($"Engagement received: {engagementJson}");
    Console.WriteLine($"Page for the web view ({hostObjectName} is the host object): {html.Length} characters");
    scriptCommands.ForEach(command => Console.WriteLine($"Script command: {command}"));
    // The page reports that it was drawn, then that the user closed it.
    monitor.CefQuery("EngagementDrawn", "{}");
    monitor.CefQuery("EngagementClosed", null);
    engagementHandled.Set();
};

var config = new Config.Builder()
    .SetHost(host)
    .SetPort(port)
    .SetAppInfo(new AppInfo("Example", "1.0.0", AppType.Console))
    .SetEngagementsHandler(showEngagement)
    .Build();

using var client = new Client("example-api-key", config);
client.Succeeded += action => Console.WriteLine($"Succeeded: {action?.Type} {action?.MessageId}");
client.Failed += (action, e) => Console.WriteLine($"Failed: {action?.Type} {e.Message}");

client.Identify(new User("user-42") { Email = "ada@example.com", FirstName = "Ada" }, new Account("account-7") { Name = "Example Inc." });
client.SetContext("edition", "Professional");
client.Track("Report Exported", new Dictionary<string, object> { { "format", "pdf" }, { "pages", 12 } });
client.Flush();
// A quiet flush is followed by a look for engagements.
client.Flush();
Console.WriteLine(engagementHandled.Wait(TimeSpan.FromSeconds(10)) ? "Engagement handled" : "No engagement came");

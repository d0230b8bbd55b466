// Stand-in for the product's web API (api.php), for runs and tests: a small HTTP server on a
// loopback address that answers the three actions the app calls.
// - update_check: looks the device up in a catalogue JSON file (device name -> latest version).
// - log: keeps and prints each entry.
// - login: answers unpaid for every e-mail, unless the code that started the server in-process
//   (a test) marked that e-mail as paid.
// Start: dotnet run --project stubs/DriverScanApi -- http://localhost:5080/ stubs/DriverScanApi/catalogue.json
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

if (args.Length < 2)
{
    Console.WriteLine("Usage: DriverScanApi <prefix, e.g. http://localhost:5080/> <catalogue.json>");
    return 1;
}
var catalogue = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(args[1]))!;
using var server = new ApiServer(args[0], catalogue);
server.Start();
Console.WriteLine($"Listening on {args[0]} (the app takes DRIVERSCAN_API_URL={args[0]}api.php)");
await Task.Delay(Timeout.Infinite);
return 0;

public record LogEntry(string DeviceId, string Email, string LogData);

public class ApiServer : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly Dictionary<string, string> _catalogue;
    private readonly ConcurrentDictionary<string, int> _paidDaysLeft = new(StringComparer.OrdinalIgnoreCase);

    public ConcurrentQueue<LogEntry> Logs { get; } = new();

    public ApiServer(string prefix, Dictionary<string, string> catalogue)
    {
        _listener.Prefixes.Add(prefix);
        _catalogue = new Dictionary<string, string>(catalogue, StringComparer.OrdinalIgnoreCase);
    }

    public void MarkPaid(string email, int daysLeft) => _paidDaysLeft[email] = daysLeft;

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            try { await AnswerAsync(context); }
            catch (Exception ex) { Console.WriteLine("Request failed: " + ex.Message); context.Response.Abort(); }
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var query = context.Request.QueryString;
        object answer;
        switch (query["action"])
        {
            case "update_check":
                answer = new { result = _catalogue.TryGetValue(query["device"] ?? "", out var latest) ? latest : "Unknown" };
                break;
            case "log":
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    var form = HttpUtility.ParseQueryString(await reader.ReadToEndAsync());
                    var entry = new LogEntry(query["device_id"] ?? "", form["email"] ?? "", form["log_data"] ?? "");
                    Logs.Enqueue(entry);
                    Console.Write($"[{entry.DeviceId}] {entry.Email}: {entry.LogData}");
                }
                answer = new { status = "ok" };
                break;
            case "login":
                answer = _paidDaysLeft.TryGetValue(query["email"] ?? "", out int daysLeft)
                    ? new { status = "active", daysLeft, message = "Subscription active." }
                    : new { status = "expired", daysLeft = 0, message = "No active subscription." };
                break;
            default:
                context.Response.StatusCode = 400;
                answer = new { error = "Unknown action" };
                break;
        }
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(answer);
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}

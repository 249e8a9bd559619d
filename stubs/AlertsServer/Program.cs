// Replacement for the alerts web service that ApiService calls: POST {base}/notifications/{action}
// under /api/1.1, every answer a BaseResponse. State lives in a JSON data file (--data, default
// data.json beside this file), read and written on each request, so a message added to the file
// while the server runs is served at the next check; one without a creationdate gets the time it
// is first seen.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var dataPath = builder.Configuration["data"] ?? Path.Combine(builder.Environment.ContentRootPath, "data.json");
var app = builder.Build();
var fileLock = new object();
Console.WriteLine($"Dati: {Path.GetFullPath(dataPath)}");

app.MapPost("/api/1.1/notifications/{action}", async (string action, HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
    lock (fileLock)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject();
        foreach (var message in data["notifications"]!.AsArray())
            message!["creationdate"] ??= DateTime.UtcNow.ToString("o");

        var answer = Handle(action, body, data);
        answer["created"] = DateTime.UtcNow.ToString("o");
        answer["server"] = "AlertsServer";
        File.WriteAllText(dataPath, data.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        return Results.Text(answer.ToJsonString(), "application/json");
    }
});

app.Run();

static JsonObject Handle(string action, JsonObject body, JsonObject data)
{
    var users = data["users"]!.AsArray();
    var messages = data["notifications"]!.AsArray();

    if (action == "login")
    {
        var notifierId = (string?)body["notifierid"];
        if (string.IsNullOrEmpty(notifierId))
            return Fail("MISSING_NOTIFIER_ID", "Notifier ID mancante");
        var account = users.FirstOrDefault(u => (string?)u!["notifierid"] == notifierId);
        if (account == null)
            return Fail("INVALID_NOTIFIER_ID", "Notifier ID non valido");
        var content = new JsonObject();
        foreach (var key in new[] { "id", "uniqueid", "displayname", "websitetitle", "favicon", "language" })
            content[key] = account[key]?.DeepClone();
        return Success("Login effettuato", content);
    }

    // The list sends the phone user id; a tapped device notification sends the platform user id
    var userId = (string?)body["uniqueid"];
    var user = users.FirstOrDefault(u => userId != null && ((string?)u!["uniqueid"] == userId || (string?)u["id"] == userId));
    if (user == null)
        return Fail("INVALID_USER", "Utente non riconosciuto");
    var own = messages.Where(m => (string?)m!["userid"] == (string?)user["id"] && m["archived"]?.GetValue<bool>() != true).ToList();

    if (action == "checkmessages")
    {
        var list = new JsonArray();
        foreach (var message in own.OrderByDescending(m => DateTime.Parse((string)m!["creationdate"]!, CultureInfo.InvariantCulture)))
        {
            var item = new JsonObject();
            foreach (var key in new[] { "id", "title", "text", "link", "imageurl", "hasreplied", "allowreply" })
                item[key] = message![key]?.DeepClone();
            foreach (var key in new[] { "creationdate", "retrieve_date", "reply_date" })
                item[key] = MicrosoftDate((string?)message![key]);
            list.Add(item);
        }
        return Success($"{list.Count} notifiche", list);
    }

    var target = own.FirstOrDefault(m => (string?)m!["id"] == (string?)body["notificationid"]);
    if (target == null)
        return Fail("INVALID_NOTIFICATION", "Notifica non trovata");
    var now = DateTime.UtcNow.ToString("o");

    switch (action)
    {
        case "archive":
            target["archived"] = true;
            return Success("Notifica archiviata", null);
        case "userreply":
            if (target["allowreply"]?.GetValue<bool>() != true)
                return Fail("REPLY_NOT_ALLOWED", "Questa notifica non accetta risposte");
            if (target["hasreplied"]?.GetValue<bool>() == true)
                return Fail("ALREADY_REPLIED", "Hai già risposto a questa notifica");
            if (string.IsNullOrWhiteSpace((string?)body["text"]))
                return Fail("EMPTY_REPLY", "La risposta è vuota");
            target["reply"] = (string?)body["text"];
            target["hasreplied"] = true;
            target["reply_date"] = now;
            return Success("Risposta salvata", null);
        case "markread":
            target["retrieve_date"] = now;
            return Success("Notifica letta", null);
        default:
            return Fail("UNKNOWN_ACTION", $"Azione sconosciuta: {action}");
    }
}

static string? MicrosoftDate(string? isoDate)
{
    if (string.IsNullOrEmpty(isoDate))
        return null;
    var date = DateTimeOffset.Parse(isoDate, CultureInfo.InvariantCulture);
    return $"/Date({date.ToUnixTimeMilliseconds()})/";
}

static JsonObject Success(string message, JsonNode? content) =>
    new() { ["success"] = true, ["message"] = message, ["content"] = content };

static JsonObject Fail(string errorcode, string message) =>
    new() { ["success"] = false, ["errorcode"] = errorcode, ["message"] = message };

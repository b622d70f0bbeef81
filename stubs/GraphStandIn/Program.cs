// Stand-in server for Microsoft Graph (mail folders, messages, contact folders and contacts), the
// sign-in token endpoint and the connectivity probe. Clients reach it by the real https addresses
// through the proxy it runs (see Certificates.cs). All data is kept in memory for the life of the
// process. Usage: GraphStandIn FOLDER; it writes FOLDER/ca.pem and then FOLDER/proxy.port once ready.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using GraphStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MimeKit;

string folder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
var certificate = Certificates.Create(Path.Combine(folder, "ca.pem"));

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, o => o.UseHttps(certificate)));
var app = builder.Build();

var tokens = new ConcurrentDictionary<string, bool>();
var mailboxes = new Dictionary<string, Mailbox>(StringComparer.OrdinalIgnoreCase);

// ---- Sign-in and probe ----
app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    // Any non-empty client_id and client_secret are accepted, and the tenant, scope and grant type
    // are ignored. The real sign-in endpoint checks all of them.
    if (string.IsNullOrWhiteSpace(form["client_id"]) || string.IsNullOrWhiteSpace(form["client_secret"]))
        return Results.Json(new { error = "invalid_client" }, statusCode: 401);
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    // Tokens are never removed, so they stay valid for the life of the process despite the
    // expires_in of 3599 seconds.
    tokens[token] = true;
    return Results.Json(new { token_type = "Bearer", expires_in = 3599, access_token = token });
});
app.MapGet("/generate_204", () => Results.StatusCode(204));

// ---- Graph ----
var graph = app.MapGroup("/{version:regex(^(v1\\.0|beta)$)}/users/{user}");
graph.AddEndpointFilter(async (ctx, next) =>
{
    string auth = ctx.HttpContext.Request.Headers.Authorization;
    if (auth == null || !auth.StartsWith("Bearer ") || !tokens.ContainsKey(auth.Substring(7)))
        return Error(401, "InvalidAuthenticationToken", "Access token is empty or invalid.");
    lock (mailboxes)
    {
        string user = (string)ctx.HttpContext.Request.RouteValues["user"];
        // Any user name gets a mailbox on first use, whereas Graph answers 404 for a user that
        // does not exist.
        if (!mailboxes.ContainsKey(user))
            mailboxes[user] = new Mailbox();
    }
    return await next(ctx);
});

Mailbox Box(HttpContext ctx) => mailboxes[(string)ctx.Request.RouteValues["user"]];

// Folder and contact listings ignore $select here, and only message listings apply it. Graph
// honours $select on all of these.
graph.MapGet("/mailFolders", (HttpContext ctx) => Locked(() => Page(ctx, Children(Box(ctx).MailFolders, Box(ctx).MailRoot))));
// The user parameter keeps a handler that takes only the context from binding as a bare
// RequestDelegate, which would drop the result it returns.
graph.MapPost("/mailFolders", (HttpContext ctx, string user) => AddFolder(ctx, Box(ctx).MailFolders, Box(ctx).MailRoot));
graph.MapGet("/mailFolders/{id}/childFolders", (HttpContext ctx, string id) =>
    InFolder(ctx, Box(ctx).MailFolders, id, f => Page(ctx, Children(Box(ctx).MailFolders, f))));
graph.MapPost("/mailFolders/{id}/childFolders", (HttpContext ctx, string id) =>
    InFolder(ctx, Box(ctx).MailFolders, id, f => AddFolder(ctx, Box(ctx).MailFolders, f).Result));
graph.MapGet("/mailFolders/{id}/messages", (HttpContext ctx, string id) =>
    InFolder(ctx, Box(ctx).MailFolders, id, f => Page(ctx, Children(Box(ctx).Messages, f).Select(m => Select(ctx, m)))));
graph.MapPost("/mailFolders/{id}/messages", (HttpContext ctx, string id) =>
    InFolder(ctx, Box(ctx).MailFolders, id, f => AddItem(ctx, Box(ctx).Messages, f, false).Result));
graph.MapGet("/messages/{id}/$value", (HttpContext ctx, string id) =>
{
    var message = Locked(() => Box(ctx).Messages.FirstOrDefault(m => (string)m["id"] == id)?.DeepClone());
    return message == null ? Error(404, "ErrorItemNotFound", "The specified object was not found in the store.")
        : Results.Bytes(ToMime(message), "message/rfc822");
});

graph.MapGet("/contactFolders", (HttpContext ctx) => Locked(() => Page(ctx, Children(Box(ctx).ContactFolders, Box(ctx).ContactRoot))));
graph.MapPost("/contactFolders", (HttpContext ctx, string user) => AddFolder(ctx, Box(ctx).ContactFolders, Box(ctx).ContactRoot));
graph.MapGet("/contactFolders/{id}/childFolders", (HttpContext ctx, string id) =>
    InFolder(ctx, Box(ctx).ContactFolders, id, f => Page(ctx, Children(Box(ctx).ContactFolders, f))));
graph.MapPost("/contactFolders/{id}/childFolders", (HttpContext ctx, string id) =>
    InFolder(ctx, Box(ctx).ContactFolders, id, f => AddFolder(ctx, Box(ctx).ContactFolders, f).Result));
graph.MapGet("/contacts", (HttpContext ctx) => Locked(() => Page(ctx, Children(Box(ctx).Contacts, Box(ctx).ContactRoot))));
graph.MapPost("/contacts", (HttpContext ctx, string user) => AddItem(ctx, Box(ctx).Contacts, Box(ctx).ContactRoot, true));
graph.MapGet("/contactFolders/{id}/contacts", (HttpContext ctx, string id) =>
    InFolder(ctx, Box(ctx).ContactFolders, id, f => Page(ctx, Children(Box(ctx).Contacts, f))));
graph.MapPost("/contactFolders/{id}/contacts", (HttpContext ctx, string id) =>
    InFolder(ctx, Box(ctx).ContactFolders, id, f => AddItem(ctx, Box(ctx).Contacts, f, true).Result));

await app.StartAsync();
int proxyPort = Certificates.StartProxy(new Uri(app.Urls.First()).Port);
File.WriteAllText(Path.Combine(folder, "proxy.port.tmp"), proxyPort.ToString());
File.Move(Path.Combine(folder, "proxy.port.tmp"), Path.Combine(folder, "proxy.port"));
await app.WaitForShutdownAsync();

T Locked<T>(Func<T> action)
{
    lock (mailboxes)
        return action();
}

IEnumerable<JsonObject> Children(List<JsonObject> list, string parentId) => list.Where(n => (string)n["parentFolderId"] == parentId);

// Runs the action on the folder's real id (a well-known name works too), or answers 404.
IResult InFolder(HttpContext ctx, List<JsonObject> folders, string id, Func<string, IResult> action)
{
    string wellKnown = Box(ctx).WellKnown.GetValueOrDefault(id.ToLowerInvariant());
    var found = Locked(() => folders.FirstOrDefault(f => (string)f["id"] == (wellKnown ?? id)));
    return found == null ? Error(404, "ErrorItemNotFound", "The specified object was not found in the store.")
        : action((string)found["id"]);
}

// At most 10 items a page, fewer when $top asks; the next page's link carries $skip.
IResult Page(HttpContext ctx, IEnumerable<JsonObject> items)
{
    // $top is capped at 10 here. Graph accepts larger $top values.
    int top = int.TryParse(ctx.Request.Query["$top"], out int t) && t > 0 ? Math.Min(t, 10) : 10;
    int skip = int.TryParse(ctx.Request.Query["$skip"], out int s) ? s : 0;
    var all = items.ToList();
    var result = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(top).Select(i => i.DeepClone()).ToArray()) };
    if (skip + top < all.Count)
    {
        var query = ctx.Request.Query.Where(q => q.Key != "$skip").Select(q => KeyValuePair.Create(q.Key, q.Value.ToString()))
            .Append(KeyValuePair.Create("$skip", (skip + top).ToString()));
        result["@odata.nextLink"] = "https://graph.microsoft.com" + ctx.Request.Path + QueryString.Create(query);
    }
    return Results.Json(result);
}

// Honours $select; the id always comes back.
JsonObject Select(HttpContext ctx, JsonObject item)
{
    string select = ctx.Request.Query["$select"];
    if (string.IsNullOrEmpty(select) || select == "*")
        return item;
    var fields = select.Split(',').Append("id").Distinct();
    return new JsonObject(fields.Where(item.ContainsKey).Select(f => KeyValuePair.Create(f, item[f]?.DeepClone())));
}

async Task<IResult> AddFolder(HttpContext ctx, List<JsonObject> folders, string parentId)
{
    var body = await ReadJson(ctx);
    if (body == null)
        return Error(400, "BadRequest", "The body is not JSON.");
    string name = (string)body["displayName"];
    if (string.IsNullOrWhiteSpace(name))
        return Error(400, "ErrorInvalidParameter", "The displayName is required.");
    return Locked(() =>
    {
        if (Children(folders, parentId).Any(f => string.Equals((string)f["displayName"], name, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "ErrorFolderExists", "A folder with the specified name already exists.");
        var created = Mailbox.Folder(name, parentId);
        folders.Add(created);
        return Results.Json(created.DeepClone(), statusCode: 201);
    });
}

// Stores a message or contact with the fields the server assigns, and answers 201 with it.
async Task<IResult> AddItem(HttpContext ctx, List<JsonObject> items, string parentId, bool contact)
{
    var item = await ReadJson(ctx);
    if (item == null)
        return Error(400, "BadRequest", "The body is not JSON.");
    string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
    item["id"] = Mailbox.NewId();
    item["createdDateTime"] = now;
    item["parentFolderId"] = parentId;
    // Only contacts get a change key, an etag and a modification time. Graph gives messages these
    // too.
    if (contact)
    {
        string changeKey = Mailbox.NewId();
        item["@odata.etag"] = "W/\"" + changeKey + "\"";
        item["changeKey"] = changeKey;
        item["lastModifiedDateTime"] = now;
    }
    return Locked(() =>
    {
        items.Add(item);
        return Results.Json(item.DeepClone(), statusCode: 201);
    });
}

async Task<JsonObject> ReadJson(HttpContext ctx)
{
    try
    {
        return await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
    }
    catch (JsonException)
    {
        return null;
    }
}

IResult Error(int status, string code, string message) => Results.Json(new { error = new { code, message } }, statusCode: status);

// The stored message as MIME: subject, addresses, date, body and file attachments.
byte[] ToMime(JsonNode message)
{
    // Only subject, sender, recipients, sent date, body and attachments with contentBytes go into
    // the MIME. Graph returns the message's full MIME content with all of its headers.
    var mime = new MimeMessage { Subject = (string)message["subject"] ?? string.Empty };
    void AddAddresses(InternetAddressList list, IEnumerable<JsonNode> recipients)
    {
        foreach (var address in recipients.Where(r => r?["emailAddress"] != null).Select(r => r["emailAddress"]))
            list.Add(new MailboxAddress((string)address["name"], (string)address["address"]));
    }
    AddAddresses(mime.From, new[] { message["from"] });
    AddAddresses(mime.To, message["toRecipients"]?.AsArray() ?? new JsonArray());
    AddAddresses(mime.Cc, message["ccRecipients"]?.AsArray() ?? new JsonArray());
    AddAddresses(mime.Bcc, message["bccRecipients"]?.AsArray() ?? new JsonArray());
    if (DateTimeOffset.TryParse((string)message["sentDateTime"], out var sent))
        mime.Date = sent;

    var body = new BodyBuilder();
    string content = (string)message["body"]?["content"] ?? string.Empty;
    if (string.Equals((string)message["body"]?["contentType"], "html", StringComparison.OrdinalIgnoreCase))
        body.HtmlBody = content;
    else
        body.TextBody = content;
    foreach (var attachment in message["attachments"]?.AsArray() ?? new JsonArray())
    {
        byte[] bytes = Convert.FromBase64String((string)attachment["contentBytes"] ?? string.Empty);
        string type = (string)attachment["contentType"];
        if (type == null)
            body.Attachments.Add((string)attachment["name"] ?? "attachment", bytes);
        else
            body.Attachments.Add((string)attachment["name"] ?? "attachment", bytes, ContentType.Parse(type));
    }
    mime.Body = body.ToMessageBody();

    using var ms = new MemoryStream();
    mime.WriteTo(ms);
    return ms.ToArray();
}

/// <summary>
/// One user's mailbox: Inbox, Drafts, Sent Items and Deleted Items from the start, and no contact
/// folders.
/// </summary>
internal class Mailbox
{
    public readonly string MailRoot = NewId();
    public readonly string ContactRoot = NewId();
    public readonly List<JsonObject> MailFolders = new List<JsonObject>();
    public readonly List<JsonObject> ContactFolders = new List<JsonObject>();
    public readonly List<JsonObject> Messages = new List<JsonObject>();
    public readonly List<JsonObject> Contacts = new List<JsonObject>();
    public readonly Dictionary<string, string> WellKnown = new Dictionary<string, string>();

    public Mailbox()
    {
        foreach (var (wellKnownName, displayName) in new[] { ("inbox", "Inbox"), ("drafts", "Drafts"), ("sentitems", "Sent Items"), ("deleteditems", "Deleted Items") })
        {
            var folder = Folder(displayName, MailRoot);
            MailFolders.Add(folder);
            WellKnown[wellKnownName] = (string)folder["id"];
        }
    }

    public static string NewId() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('/', '_').Replace('+', '-');

    public static JsonObject Folder(string displayName, string parentId) =>
        new JsonObject { ["id"] = NewId(), ["displayName"] = displayName, ["parentFolderId"] = parentId };
}

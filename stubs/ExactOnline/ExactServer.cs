// Replacement of the Exact Online REST API and OAuth (not Exact Online itself): OAuth authorize and token, the REST
// resources the plugin calls on Exact's paths with Exact's body shapes, state in memory seeded from a JSON data file.
// It also holds the licence-server stand-in, which refuses every request, and the calls a person would make inside
// Exact (paying an invoice, deleting one).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExactOnlineReplacement;

public static class ExactServer
{
    public static WebApplication Build(string[] args, Action<WebApplicationBuilder> configure = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        configure?.Invoke(builder);
        var dataFile = Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["Exact:DataFile"] ?? "data.json");
        builder.Services.AddSingleton(new ExactStore(JObject.Parse(File.ReadAllText(dataFile)), builder.Configuration));
        var app = builder.Build();
        var store = app.Services.GetRequiredService<ExactStore>();

        app.MapGet("/api/oauth2/auth", store.Authorize);
        app.MapPost("/api/oauth2/token", store.TokenAsync);
        app.MapGet("/api/v1/current/Me", store.Me);
        app.Map("/api/v1/{division:int}/{**path}", store.ApiAsync);
        app.MapGet("/api/v1/{division:int}/docs/attachments/{id}", store.Download);
        app.Map("/licence/{**path}", () => Results.Json(new { error = "The licence server refuses every request." }, statusCode: 403));
        app.MapPost("/manual/pay", store.Pay);
        app.MapPost("/manual/delete", store.Delete);
        app.MapPost("/manual/process", store.Process);
        app.MapGet("/manual/data/{division:int}", (int division) => Results.Text(store.Dump(division), "application/json"));
        return app;
    }
}

/// <summary>The state of the replacement: the seeded lists, what the client posts, codes and token use.</summary>
public class ExactStore
{
    private readonly object _lock = new();
    private readonly JObject _seed;
    private readonly Dictionary<int, Dictionary<string, List<JObject>>> _data = new();
    private readonly Dictionary<string, (string ClientId, string RedirectUri, DateTime ExpiresOnUtc)> _codes = new();
    private readonly HashSet<string> _usedRefreshTokens = new();
    private readonly Dictionary<string, (DateTime MinuteStart, int MinuteCount, DateTime Day, int DayCount)> _usage = new();
    private readonly Dictionary<string, int> _sequences = new();
    private readonly byte[] _secret;
    private readonly int _accessTokenSeconds, _minutelyLimit, _dailyLimit, _minuteSeconds;
    private readonly int _pageSize;
    private long _timestamp = 1000;

    /// <summary>Each resource: its key field and the field that gets the next number on creation.</summary>
    private static readonly Dictionary<string, (string Key, string Number)> Resources = new(StringComparer.OrdinalIgnoreCase)
    {
        ["system/Divisions"] = ("Code", null), ["financial/Journals"] = ("Code", null), ["financial/GLAccounts"] = ("ID", null),
        ["vat/VATCodes"] = ("Code", null), ["cashflow/PaymentConditions"] = ("Code", null), ["reportsandlayouts/Layouts"] = ("ID", null),
        ["documents/DocumentTypes"] = ("ID", null), ["crm/Accounts"] = ("ID", "Code"), ["crm/Contacts"] = ("ID", null),
        ["crm/Addresses"] = ("ID", null), ["logistics/Items"] = ("ID", null), ["salesinvoice/SalesInvoices"] = ("InvoiceID", "InvoiceNumber"),
        ["salesinvoice/SalesInvoiceLines"] = ("ID", null), ["salesinvoice/PrintedSalesInvoices"] = ("InvoiceID", null),
        ["salesentry/SalesEntries"] = ("EntryID", "EntryNumber"), ["salesentry/SalesEntryLines"] = ("ID", null),
        ["documents/Documents"] = ("ID", null), ["documents/DocumentAttachments"] = ("ID", null), ["cashflow/Receivables"] = ("ID", null)
    };

    public ExactStore(JObject seed, IConfiguration configuration)
    {
        _seed = seed;
        _secret = Encoding.UTF8.GetBytes(configuration["Exact:TokenSecret"] ?? "replacement-signing-key");
        _accessTokenSeconds = configuration.GetValue("Exact:AccessTokenSeconds", 600);
        _minutelyLimit = configuration.GetValue("Exact:MinutelyLimit", 60);
        _dailyLimit = configuration.GetValue("Exact:DailyLimit", 5000);
        _minuteSeconds = configuration.GetValue("Exact:MinuteSeconds", 60);
        _pageSize = configuration.GetValue("Exact:PageSize", 60);
        // Every division gets its own copy of one and the same seed, so all divisions start with
        // identical journals, accounts, items and invoices. In Exact, each division holds its own
        // data.
        foreach (var division in seed["Divisions"]!.Select(d => (int)d["Code"]))
        {
            var sets = Resources.Keys.ToDictionary(key => key, _ => new List<JObject>(), StringComparer.OrdinalIgnoreCase);
            foreach (var (path, rows) in (JObject)seed["Resources"]!)
                sets[path] = rows!.Select(row => (JObject)row.DeepClone()).ToList();
            sets["system/Divisions"] = seed["Divisions"]!.Select(row => (JObject)row.DeepClone()).ToList();
            _data[division] = sets;
        }
    }

    #region Protocol

    private static IResult Error(int status, string message, string code = "") =>
        Results.Json(new { error = new { code, message = new { lang = "", value = message } } }, statusCode: status);

    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);

    private string Sign(string payload) => Convert.ToHexString(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(payload)));

    /// <summary>A signed token "kind.client.expiryTicks.nonce.signature": valid until it expires, across restarts too.</summary>
    private string IssueToken(string kind, string clientId, TimeSpan lifetime)
    {
        var payload = $"{kind}.{clientId}.{DateTime.UtcNow.Add(lifetime).Ticks}.{Guid.NewGuid():N}";
        return payload + "." + Sign(payload);
    }

    private string ValidateToken(string token, string kind)
    {
        var parts = (token ?? string.Empty).Split('.');
        if (parts.Length != 5 || parts[0] != kind || Sign(string.Join('.', parts[..4])) != parts[4] ||
            !long.TryParse(parts[2], out var ticks) || new DateTime(ticks, DateTimeKind.Utc) <= DateTime.UtcNow)
            return null;
        return parts[1];
    }

    private JObject FindApp(string clientId) =>
        _seed["Apps"]!.OfType<JObject>().FirstOrDefault(app => (string)app["ClientId"] == clientId);

    /// <summary>Counts the call against the app's minute and day limits, and writes Exact's rate-limit headers.</summary>
    private bool CountCall(HttpContext context, string clientId)
    {
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            var usage = _usage.TryGetValue(clientId, out var stored) ? stored : (MinuteStart: now, MinuteCount: 0, Day: now.Date, DayCount: 0);
            if (now - usage.MinuteStart >= TimeSpan.FromSeconds(_minuteSeconds))
                usage = (now, 0, usage.Day, usage.DayCount);
            if (usage.Day != now.Date)
                usage = (usage.MinuteStart, usage.MinuteCount, now.Date, 0);
            var allowed = usage.MinuteCount < _minutelyLimit && usage.DayCount < _dailyLimit;
            if (allowed)
                usage = (usage.MinuteStart, usage.MinuteCount + 1, usage.Day, usage.DayCount + 1);
            _usage[clientId] = usage;

            var headers = context.Response.Headers;
            headers["X-RateLimit-Limit"] = _dailyLimit.ToString();
            headers["X-RateLimit-Remaining"] = Math.Max(0, _dailyLimit - usage.DayCount).ToString();
            headers["X-RateLimit-Reset"] = new DateTimeOffset(usage.Day.AddDays(1)).ToUnixTimeMilliseconds().ToString();
            headers["X-RateLimit-Minutely-Limit"] = _minutelyLimit.ToString();
            headers["X-RateLimit-Minutely-Remaining"] = Math.Max(0, _minutelyLimit - usage.MinuteCount).ToString();
            headers["X-RateLimit-Minutely-Reset"] = new DateTimeOffset(usage.MinuteStart.AddSeconds(_minuteSeconds)).ToUnixTimeMilliseconds().ToString();
            return allowed;
        }
    }

    private string Authenticate(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? ValidateToken(header[7..].Trim(), "access") : null;
    }

    #endregion

    #region OAuth

    /// <summary>
    /// Issues a code and redirects back at once, with no login or consent page as Exact shows. Any
    /// redirect_uri is accepted as long as the client_id is known, where Exact requires the
    /// redirect address registered for the app. The code lasts five minutes and TokenAsync consumes
    /// it.
    /// </summary>
    public IResult Authorize(HttpContext context)
    {
        var query = context.Request.Query;
        if (FindApp(query["client_id"]) == null || string.IsNullOrEmpty(query["redirect_uri"]))
            return Results.BadRequest("Unknown client_id or missing redirect_uri");
        var code = Guid.NewGuid().ToString("N");
        lock (_lock)
            _codes[code] = (query["client_id"], query["redirect_uri"], DateTime.UtcNow.AddMinutes(5));
        var redirect = query["redirect_uri"].ToString();
        return Results.Redirect($"{redirect}{(redirect.Contains('?') ? '&' : '?')}code={code}&state={Uri.EscapeDataString(query["state"].ToString())}");
    }

    public async Task<IResult> TokenAsync(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        IResult Refuse(string error, string description) => Results.Json(new { error, error_description = description }, statusCode: 400);

        var app = FindApp(form["client_id"]);
        if (app == null || (string)app["ClientSecret"] != form["client_secret"])
            return Refuse("invalid_client", "The client ID or client secret is not valid.");

        string clientId = form["client_id"];
        lock (_lock)
        {
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    if (!_codes.Remove(form["code"], out var code) || code.ClientId != clientId || code.ExpiresOnUtc < DateTime.UtcNow ||
                        code.RedirectUri != form["redirect_uri"])
                        return Refuse("invalid_grant", "The authorization code is not valid.");
                    break;
                case "refresh_token":
                    string refreshToken = form["refresh_token"];
                    if (ValidateToken(refreshToken, "refresh") != clientId || !_usedRefreshTokens.Add(refreshToken))
                        return Refuse("invalid_grant", "The refresh token is not valid.");
                    break;
                default:
                    return Refuse("unsupported_grant_type", "Use authorization_code or refresh_token.");
            }
        }

        return Results.Json(new Dictionary<string, object>
        {
            ["access_token"] = IssueToken("access", clientId, TimeSpan.FromSeconds(_accessTokenSeconds)),
            ["token_type"] = "bearer",
            ["expires_in"] = _accessTokenSeconds,
            ["refresh_token"] = IssueToken("refresh", clientId, TimeSpan.FromDays(30))
        });
    }

    #endregion

    #region REST

    public IResult Me(HttpContext context)
    {
        var clientId = Authenticate(context);
        if (clientId == null)
            return Error(401, "Access token is not valid or expired.");
        if (!CountCall(context, clientId))
            return Error(429, "Too many requests.");
        var me = (JObject)_seed["User"]!.DeepClone();
        // CurrentDivision is always the first seeded division, and the user is always the seeded
        // one, whichever token calls. Exact returns the signed-in user's own current division.
        me["CurrentDivision"] = _seed["Divisions"]![0]!["Code"];
        return Collection(context, [me]);
    }

    private static readonly Regex KeyPattern = new(@"^(?<set>.+?)\((?<key>.+)\)$");
    private static readonly Regex Clause = new(@"^\s*(?<field>\w+)\s+eq\s+(?<value>guid'[^']*'|'(?:[^']|'')*'|-?[\d.]+)\s*$", RegexOptions.IgnoreCase);

    private static string Literal(string value) =>
        value.StartsWith("guid'", StringComparison.OrdinalIgnoreCase) ? value[5..^1]
        : value.StartsWith('\'') ? value[1..^1].Replace("''", "'")
        : value;

    private static bool Matches(JObject row, string field, string value)
    {
        var token = row.GetValue(field, StringComparison.OrdinalIgnoreCase);
        if (token == null || token.Type == JTokenType.Null)
            return false;
        return token.Type is JTokenType.Integer or JTokenType.Float && decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
            ? token.Value<decimal>() == number
            : string.Equals(token.ToString(), value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>"Field eq value and Field eq value" with numbers, 'text' and guid'…' values.</summary>
    private static Func<JObject, bool> ParseFilter(string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
            return _ => true;
        // Only 'Field eq value' clauses joined by 'and' are understood. Anything else, such as ne,
        // gt, or, or substringof, makes this throw, and ApiAsync turns that into a 400, while
        // Exact's OData filters accept those forms.
        var clauses = Regex.Split(filter, @"\s+and\s+", RegexOptions.IgnoreCase).Select(part => Clause.Match(part)).ToList();
        if (clauses.Any(clause => !clause.Success))
            throw new FormatException($"The filter '{filter}' is not supported.");
        return row => clauses.All(clause => Matches(row, clause.Groups["field"].Value, Literal(clause.Groups["value"].Value)));
    }

    private static JObject Select(JObject row, string select)
    {
        if (string.IsNullOrWhiteSpace(select))
            return row;
        var fields = select.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var result = new JObject();
        foreach (var property in row.Properties().Where(p => fields.Contains(p.Name, StringComparer.OrdinalIgnoreCase)))
            result[property.Name] = property.Value;
        return result;
    }

    /// <summary>One page of 60 rows in Exact's shape, with an absolute __next while more remain.</summary>
    private IResult Collection(HttpContext context, IEnumerable<JObject> rows)
    {
        var query = context.Request.Query;
        var all = rows.ToList();
        if (!string.IsNullOrEmpty(query["$orderby"]))
        {
            var parts = query["$orderby"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Sorting compares the values as text, so numbers and amounts sort as strings (10
            // before 9). Exact orders numeric fields by value.
            all = (parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase)
                ? all.OrderByDescending(row => row.GetValue(parts[0], StringComparison.OrdinalIgnoreCase)?.ToString())
                : all.OrderBy(row => row.GetValue(parts[0], StringComparison.OrdinalIgnoreCase)?.ToString())).ToList();
        }
        if (int.TryParse(query["$top"], out var top))
            all = all.Take(top).ToList();
        var skip = int.TryParse(query["$skiptoken"], out var token) ? token : 0;
        var page = all.Skip(skip).Take(_pageSize).Select(row => Select(row, query["$select"])).ToList();
        var body = new JObject { ["results"] = new JArray(page) };
        if (skip + _pageSize < all.Count)
        {
            var next = query.Where(pair => pair.Key != "$skiptoken")
                .Select(pair => $"{pair.Key}={Uri.EscapeDataString(pair.Value.ToString())}").Append($"$skiptoken={skip + _pageSize}");
            body["__next"] = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}?{string.Join('&', next)}";
        }
        return Results.Text(new JObject { ["d"] = body }.ToString(Formatting.None), "application/json");
    }

    private static IResult Entity(JObject row, int status = 200) =>
        Results.Text(new JObject { ["d"] = row }.ToString(Formatting.None), "application/json", statusCode: status);

    private int Next(int division, string name, int start)
    {
        var key = $"{division}.{name}";
        _sequences[key] = _sequences.TryGetValue(key, out var value) ? value + 1 : start;
        return _sequences[key];
    }

    public async Task<IResult> ApiAsync(HttpContext context, int division, string path)
    {
        var clientId = Authenticate(context);
        if (clientId == null)
            return Error(401, "Access token is not valid or expired.");
        if (!CountCall(context, clientId))
            return Error(429, "Too many requests.");
        if (!_data.TryGetValue(division, out var sets))
            return Error(403, $"No access to division {division}.");

        JObject body = null;
        if (context.Request.ContentLength > 0 || context.Request.Method is "POST" or "PUT")
        {
            var text = await new StreamReader(context.Request.Body).ReadToEndAsync();
            try { body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text); }
            catch (JsonException) { return Error(400, "The request body is not valid JSON."); }
        }

        var keyMatch = KeyPattern.Match(path);
        var setName = keyMatch.Success ? keyMatch.Groups["set"].Value : path;
        var key = keyMatch.Success ? Literal(keyMatch.Groups["key"].Value) : null;

        lock (_lock)
        {
            try
            {
                if (setName.Equals("CurrentTimestamp", StringComparison.OrdinalIgnoreCase))
                    return SyncTimestamp(context, sets);
                if (SyncFeeds.TryGetValue(setName, out var feed))
                    return SyncRows(context, sets[feed]);
                if (!Resources.TryGetValue(setName, out var resource) || !sets.TryGetValue(setName, out var rows))
                    return Error(404, $"The resource {setName} does not exist.");
                var row = key == null ? null : rows.FirstOrDefault(r => Matches(r, resource.Key, key));
                if (key != null && row == null)
                    return Error(404, $"{setName}({key}) was not found.");

                switch (context.Request.Method)
                {
                    case "GET" when row != null:
                        return Entity(Select(row, context.Request.Query["$select"]));
                    case "GET":
                        return Collection(context, rows.Where(ParseFilter(context.Request.Query["$filter"])));
                    case "POST" when key == null:
                        return Create(context, division, sets, setName, resource, body);
                    case "PUT" when row != null:
                        foreach (var property in body.Properties())
                            row[property.Name] = property.Value;
                        Touch(row);
                        return Results.NoContent();
                    case "DELETE" when row != null:
                        if (setName.Equals("salesinvoice/SalesInvoices", StringComparison.OrdinalIgnoreCase) && (int?)row["Status"] == 50)
                            return Error(400, "A processed invoice cannot be deleted.");
                        rows.Remove(row);
                        return Results.NoContent();
                    default:
                        return Error(405, $"{context.Request.Method} is not allowed on {path}.");
                }
            }
            catch (FormatException exception)
            {
                return Error(400, exception.Message);
            }
        }
    }

    private void Touch(JObject row)
    {
        row["Timestamp"] = ++_timestamp;
        row["Modified"] = Now();
    }

    private static JObject Find(Dictionary<string, List<JObject>> sets, string set, string field, JToken value) =>
        value == null || value.Type == JTokenType.Null ? null : sets[set].FirstOrDefault(row => Matches(row, field, value.ToString()));

    private static decimal Percentage(JObject vatCode)
    {
        var value = (decimal?)vatCode?["Percentage"] ?? 0m;
        return value > 1 ? value / 100 : value;
    }

    /// <summary>Checks what Exact checks for a document: journal, customer, and per line the VAT code, item and GL account.</summary>
    private static string Validate(Dictionary<string, List<JObject>> sets, JObject document, string customerField, string linesField)
    {
        if (Find(sets, "financial/Journals", "Code", document["Journal"]) == null)
            return $"Journal '{document["Journal"]}' does not exist.";
        if (Find(sets, "crm/Accounts", "ID", document[customerField]) == null)
            return $"{customerField} '{document[customerField]}' does not exist.";
        foreach (var line in document[linesField] as JArray ?? [])
        {
            var vatCode = Find(sets, "vat/VATCodes", "Code", line["VATCode"]);
            if (vatCode == null || (string)vatCode["VATTransactionType"] == "P")
                return $"VAT code '{line["VATCode"]}' is not a sales VAT code.";
            if (line["Item"] is { Type: not JTokenType.Null } item && Find(sets, "logistics/Items", "ID", item) == null)
                return $"Item '{item}' does not exist.";
            if (line["GLAccount"] is { Type: not JTokenType.Null } account && Find(sets, "financial/GLAccounts", "ID", account) == null)
                return $"GL account '{account}' does not exist.";
        }
        return null;
    }

    /// <summary>Adds a line to its document, with its amounts, and the line's total to the document's.</summary>
    private static void AddLine(Dictionary<string, List<JObject>> sets, JObject document, JObject line, string set, string parentKey, bool entry)
    {
        var rate = Percentage(Find(sets, "vat/VATCodes", "Code", line["VATCode"]));
        var amount = entry ? (decimal?)line["AmountFC"] ?? 0m : Math.Round(((decimal?)line["Quantity"] ?? 1m) * ((decimal?)line["UnitPrice"] ?? 0m), 2);
        var vat = entry && line["VATAmountFC"] != null ? (decimal)line["VATAmountFC"] : Math.Round(amount * rate, 2);
        line["ID"] = Guid.NewGuid().ToString();
        line[parentKey] = document[parentKey];
        line["AmountFC"] = amount;
        line["VATAmountFC"] = vat;
        line["VATPercentage"] = rate;
        sets[set].Add(line);
        document["AmountFC"] = ((decimal?)document["AmountFC"] ?? 0m) + amount + vat;
    }

    private IResult Create(HttpContext context, int division, Dictionary<string, List<JObject>> sets, string setName,
        (string Key, string Number) resource, JObject body)
    {
        switch (setName.ToLowerInvariant())
        {
            case "salesinvoice/printedsalesinvoices":
                return Print(context, division, sets, body);
            case "salesinvoice/salesinvoices":
            {
                var error = Validate(sets, body, "InvoiceTo", "SalesInvoiceLines");
                if (error != null)
                    return Error(400, error);
                body["Type"] ??= 8020;
                body["Status"] = 20;
                break;
            }
            case "salesentry/salesentries":
            {
                var error = Validate(sets, body, "Customer", "SalesEntryLines");
                if (error != null)
                    return Error(400, error);
                body["Type"] ??= 20;
                body["Status"] = 50;
                break;
            }
            case "salesinvoice/salesinvoicelines":
            {
                var invoice = Find(sets, "salesinvoice/SalesInvoices", "InvoiceID", body["InvoiceID"]);
                if (invoice == null || (int?)invoice["Status"] == 50)
                    return Error(400, "The invoice does not exist or is processed already.");
                AddLine(sets, invoice, body, "salesinvoice/SalesInvoiceLines", "InvoiceID", false);
                Touch(invoice);
                return Entity(body, 201);
            }
            case "crm/accounts":
                if (!string.IsNullOrWhiteSpace((string)body["VATNumber"]) && Find(sets, "crm/Accounts", "VATNumber", body["VATNumber"]) != null)
                    return Error(400, $"VATNumberDuplicate: the VAT number {body["VATNumber"]} is used by another account.");
                body["Status"] ??= "C";
                body["Blocked"] = false;
                break;
            case "logistics/items":
                if (Find(sets, "logistics/Items", "Code", body["Code"]) != null)
                    return Error(400, $"An item with code {body["Code"]} exists already.");
                body["Type"] ??= 10;
                break;
            case "documents/documentattachments":
                if (Find(sets, "documents/Documents", "ID", body["Document"]) == null)
                    return Error(400, "The document does not exist.");
                break;
        }

        body[resource.Key] = Guid.NewGuid().ToString();
        if (resource.Number != null)
            body[resource.Number] = resource.Number == "Code" ? Next(division, setName, 1001).ToString() : Next(division, setName, DateTime.UtcNow.Year % 100 * 1000000 + 1);
        body["Created"] = Now();
        Touch(body);

        foreach (var (lines, lineSet, entry) in new[] { ("SalesInvoiceLines", "salesinvoice/SalesInvoiceLines", false), ("SalesEntryLines", "salesentry/SalesEntryLines", true) })
        {
            if (body[lines] is not JArray array)
                continue;
            body.Remove(lines);
            body["AmountFC"] = 0m;
            foreach (var line in array.OfType<JObject>())
                AddLine(sets, body, line, lineSet, resource.Key, entry);
        }
        if (setName.Equals("salesentry/SalesEntries", StringComparison.OrdinalIgnoreCase))
        {
            body["InvoiceNumber"] = body["EntryNumber"];
            AddReceivable(sets, body, (string)body["Customer"], (int)body["EntryNumber"]);
        }
        if (setName.Equals("documents/DocumentAttachments", StringComparison.OrdinalIgnoreCase))
            body["Url"] = $"{context.Request.Scheme}://{context.Request.Host}/api/v1/{division}/docs/attachments/{body["ID"]}";

        sets[setName].Add(body);
        return Entity(body, 201);
    }

    private void AddReceivable(Dictionary<string, List<JObject>> sets, JObject document, string account, int number)
    {
        var receivable = new JObject
        {
            ["ID"] = Guid.NewGuid().ToString(), ["LineType"] = 20, ["InvoiceNumber"] = number, ["EntryNumber"] = number,
            ["Journal"] = document["Journal"], ["TransactionEntryID"] = document["EntryID"] ?? document["InvoiceID"],
            ["AmountDC"] = document["AmountFC"], ["TransactionAmountDC"] = document["AmountFC"], ["Account"] = account,
            ["YourRef"] = document["YourRef"], ["IsFullyPaid"] = false, ["Status"] = 20, ["EndDate"] = null, ["LastPaymentDate"] = null
        };
        Touch(receivable);
        sets["cashflow/Receivables"].Add(receivable);
    }

    /// <summary>Printing processes the invoice: status 50, a document with the PDF attached, a receivable to pay.</summary>
    private IResult Print(HttpContext context, int division, Dictionary<string, List<JObject>> sets, JObject body)
    {
        var invoice = Find(sets, "salesinvoice/SalesInvoices", "InvoiceID", body["InvoiceID"]);
        if (invoice == null)
            return Error(404, "The invoice was not found.");
        if ((int?)invoice["Status"] != 50)
        {
            var number = (int)invoice["InvoiceNumber"];
            var document = new JObject
            {
                ["ID"] = Guid.NewGuid().ToString(), ["Type"] = 10, ["Subject"] = $"Invoice {number}", ["Account"] = invoice["InvoiceTo"],
                ["DocumentDate"] = invoice["InvoiceDate"], ["Created"] = Now()
            };
            sets["documents/Documents"].Add(document);
            var lines = sets["salesinvoice/SalesInvoiceLines"].Where(line => (string)line["InvoiceID"] == (string)invoice["InvoiceID"])
                .Select(line => $"{line["Description"]}  {line["Quantity"]} x {line["UnitPrice"]}  VAT {line["VATCode"]}");
            // The PDF is a plain text listing of the invoice, its lines and its total, not a
            // document rendered from an Exact layout. Fields of the print request other than
            // InvoiceID and SendEmailToCustomer, such as a document layout, are ignored.
            var pdf = Nop.StandIn.SimplePdf.Create([$"Invoice {number}", $"Your reference: {invoice["YourRef"]}", .. lines, $"Total: {invoice["AmountFC"]}"]);
            var attachment = new JObject
            {
                ["ID"] = Guid.NewGuid().ToString(), ["Document"] = document["ID"], ["FileName"] = $"Invoice {number}.pdf",
                ["Attachment"] = Convert.ToBase64String(pdf)
            };
            attachment["Url"] = $"{context.Request.Scheme}://{context.Request.Host}/api/v1/{division}/docs/attachments/{attachment["ID"]}";
            sets["documents/DocumentAttachments"].Add(attachment);
            invoice["Status"] = 50;
            invoice["Document"] = document["ID"];
            Touch(invoice);
            AddReceivable(sets, invoice, (string)invoice["InvoiceTo"], number);
        }
        // No mail is sent: the flag only stamps EmailSentOn, whereas Exact emails the invoice to
        // the customer.
        if (body["SendEmailToCustomer"]?.Value<bool?>() == true)
            invoice["EmailSentOn"] = Now();

        return Entity(new JObject
        {
            ["InvoiceID"] = invoice["InvoiceID"], ["Document"] = invoice["Document"], ["DocumentCreationError"] = null, ["EmailCreationError"] = null
        }, 201);
    }

    public IResult Download(HttpContext context, int division, string id)
    {
        if (Authenticate(context) == null)
            return Error(401, "Access token is not valid or expired.");
        lock (_lock)
        {
            var attachment = _data.GetValueOrDefault(division)?["documents/DocumentAttachments"].FirstOrDefault(row => (string)row["ID"] == id);
            return attachment == null ? Error(404, "The attachment was not found.")
                : Results.File(Convert.FromBase64String((string)attachment["Attachment"]), "application/pdf", (string)attachment["FileName"]);
        }
    }

    /// <summary>The sync feeds and the rows each reads: invoices, and the receivables as payment terms.</summary>
    private static readonly Dictionary<string, string> SyncFeeds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sync/SalesInvoice/SalesInvoices"] = "salesinvoice/SalesInvoices", ["sync/Cashflow/PaymentTerms"] = "cashflow/Receivables"
    };

    private static readonly Regex TimestampFilter = new(@"^\s*Timestamp\s+gt\s+(?<value>\d+)L?\s*$", RegexOptions.IgnoreCase);

    /// <summary>
    /// CurrentTimestamp with modifiedFromTimestamp=datetimeoffset'…': the timestamp to start a sync feed from, given by its
    /// endPoint name (SalesInvoiceSalesInvoices or CashflowPaymentTerms).
    /// </summary>
    private IResult SyncTimestamp(HttpContext context, Dictionary<string, List<JObject>> sets)
    {
        var from = context.Request.Query["modifiedFromTimestamp"].ToString();
        var endPoint = context.Request.Query["endPoint"].ToString().Trim('\'');
        var feed = SyncFeeds.Keys.FirstOrDefault(path => path[5..].Replace("/", "").Equals(endPoint, StringComparison.OrdinalIgnoreCase))
            ?? throw new FormatException($"The end point '{endPoint}' is not known.");
        if (!from.StartsWith("datetimeoffset'", StringComparison.OrdinalIgnoreCase))
            throw new FormatException($"The timestamp '{from}' is not supported.");

        var since = DateTime.Parse(Literal(from[14..]), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        var before = sets[SyncFeeds[feed]].Where(row => DateTime.Parse((string)row["Modified"], CultureInfo.InvariantCulture) < since)
            .Select(row => (long)row["Timestamp"]).DefaultIfEmpty(1).Max();
        return Entity(new JObject { ["CurrentTimestamp"] = before });
    }

    /// <summary>A sync feed: the rows changed after the timestamp of $filter=Timestamp gt &lt;n&gt;L, oldest change first.</summary>
    private IResult SyncRows(HttpContext context, List<JObject> rows)
    {
        var filter = TimestampFilter.Match(context.Request.Query["$filter"].ToString());
        if (!filter.Success)
            throw new FormatException($"A sync feed needs the filter 'Timestamp gt <n>L', not '{context.Request.Query["$filter"]}'.");
        var after = long.Parse(filter.Groups["value"].Value, CultureInfo.InvariantCulture);
        // Sync feeds are paged by the same page size as every other list here, 60 rows by default,
        // while Exact's sync endpoints return up to 1000 rows per page.
        return Collection(context, rows.Where(row => (long)row["Timestamp"] > after).OrderBy(row => (long)row["Timestamp"]));
    }

    #endregion

    #region What a person does in Exact

    /// <summary>The customer pays an invoice (or entry): its receivable is fully paid.</summary>
    public IResult Pay(int division, int invoiceNumber)
    {
        lock (_lock)
        {
            var receivable = _data.GetValueOrDefault(division)?["cashflow/Receivables"].FirstOrDefault(row => (int)row["InvoiceNumber"] == invoiceNumber);
            if (receivable == null)
                return Error(404, $"No receivable for invoice {invoiceNumber} in division {division}.");
            receivable["IsFullyPaid"] = true;
            receivable["Status"] = 50;
            receivable["LastPaymentDate"] = Now();
            Touch(receivable);
            return Entity(receivable);
        }
    }

    /// <summary>An open invoice is processed in Exact, as printing it there does.</summary>
    public IResult Process(HttpContext context, int division, int invoiceNumber)
    {
        lock (_lock)
        {
            var sets = _data.GetValueOrDefault(division);
            var invoice = sets?["salesinvoice/SalesInvoices"].FirstOrDefault(row => (int)row["InvoiceNumber"] == invoiceNumber);
            return invoice == null ? Error(404, $"Invoice {invoiceNumber} was not found in division {division}.")
                : Print(context, division, sets, new JObject { ["InvoiceID"] = invoice["InvoiceID"] });
        }
    }

    /// <summary>An open invoice is deleted in Exact.</summary>
    public IResult Delete(int division, int invoiceNumber)
    {
        lock (_lock)
        {
            var invoices = _data.GetValueOrDefault(division)?["salesinvoice/SalesInvoices"];
            var removed = invoices?.RemoveAll(row => (int)row["InvoiceNumber"] == invoiceNumber) ?? 0;
            return removed > 0 ? Results.NoContent() : Error(404, $"Invoice {invoiceNumber} was not found in division {division}.");
        }
    }

    public string Dump(int division)
    {
        lock (_lock)
            return JsonConvert.SerializeObject(_data.GetValueOrDefault(division), Formatting.Indented);
    }

    #endregion
}

// Stand-in for the ZenneLor backend (the /v1 HTTP API and sign-in service): a plain in-memory server, not the real one.
using System.Net;
using System.Text.Json.Nodes;
using ZenneLor.Backend.StandIn;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
int port = Setting("ZENNELOR_BACKEND_PORT", 8000);
var accessTtl = TimeSpan.FromSeconds(Setting("ZENNELOR_BACKEND_ACCESS_TTL", 900));
var refreshTtl = TimeSpan.FromSeconds(Setting("ZENNELOR_BACKEND_REFRESH_TTL", 30 * 24 * 3600));
var admins = (config["ZENNELOR_BACKEND_ADMINS"] ?? "")
    .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
    .Select(email => email.ToLowerInvariant()).ToHashSet();
var linkTtl = TimeSpan.FromMinutes(5);
var codeTtl = TimeSpan.FromMinutes(15);

builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
var app = builder.Build();
var state = new State();
var tokens = new Tokens();

app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (Exception e) when (!context.Response.HasStarted)
    {
        Console.WriteLine(e);
        await Error(500, "Internal error.").ExecuteAsync(context);
    }

    Log($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
});

// Protected routes: a bearer this process signed, unexpired, for an account that exists.
var user = app.MapGroup("").AddEndpointFilter(async (invocation, next) =>
{
    var context = invocation.HttpContext;
    string header = context.Request.Headers.Authorization.ToString();
    var claims = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? tokens.Read(header[7..].Trim()) : null;
    Account me;
    lock (state.Gate)
    {
        me = claims == null ? null : state.ById((string)claims["sub"]);
    }

    if (me == null)
    {
        context.Response.Headers.WWWAuthenticate = "Bearer";
        return Error(401, "Not authenticated.");
    }

    context.Items["me"] = me;
    context.Items["admin"] = (string)claims["permissions"] == "admin";
    return await next(invocation);
});
var admin = user.MapGroup("").AddEndpointFilter(async (invocation, next) =>
    (bool)invocation.HttpContext.Items["admin"] ? await next(invocation) : Error(403, "Admin permission required."));

// ---- Accounts ----

app.MapPost("/v1/auth/login", async (HttpRequest request) =>
{
    if (!request.HasFormContentType)
    {
        return Error(400, "Send username and password as a form.");
    }

    var form = await request.ReadFormAsync();
    lock (state.Gate)
    {
        var account = state.ByEmail(form["username"]);
        return account != null && account.Checks(form["password"]) ? Issue(account) : Error(400, "Incorrect email or password.");
    }
});

app.MapPost("/v1/auth/refresh", async (HttpRequest request) =>
{
    string refresh = State.Text((await Body(request))?["refresh_token"]) ?? "";
    lock (state.Gate)
    {
        // Rotating: a refresh token is good once.
        if (!state.RefreshTokens.Remove(refresh, out var held) || held.Expires < DateTime.UtcNow || state.ById(held.AccountId) is not Account account)
        {
            return Error(401, "Invalid or expired refresh token.");
        }

        return Issue(account);
    }
});

// The launcher's token is an access token this stand-in issued; it is exchanged for a fresh pair.
user.MapGet("/v1/auth/token", (HttpContext context) => Locked(() => Issue(Me(context))));

app.MapPost("/v1/auth/register/code", async (HttpRequest request) =>
{
    var body = await Body(request);
    string email = State.Text(body?["email"])?.Trim();
    string problem = SignUpProblem(body, email);
    lock (state.Gate)
    {
        if (problem != null || state.ByEmail(email) != null)
        {
            return problem != null ? Error(400, problem) : Error(409, "An account with that email already exists.");
        }

        string code = Tokens.Code();
        state.SignUpCodes[email.ToLowerInvariant()] = (code, DateTime.UtcNow + codeTtl);
        Log($"sign-up code for {email}: {code}");
        return Results.Json(new { detail = $"We sent a code to {email}." });
    }
});

app.MapPost("/v1/auth/register", async (HttpRequest request) =>
{
    var body = await Body(request);
    string email = State.Text(body?["email"])?.Trim();
    string problem = SignUpProblem(body, email);
    if (problem != null)
    {
        return Error(400, problem);
    }

    string key = email.ToLowerInvariant();
    lock (state.Gate)
    {
        if (state.Accounts.ContainsKey(key))
        {
            return Error(409, "An account with that email already exists.");
        }

        if (!state.SignUpCodes.TryGetValue(key, out var pending) || pending.Expires < DateTime.UtcNow
            || !Tokens.SameCode(pending.Code, State.Text(body["email_code"])))
        {
            return Error(400, "That code isn't valid or has expired.");
        }

        state.SignUpCodes.Remove(key);
        var account = new Account { Email = email };
        account.SetPassword(State.Text(body["password"]));
        account.Accept(body["agreements"]);
        state.Accounts[key] = account;
        Log($"account {account.Id} created for {email}");
        if (!string.IsNullOrWhiteSpace(State.Text(body["product_key"])))
        {
            Log($"product key for {email} refused (no licence server): the account has no access tier");
        }

        return Issue(account);
    }
});

app.MapPost("/v1/auth/forgot-password", async (HttpRequest request) =>
{
    string email = State.Text((await Body(request))?["email"])?.Trim();
    if (string.IsNullOrEmpty(email))
    {
        return Error(400, "Enter your email address.");
    }

    lock (state.Gate)
    {
        if (state.ByEmail(email) is Account account)
        {
            string code = Tokens.Code();
            state.ResetCodes[account.Id] = (code, DateTime.UtcNow + codeTtl);
            Log($"password reset code for {account.Email}: {code}");
        }
        else
        {
            Log($"password reset asked for {email}: no such account, no code sent");
        }
    }

    return Results.Json(new { detail = "If that address has an account, a code is on its way." });
});

app.MapPost("/v1/auth/reset-password", async (HttpRequest request) =>
{
    var body = await Body(request);
    string password = State.Text(body?["new_password"]);
    string problem = PasswordProblem(password, State.Text(body?["confirm_new_password"]));
    if (problem != null)
    {
        return Error(400, problem);
    }

    lock (state.Gate)
    {
        var account = state.ByEmail(State.Text(body["email"]));
        if (account == null || !state.ResetCodes.TryGetValue(account.Id, out var pending) || pending.Expires < DateTime.UtcNow
            || !Tokens.SameCode(pending.Code, State.Text(body["code"])))
        {
            return Error(400, "That code isn't valid or has expired.");
        }

        state.ResetCodes.Remove(account.Id);
        account.SetPassword(password);
        foreach (string stale in state.RefreshTokens.Where(entry => entry.Value.AccountId == account.Id).Select(entry => entry.Key).ToList())
        {
            state.RefreshTokens.Remove(stale);
        }

        Log($"password reset for {account.Email}; its refresh tokens are revoked");
        return Results.Json(true);
    }
});

user.MapGet("/v1/auth/account-secret", (HttpContext context) => Results.Json(new { account_secret = Me(context).Secret }));

user.MapPost("/v1/users/me/change-password", async (HttpContext context) =>
{
    if (!context.Request.HasFormContentType)
    {
        return Error(400, "Send the passwords as a form.");
    }

    var form = await context.Request.ReadFormAsync();
    string problem = PasswordProblem(form["new_password"], form["confirm_new_password"]);
    lock (state.Gate)
    {
        var me = Me(context);
        if (!me.Checks(form["old_password"]))
        {
            return Error(400, "Your current password isn't right.");
        }

        if (problem != null)
        {
            return Error(400, problem);
        }

        me.SetPassword(form["new_password"]);
        Log($"password changed for {me.Email}");
        return Results.Json(true);
    }
});

// The licence server is not stood in: every key is refused, as the client's invalid-key path expects.
user.MapPost("/v1/users/me/product-keys", async (HttpContext context) =>
{
    if (string.IsNullOrWhiteSpace(State.Text((await Body(context.Request))?["product_key"])))
    {
        return Error(400, "Enter a product key.");
    }

    Log($"product key for {Me(context).Email} refused (no licence server)");
    return Error(400, "That key isn't valid.");
});

user.MapPost("/v1/users/me/agreements", async (HttpContext context) =>
{
    var body = await Body(context.Request);
    lock (state.Gate)
    {
        return Me(context).Accept(body?["agreements"]) > 0 ? Issue(Me(context)) : Error(400, "No agreements to accept.");
    }
});

// ---- Inventory and bundles ----

user.MapGet("/v1/inventory", (HttpContext context) =>
{
    string platform = context.Request.Query["platform"], engine = context.Request.Query["engine"];
    if (platform is not (null or "mac" or "win") || engine is not (null or "urp" or "builtin"))
    {
        return Error(400, "platform must be mac or win, engine urp or builtin.");
    }

    bool isAdmin = IsAdmin(context);
    string language = context.Request.Headers.AcceptLanguage.ToString().Split(',')[0].Split(';')[0].Trim();
    return Locked(() => Results.Json(state.Items.Values
        .Where(item => isAdmin || (item.Active && item.IsPublished))
        .Select(item => state.InventoryView(item, language, state.BundlesOf(item.Id)
            .Where(bundle => (isAdmin || bundle.Active)
                && (platform == null || (platform == "mac" ? bundle.IsMac : bundle.IsWin))
                && (engine == null || (engine == "urp" ? bundle.IsUrp : bundle.IsBuiltin)))
            .Select(bundle => state.BundleView(bundle, Link(context.Request, bundle.Id)))))
        .ToList()));
});

user.MapGet("/v1/assetbundles/{id}/download", (HttpContext context, string id) => Locked(() =>
    state.Bundles.ContainsKey(id)
        ? Results.Json(new { url = Link(context.Request, id), expires_in = (int)linkTtl.TotalSeconds })
        : Error(404, "No such asset bundle.")));

// An encrypted bundle's content key, wrapped under the caller's account secret; a plain bundle answers 409.
user.MapPost("/v1/assetbundles/{id}/grant", (HttpContext context, string id) => Locked(() =>
    !state.Bundles.TryGetValue(id, out var bundle) ? Error(404, "No such asset bundle.")
    : bundle.Cek == null ? Error(409, "This asset bundle is not encrypted.")
    : Results.Json(new
    {
        bundle_id = id,
        content_hash = bundle.ContentHash,
        wrap_mode = "account",
        wrapped_cek = Tokens.WrapCek(Convert.FromBase64String(Me(context).Secret), id, bundle.Cek),
    })));

// The "presigned" storage link the download route hands out.
app.MapGet("/files/assetbundles/{id}", (HttpRequest request, string id) =>
{
    string expires = request.Query["expires"];
    if (!tokens.Verify(id + ":" + expires, request.Query["sig"])
        || !long.TryParse(expires, out long at) || at < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
    {
        return Error(403, "This download link has expired or is not valid.");
    }

    return Locked(() => state.Bundles.TryGetValue(id, out var bundle)
        ? Results.Bytes(bundle.Bytes, "application/octet-stream")
        : Error(404, "No such asset bundle."));
});

admin.MapPatch("/v1/assetbundles/{id}", async (HttpRequest request, string id) =>
{
    if (!request.HasFormContentType)
    {
        return Error(400, "Send the bundle fields as a form.");
    }

    var form = await request.ReadFormAsync();
    lock (state.Gate)
    {
        if (!state.Bundles.TryGetValue(id, out var bundle))
        {
            return Error(404, "No such asset bundle.");
        }

        string problem = bundle.Apply(form);
        return problem != null ? Error(400, problem) : Results.Json(state.BundleView(bundle, Link(request, id)));
    }
});

admin.MapPost("/v1/assetbundles", async (HttpRequest request) =>
{
    if (!request.HasFormContentType)
    {
        return Error(400, "Send the bundle as multipart form data.");
    }

    var form = await request.ReadFormAsync();
    var file = form.Files["bundle_file"];
    if (file == null || file.Length == 0)
    {
        return Error(400, "A bundle file is required.");
    }

    using var bytes = new MemoryStream();
    await file.CopyToAsync(bytes);
    lock (state.Gate)
    {
        if (!state.Items.ContainsKey(form["item_id"].ToString()))
        {
            return Error(404, "No such item.");
        }

        var bundle = new Bundle { Id = Guid.NewGuid().ToString(), BundleId = file.FileName, ItemId = form["item_id"] };
        string problem = bundle.Apply(form);
        if (problem != null)
        {
            return Error(400, problem);
        }

        state.AddBundle(bundle, bytes.ToArray());
        Log($"bundle {bundle.Id} ({bundle.BundleId}, {bundle.Bytes.Length} bytes) uploaded to {bundle.ItemId}");
        return Results.Json(state.BundleView(bundle, Link(request, bundle.Id)));
    }
});

admin.MapDelete("/v1/assetbundles/{id}", (HttpRequest request, string id) => Locked(() =>
{
    if (!state.Bundles.TryGetValue(id, out var bundle))
    {
        return Error(404, "No such asset bundle.");
    }

    bundle.Active = false;
    return Results.Json(state.BundleView(bundle, Link(request, id)));
}));

// ---- Registry administration ----

admin.MapGet("/v1/items", (HttpRequest request) =>
    Locked(() => Page(request, state.Items.Values.Select(item => state.RegistryView(item, bundle => Link(request, bundle.Id))))));

admin.MapGet("/v1/items/{id}", (HttpRequest request, string id) => Locked(() =>
    state.Items.TryGetValue(id, out var item)
        ? Results.Json(state.RegistryView(item, bundle => Link(request, bundle.Id)))
        : Error(404, "No such item.")));

admin.MapPatch("/v1/items/{id}", async (HttpRequest request, string id) =>
{
    var body = await Body(request);
    lock (state.Gate)
    {
        if (!state.Items.TryGetValue(id, out var item))
        {
            return Error(404, "No such item.");
        }

        string problem = body == null ? "Send the changes as a JSON object." : state.Patch(item, body);
        return problem != null ? Error(400, problem) : Results.Json(state.RegistryView(item, bundle => Link(request, bundle.Id)));
    }
});

admin.MapPost("/v1/items", async (HttpRequest request) =>
{
    var body = await Body(request);
    if (string.IsNullOrWhiteSpace(State.Text(body?["name"])))
    {
        return Error(400, "A new item needs a name.");
    }

    lock (state.Gate)
    {
        var item = new Item { Id = Guid.NewGuid().ToString() };
        string problem = state.Patch(item, body);
        if (problem != null)
        {
            return Error(400, problem);
        }

        state.Items[item.Id] = item;
        Log($"item {item.Id} ({item.Name}) created");
        return Results.Json(state.RegistryView(item, bundle => Link(request, bundle.Id)));
    }
});

admin.MapPut("/v1/items/{id}/translations/{language}", async (HttpRequest request, string id, string language) =>
{
    var body = await Body(request);
    lock (state.Gate)
    {
        if (!state.Items.TryGetValue(id, out var item))
        {
            return Error(404, "No such item.");
        }

        string name = State.Text(body?["name"]), description = State.Text(body?["description"]);
        item.Translations[language] = (name, description);
        return Results.Json(new { item_id = id, language, name, description });
    }
});

admin.MapPut("/v1/items/{id}/asset-folder/{folderId}", (HttpRequest request, string id, string folderId) => Locked(() =>
{
    if (!state.Items.TryGetValue(id, out var item) || !state.Folders.ContainsKey(folderId))
    {
        return Error(404, "No such item or asset folder.");
    }

    item.AssetFolderId = folderId;
    return Results.Json(state.RegistryView(item, bundle => Link(request, bundle.Id)));
}));

admin.MapGet("/v1/asset-folders", (HttpRequest request) =>
    Locked(() => Page(request, state.Folders.Select(folder => new { id = folder.Key, path = folder.Value }))));

admin.MapPost("/v1/asset-folders", async (HttpRequest request) =>
{
    var body = await Body(request);
    string path = State.Text(body?["path"]);
    if (string.IsNullOrWhiteSpace(path) || string.IsNullOrEmpty(State.Text(body["content_hash"])) || string.IsNullOrEmpty(State.Text(body["s3_key"])))
    {
        return Error(400, "A folder needs its path, content_hash and s3_key.");
    }

    lock (state.Gate)
    {
        if (state.Folders.ContainsValue(path))
        {
            return Error(409, "That asset folder is already registered.");
        }

        string id = Guid.NewGuid().ToString();
        state.Folders[id] = path;
        return Results.Json(new { id, path });
    }
});

admin.MapGet("/v1/workflow-flags", (HttpRequest request) => Locked(() => Page(request, state.Flags.Keys.Select(state.FlagView))));

admin.MapPost("/v1/workflow-flags", async (HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
    string code = form["code"].ToString().Trim(), name = form["name"].ToString().Trim();
    if (code.Length == 0 || name.Length == 0)
    {
        return Error(400, "A workflow flag needs a code and a name.");
    }

    lock (state.Gate)
    {
        if (state.Flags.Values.Any(flag => flag.Code == code))
        {
            return Error(409, $"The workflow flag '{code}' already exists.");
        }

        int id = state.Flags.Keys.DefaultIfEmpty(0).Max() + 1;
        state.Flags[id] = (code, name);
        return Results.Json(state.FlagView(id));
    }
});

admin.MapGet("/v1/slots", (HttpRequest request) => Locked(() => Page(request, state.Slots.Select(slot => new { id = slot.Key, name = slot.Value }))));

admin.MapGet("/v1/categories", (HttpRequest request) => Locked(() => Page(request, state.Categories.Keys.Select(state.CategoryView))));

admin.MapGet("/v1/licenses", (HttpRequest request) => Locked(() => Page(request, state.Licenses.Select(license => new { id = license.Key, name = license.Value }))));

// ---- Outfits, post-FX, releases ----

user.MapGet("/v1/outfits", (HttpContext context) => Locked(() =>
    Results.Json(state.Outfits.Values.Where(outfit => outfit.Owner == Me(context).Id).Select(outfit => outfit.Body.DeepClone()).ToList())));

user.MapPost("/v1/outfits", async (HttpContext context) =>
{
    if (await Body(context.Request) is not JsonObject body)
    {
        return Error(400, "Send the outfit as a JSON object.");
    }

    string id = Guid.NewGuid().ToString();
    body["id"] = id;
    body["created_date"] = DateTime.UtcNow;
    lock (state.Gate)
    {
        state.Outfits[id] = new Owned { Owner = Me(context).Id, Body = body };
    }

    return Results.Json(new { id });
});

user.MapPut("/v1/outfits/{id}", async (HttpContext context, string id) =>
{
    var body = await Body(context.Request);
    lock (state.Gate)
    {
        if (!state.Outfits.TryGetValue(id, out var outfit) || outfit.Owner != Me(context).Id)
        {
            return Error(404, "No such outfit.");
        }

        if (body == null)
        {
            return Error(400, "Send the outfit as a JSON object.");
        }

        foreach (string kept in new[] { "id", "created_date", "url" })
        {
            body[kept] = outfit.Body[kept]?.DeepClone();
        }

        outfit.Body = body;
        return Results.Json(body.DeepClone());
    }
});

user.MapPost("/v1/outfits/image/{id}", async (HttpContext context, string id) =>
{
    using var png = new MemoryStream();
    await context.Request.Body.CopyToAsync(png);
    lock (state.Gate)
    {
        if (!state.Outfits.TryGetValue(id, out var outfit) || outfit.Owner != Me(context).Id)
        {
            return Error(404, "No such outfit.");
        }

        if (png.Length == 0)
        {
            return Error(400, "The image is empty.");
        }

        outfit.Png = png.ToArray();
        outfit.Body["url"] = $"{context.Request.Scheme}://{context.Request.Host}/files/outfits/{id}.png";
        return Results.Json(outfit.Body.DeepClone());
    }
});

app.MapGet("/files/outfits/{id}.png", (string id) => Locked(() =>
    state.Outfits.TryGetValue(id, out var outfit) && outfit.Png != null ? Results.Bytes(outfit.Png, "image/png") : Error(404, "No such image.")));

user.MapDelete("/v1/outfits/{id}", (HttpContext context, string id) => Locked(() =>
    state.Outfits.TryGetValue(id, out var outfit) && outfit.Owner == Me(context).Id && state.Outfits.Remove(id)
        ? Results.Json(new { id })
        : Error(404, "No such outfit.")));

user.MapPost("/v1/postfx", async (HttpContext context) =>
{
    if (await Body(context.Request) is not JsonObject body)
    {
        return Error(400, "Send the post effects as a JSON object.");
    }

    string id = Guid.NewGuid().ToString();
    lock (state.Gate)
    {
        state.PostFx[id] = new Owned { Owner = Me(context).Id, Body = body };
    }

    return Results.Json(new { id });
});

// No release configured: 404, which the client's update check reads as "up to date".
app.MapGet("/v1/app-releases/latest", (HttpRequest request) =>
{
    string platform = request.Query["platform"], version = config["ZENNELOR_BACKEND_RELEASE_VERSION"];
    if (string.IsNullOrEmpty(platform))
    {
        return Error(400, "platform is required.");
    }

    return string.IsNullOrEmpty(version)
        ? Error(404, $"No release is published for {platform}.")
        : Results.Json(new
        {
            platform,
            version,
            url = config["ZENNELOR_BACKEND_RELEASE_URL"],
            sha256 = config["ZENNELOR_BACKEND_RELEASE_SHA256"],
            size = 0L,
            signature = config["ZENNELOR_BACKEND_RELEASE_SIGNATURE"],
        });
});

app.MapFallback(() => Error(404, "Not Found"));

Log($"ZenneLor backend stand-in listening on http://127.0.0.1:{port}");
app.Run();

int Setting(string name, int fallback) => int.TryParse(config[name], out int value) && value > 0 ? value : fallback;

// A fresh access/refresh pair; the refresh lifetime is in minutes, as the client's SaveIssued reads it.
IResult Issue(Account account)
{
    string refresh = Tokens.Opaque();
    state.RefreshTokens[refresh] = (account.Id, DateTime.UtcNow + refreshTtl);
    return Results.Json(new
    {
        access_token = tokens.Access(account, admins.Contains(account.Email.ToLowerInvariant()), accessTtl),
        refresh_token = refresh,
        token_expiry = (int)Math.Ceiling(accessTtl.TotalMinutes),
        refresh_token_expiry = (int)Math.Ceiling(refreshTtl.TotalMinutes),
    });
}

string Link(HttpRequest request, string bundleId)
{
    long expires = DateTimeOffset.UtcNow.Add(linkTtl).ToUnixTimeSeconds();
    string signature = tokens.Sign(bundleId + ":" + expires);
    return $"{request.Scheme}://{request.Host}/files/assetbundles/{Uri.EscapeDataString(bundleId)}?expires={expires}&sig={signature}";
}

IResult Locked(Func<IResult> answer)
{
    lock (state.Gate)
    {
        return answer();
    }
}

static Account Me(HttpContext context) => (Account)context.Items["me"];

static bool IsAdmin(HttpContext context) => (bool)context.Items["admin"];

static IResult Error(int status, string detail) => Results.Json(new { detail }, statusCode: status);

static void Log(string line) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");

static async Task<JsonObject> Body(HttpRequest request)
{
    try
    {
        return JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject;
    }
    catch (System.Text.Json.JsonException)
    {
        return null;
    }
}

// _start/_end paging, as the registry list routes are called.
static IResult Page<T>(HttpRequest request, IEnumerable<T> all)
{
    int start = int.TryParse(request.Query["_start"], out int from) ? Math.Max(0, from) : 0;
    int end = int.TryParse(request.Query["_end"], out int to) ? to : int.MaxValue;
    return Results.Json(all.Skip(start).Take(Math.Max(0, end - start)).ToList());
}

static string PasswordProblem(string password, string confirm) =>
    string.IsNullOrEmpty(password) || password.Length < 8 ? "Your password needs at least 8 characters."
    : password != confirm ? "The passwords don't match."
    : null;

static string SignUpProblem(JsonObject body, string email) =>
    body == null ? "Send the sign-up details as JSON."
    : string.IsNullOrEmpty(email) || !email.Contains('@') ? "Enter your email address."
    : PasswordProblem(State.Text(body["password"]), State.Text(body["confirm_password"]));

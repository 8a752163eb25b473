// Stand-in for the Field Management cloud, for local runs and tests: not the real service. It listens on
// 127.0.0.1 (--urls, default http://127.0.0.1:5080), serves the files of {DataFolder}/downloads under
// /downloads/ (GET and HEAD), registers devices and issues their JWTs at auth/tokenRequest, and answers
// the device API that the Field Controller calls (devices/{cloudConnectorId}/...), keeping what it is
// sent in {StateFolder} so that a person or a test can read it back.
// Settings (command line --Name value, environment or appsettings): DataFolder (default "data", relative
// to the content root), StateFolder (default "state" beside the data folder), FieldConfigurationFile
// (default "downloads/field-configuration-v3.0.json", relative to the data folder), TokenLifetime
// (default 01:00:00) and TenantId (the tenant put in every device's claims).
using System.Buffers.Text;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;
using Microsoft.IdentityModel.Tokens;

const string Issuer = "field-management-api-stand-in";
const string Audience = "field-device";
string[] uploadKinds = ["status", "state", "properties"];

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}

// One "Request starting/finished" pair per request and this server's own lines; not the routing chatter.
builder.Logging.AddFilter("Microsoft.AspNetCore.Routing", LogLevel.Warning).AddFilter("Microsoft.AspNetCore.Http", LogLevel.Warning);

var settings = builder.Configuration;
var dataFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(settings["DataFolder"] ?? "data", builder.Environment.ContentRootPath));
var stateFolder = Path.GetFullPath(settings["StateFolder"] ?? Path.Combine(Path.GetDirectoryName(dataFolder)!, "state"), builder.Environment.ContentRootPath);
var configurationFile = Path.GetFullPath(settings["FieldConfigurationFile"] ?? "downloads/field-configuration-v3.0.json", dataFolder);
var tokenLifetime = TimeSpan.Parse(settings["TokenLifetime"] ?? "01:00:00");
var tenantId = Guid.Parse(settings["TenantId"] ?? "5e7d2c1a-0b3f-4c6e-9a8d-1f2e3d4c5b6a");

// A new key at each start: tokens issued before a restart are refused, and devices ask for new ones.
var signingKey = RandomNumberGenerator.GetBytes(64);
var credentials = new SigningCredentials(new SymmetricSecurityKey(signingKey), SecurityAlgorithms.HmacSha256);
var tokenHandler = new JwtSecurityTokenHandler();
var validation = new TokenValidationParameters
{
    ValidIssuer = Issuer,
    ValidAudience = Audience,
    IssuerSigningKey = credentials.Key,
    ValidateLifetime = true,
    ClockSkew = TimeSpan.Zero,
};

var devices = new DeviceStore(Path.Combine(stateFolder, "devices.json"));
var downloadsFolder = Path.Combine(dataFolder, "downloads");
Directory.CreateDirectory(downloadsFolder);

var app = builder.Build();
app.Logger.LogInformation("Serving {downloads} under /downloads; state in {state}; field configuration {file}.",
    downloadsFolder, stateFolder, configurationFile);

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(downloadsFolder),
    RequestPath = "/downloads",
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream",
});

app.MapGet("/health", () => Results.Text("Healthy"));

// An unknown (or empty) cloud connector id is registered with a new secret; a known one must bring its secret.
app.MapPost("/auth/tokenRequest", (TokenRequest request) =>
{
    var id = request.Connector?.CloudConnectorId ?? Guid.Empty;
    var device = id == Guid.Empty ? null : devices.Find(id);
    if (device is null)
    {
        id = id == Guid.Empty ? Guid.NewGuid() : id;
        device = devices.Register(id, tenantId);
        app.Logger.LogInformation("Registered device {id} (field device {fieldDeviceId}).", id, device.FieldDeviceId);
    }
    else if (!SecretsMatch(device.DeviceSecret, request.Connector?.DeviceSecret))
    {
        app.Logger.LogWarning("Refused a token request for {id}: wrong device secret.", id);
        return Results.Json(new { error = "The device secret does not match this cloud connector id." }, statusCode: 401);
    }

    devices.Touch(id, request.Identifiers, request.Environment);
    return Results.Json(new { token = IssueToken(id, device), deviceSecret = device.DeviceSecret });
});

app.MapGet("/devices", () => devices.All().Select(d => new
{
    CloudConnectorId = d.Key, d.Value.FieldDeviceId, d.Value.TenantId, d.Value.Encid, d.Value.RegisteredUtc, d.Value.LastTokenUtc,
}));

// The device API: a valid bearer token whose CloudConnectorId is the route's id.
var api = app.MapGroup("/devices/{id:guid}").AddEndpointFilter(async (context, next) =>
{
    var http = context.HttpContext;
    var header = http.Request.Headers.Authorization.ToString();
    ClaimsPrincipal principal;
    try
    {
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            throw new SecurityTokenException("A bearer token is required.");
        }

        principal = tokenHandler.ValidateToken(header["Bearer ".Length..].Trim(), validation, out _);
    }
    catch (Exception e) when (e is SecurityTokenException or ArgumentException)
    {
        http.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
        return Results.Json(new { error = e.Message }, statusCode: 401);
    }

    var routeId = Guid.Parse((string)http.Request.RouteValues["id"]!);
    var claims = JsonNode.Parse(principal.FindFirst("bpc_claims")?.Value ?? "{}");
    if (!Guid.TryParse(claims?["CloudConnectorId"]?.ToString(), out var tokenId) || tokenId != routeId)
    {
        return Results.Json(new { error = "The token is not for this cloud connector id." }, statusCode: 403);
    }

    if (devices.Find(routeId) is null)
    {
        return Results.Json(new { error = "This cloud connector id is not registered." }, statusCode: 401);
    }

    return await next(context);
});

api.MapGet("/configuration", () =>
    File.Exists(configurationFile) ? Results.File(configurationFile, "application/json") : Results.NotFound());

// Only a URL to a per-device upload location on this server; nothing is served there.
api.MapGet("/sasToken", (Guid id, HttpRequest request) =>
{
    var signature = Base64Url.EncodeToString(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes($"uploads/{id}")));
    return Results.Json($"{request.Scheme}://{request.Host}/uploads/{id}?sig={signature}");
});

foreach (var kind in uploadKinds)
{
    api.MapPost($"/{kind}", async (Guid id, HttpRequest request) =>
    {
        var body = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
        try
        {
            using var _ = JsonDocument.Parse(body);
        }
        catch (JsonException e)
        {
            return Results.Json(new { error = $"The {kind} body is not JSON: {e.Message}" }, statusCode: 400);
        }

        var file = UploadFile(id, kind);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllTextAsync(file + ".tmp", body);
        File.Move(file + ".tmp", file, overwrite: true);
        app.Logger.LogInformation("Stored the {kind} of {id} ({length} characters).", kind, id, body.Length);
        return Results.NoContent();
    });

    // Read-back for people and tests; it needs no token.
    app.MapGet($"/devices/{{id:guid}}/{kind}", (Guid id) =>
        File.Exists(UploadFile(id, kind)) ? Results.File(UploadFile(id, kind), "application/json") : Results.NotFound());
}

app.Run();

string UploadFile(Guid id, string kind) => Path.Combine(stateFolder, "devices", id.ToString(), kind + ".json");

string IssueToken(Guid id, Device device)
{
    // bpc_claims is a JSON string inside the token, read by FieldControllerExecutionContext.
    var bpcClaims = JsonSerializer.Serialize(new
    {
        device.FieldDeviceId, CloudConnectorId = id, device.TenantId, ENCID = device.Encid,
    });
    var now = DateTime.UtcNow;
    var token = new JwtSecurityToken(Issuer, Audience,
        [new Claim(JwtRegisteredClaimNames.Sub, id.ToString()), new Claim("bpc_claims", bpcClaims)],
        notBefore: now, expires: now + tokenLifetime, signingCredentials: credentials);
    return tokenHandler.WriteToken(token);
}

static bool SecretsMatch(string expected, string? given) =>
    given is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(given));

record TokenRequest(ConnectorPart? Connector, Dictionary<string, List<string?>>? Identifiers, JsonObject? Environment);

record ConnectorPart(Guid CloudConnectorId, string? DeviceSecret);

class Device
{
    public required string DeviceSecret { get; init; }
    public Guid FieldDeviceId { get; init; }
    public Guid TenantId { get; init; }
    public int Encid { get; init; }
    public DateTimeOffset RegisteredUtc { get; init; }
    public DateTimeOffset? LastTokenUtc { get; set; }
    public Dictionary<string, List<string?>>? Identifiers { get; set; }
    public JsonObject? Environment { get; set; }
}

/// <summary>The registered devices, kept in one JSON file (cloud connector id → device) and rewritten on each change.</summary>
class DeviceStore(string file)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly Lock _gate = new();
    private readonly Dictionary<Guid, Device> _devices =
        File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<Guid, Device>>(File.ReadAllText(file), Json) ?? [] : [];

    public Device? Find(Guid id)
    {
        lock (_gate) return _devices.GetValueOrDefault(id);
    }

    public KeyValuePair<Guid, Device>[] All()
    {
        lock (_gate) return [.. _devices];
    }

    public Device Register(Guid id, Guid tenantId)
    {
        lock (_gate)
        {
            var device = new Device
            {
                DeviceSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                FieldDeviceId = Guid.NewGuid(),
                TenantId = tenantId,
                Encid = _devices.Count == 0 ? 1 : _devices.Values.Max(d => d.Encid) + 1,
                RegisteredUtc = DateTimeOffset.UtcNow,
            };
            _devices[id] = device;
            Save();
            return device;
        }
    }

    public void Touch(Guid id, Dictionary<string, List<string?>>? identifiers, JsonObject? environment)
    {
        lock (_gate)
        {
            var device = _devices[id];
            (device.LastTokenUtc, device.Identifiers, device.Environment) = (DateTimeOffset.UtcNow, identifiers ?? device.Identifiers, environment ?? device.Environment);
            Save();
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(_devices, Json));
        File.Move(file + ".tmp", file, overwrite: true);
    }
}

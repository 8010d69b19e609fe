// Microsoft Entra ID stand-in for local runs and tests: an OpenID Connect provider with Entra's URL shapes
// (discovery, signing keys, authorize, token: authorization_code and client_credentials), on this machine.
// Start: dotnet run --project stubs/Entra -- --urls https://127.0.0.1:7444 --client-id ID --client-secret SECRET [--tenant-id TENANT]
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
string clientId = app.Configuration["client-id"] ?? throw new ArgumentException("--client-id is required");
string clientSecret = app.Configuration["client-secret"] ?? throw new ArgumentException("--client-secret is required");
string? onlyTenant = app.Configuration["tenant-id"];   // when given, other tenants are "not found"
var rsa = RSA.Create(2048);
var kid = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
var codes = new ConcurrentDictionary<string, Grant>();

string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
string Issuer(HttpContext c, string t) => $"{c.Request.Scheme}://{c.Request.Host}/{t}/v2.0";
string Jwt(Dictionary<string, object> claims)
{
    var body = B64(JsonSerializer.SerializeToUtf8Bytes(new { typ = "JWT", alg = "RS256", kid })) + "." + B64(JsonSerializer.SerializeToUtf8Bytes(claims));
    return body + "." + B64(rsa.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
}
IResult Error(int status, string error, string description) =>
    Results.Json(new { error, error_description = description }, statusCode: status);
string Html(string s) => WebUtility.HtmlEncode(s);
bool TenantKnown(string t) => string.IsNullOrEmpty(onlyTenant) || string.Equals(t, onlyTenant, StringComparison.OrdinalIgnoreCase);
Dictionary<string, object> BaseClaims(HttpContext c, string t, string aud)
{
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    return new() { ["aud"] = aud, ["iss"] = Issuer(c, t), ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600, ["tid"] = t, ["ver"] = "2.0" };
}

app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (HttpContext c, string tenant) =>
{
    if (!TenantKnown(tenant)) return Error(400, "invalid_tenant", $"AADSTS90002: Tenant '{tenant}' not found.");
    var root = $"{c.Request.Scheme}://{c.Request.Host}/{tenant}";
    return Results.Json(new
    {
        issuer = Issuer(c, tenant), authorization_endpoint = $"{root}/oauth2/v2.0/authorize", token_endpoint = $"{root}/oauth2/v2.0/token",
        jwks_uri = $"{root}/discovery/v2.0/keys", response_types_supported = new[] { "code" },
        response_modes_supported = new[] { "form_post" }, subject_types_supported = new[] { "pairwise" },
        id_token_signing_alg_values_supported = new[] { "RS256" }, scopes_supported = new[] { "openid", "profile", "email", "offline_access" },
        token_endpoint_auth_methods_supported = new[] { "client_secret_post" },
        claims_supported = new[] { "sub", "iss", "aud", "exp", "iat", "nbf", "nonce", "name", "preferred_username", "email", "oid", "tid", "ver" },
    });
});

app.MapGet("/{tenant}/discovery/v2.0/keys", () =>
{
    var p = rsa.ExportParameters(false);
    return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid, n = B64(p.Modulus!), e = B64(p.Exponent!) } } });
});

// GET shows the one-field sign-in page; its POST (Sign in or Cancel) answers the client at redirect_uri.
app.MapMethods("/{tenant}/oauth2/v2.0/authorize", ["GET", "POST"], async (HttpContext c, string tenant) =>
{
    var q = c.Request.HasFormContentType ? (await c.Request.ReadFormAsync()).ToDictionary(k => k.Key, k => k.Value.ToString())
                                          : c.Request.Query.ToDictionary(k => k.Key, k => k.Value.ToString());
    string P(string k) => q.TryGetValue(k, out var v) ? v : "";
    if (!TenantKnown(tenant)) return Results.Content($"AADSTS90002: Tenant '{Html(tenant)}' not found.", "text/plain", statusCode: 400);
    if (P("client_id") != clientId) return Results.Content($"AADSTS700016: Application with identifier '{Html(P("client_id"))}' was not found in the directory.", "text/plain", statusCode: 400);
    if (!Uri.TryCreate(P("redirect_uri"), UriKind.Absolute, out _)) return Results.Content("AADSTS900144: The request must contain a valid 'redirect_uri'.", "text/plain", statusCode: 400);
    var carried = string.Concat(q.Where(kv => kv.Key is not ("username" or "action")).Select(kv => $"<input type=hidden name=\"{Html(kv.Key)}\" value=\"{Html(kv.Value)}\">"));
    if (c.Request.Method == "GET")
        return Results.Content($"<!doctype html><title>Sign in (Entra stand-in)</title><h3>Sign in to tenant {Html(tenant)}</h3><form method=post>{carried}" +
            "<label>Username <input name=username autofocus></label> <button name=action value=signin>Sign in</button> <button name=action value=cancel>Cancel</button></form>", "text/html");
    var answer = new Dictionary<string, string> { ["state"] = P("state") };
    // Any non-blank username signs in, with no password or account lookup; Entra ID authenticates
    // the user against the directory before it issues a code.
    if (P("action") == "cancel" || string.IsNullOrWhiteSpace(P("username")))
    {
        answer["error"] = "access_denied";
        answer["error_description"] = "AADSTS65004: User declined to consent to access the app.";
    }
    else
    {
        answer["code"] = B64(RandomNumberGenerator.GetBytes(32));
        codes[answer["code"]] = new Grant(tenant, P("redirect_uri"), P("nonce"), P("code_challenge"), P("username").Trim(), DateTime.UtcNow.AddMinutes(10));
    }
    // The answer is always posted back as a self-submitting form, whatever response_mode the
    // client asked for; Entra ID returns the code in the query string unless form_post or another
    // mode is requested.
    return Results.Content($"<!doctype html><body onload=\"document.forms[0].submit()\"><form method=post action=\"{Html(P("redirect_uri"))}\">" +
        string.Concat(answer.Select(kv => $"<input type=hidden name=\"{kv.Key}\" value=\"{Html(kv.Value)}\">")) + "<noscript><button>Continue</button></noscript></form>", "text/html");
});

app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpContext c, string tenant) =>
{
    if (!c.Request.HasFormContentType) return Error(400, "invalid_request", "AADSTS900144: The request body must contain the following parameter: 'grant_type'.");
    var f = await c.Request.ReadFormAsync();
    // The client is read only from the form body (client_secret_post); Entra ID also accepts an
    // HTTP Basic Authorization header, which this stub turns away as an unknown application
    // because the form then has an empty client_id.
    string id = f["client_id"].ToString(), secret = f["client_secret"].ToString();
    if (!TenantKnown(tenant)) return Error(400, "invalid_request", $"AADSTS90002: Tenant '{tenant}' not found.");
    if (id != clientId) return Error(400, "unauthorized_client", $"AADSTS700016: Application with identifier '{id}' was not found in the directory '{tenant}'.");
    if (secret != clientSecret) return Error(401, "invalid_client", $"AADSTS7000215: Invalid client secret provided. Ensure the secret being sent in the request is the client secret value, not the client secret ID, for a secret added to app '{id}'.");
    var grantType = f["grant_type"].ToString();
    if (grantType == "client_credentials")
    {
        var scope = f["scope"].ToString();
        if (!scope.EndsWith("/.default")) return Error(400, "invalid_scope", $"AADSTS1002012: The provided value for scope '{scope}' is not valid. Client credential flows must have a scope value with /.default suffixed to the resource identifier (application ID URI).");
        var token = BaseClaims(c, tenant, scope[..^"/.default".Length]);
        token["appid"] = id; token["oid"] = id; token["sub"] = id; token["idtyp"] = "app";
        return Results.Json(new { token_type = "Bearer", expires_in = 3599, ext_expires_in = 3599, access_token = Jwt(token) });
    }
    if (grantType != "authorization_code") return Error(400, "unsupported_grant_type", $"AADSTS70003: The app requested an unsupported grant type '{grantType}'.");
    if (!codes.TryRemove(f["code"].ToString(), out var g) || g.Expires < DateTime.UtcNow || g.Tenant != tenant || g.RedirectUri != f["redirect_uri"].ToString())
        return Error(400, "invalid_grant", "AADSTS70000: The provided authorization code is invalid, expired or was already redeemed.");
    if (g.CodeChallenge != "" && g.CodeChallenge != B64(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString()))))
        return Error(400, "invalid_grant", "AADSTS501481: The Code_Verifier does not match the code_challenge supplied in the authorization request.");
    // The object ID is derived from the lower-cased username, so one name always maps to one oid
    // across runs; Entra ID assigns the oid when the account is created in the directory.
    var oid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(g.User.ToLowerInvariant()))).ToString();
    var claims = BaseClaims(c, tenant, id);
    claims["sub"] = B64(SHA256.HashData(Encoding.UTF8.GetBytes(oid + id)));
    claims["oid"] = oid;
    claims["preferred_username"] = g.User;
    claims["email"] = g.User;
    claims["name"] = g.User.Split('@')[0];
    if (g.Nonce != "") claims["nonce"] = g.Nonce;
    var access = BaseClaims(c, tenant, "00000003-0000-0000-c000-000000000000");
    access["oid"] = oid; access["upn"] = g.User; access["scp"] = "openid profile email";
    // No refresh_token is returned, even though discovery lists offline_access; Entra ID returns
    // one when offline_access was requested.
    return Results.Json(new { token_type = "Bearer", scope = "openid profile email", expires_in = 3599, ext_expires_in = 3599, access_token = Jwt(access), id_token = Jwt(claims) });
});

app.Run();

record Grant(string Tenant, string RedirectUri, string Nonce, string CodeChallenge, string User, DateTime Expires);

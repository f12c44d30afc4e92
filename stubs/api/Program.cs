// Stand-in for the ElraVex profiles API server, for local runs and tests only (not the real server).
// Run from the repository root: dotnet run --project stubs/api [-- <settings.json> <folder with signing-key.txt, profiles.json>]

using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ApiStub;

internal static class Program
{
    private const string Protocol = "ralrania-profiles-v1";
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    [DllImport("libsodium")]
    private static extern int sodium_init();

    [DllImport("libsodium")]
    private static extern int crypto_box_seal(byte[] c, byte[] m, ulong mlen, byte[] pk);

    [DllImport("libsodium")]
    private static extern int crypto_sign_detached(byte[] sig, out ulong siglen, byte[] m, ulong mlen, byte[] sk);

    private static int Main(string[] args)
    {
        var settingsPath = args.Length > 0 ? args[0] : Path.Combine("src", "settings.json");
        var dataDir = args.Length > 1 ? args[1] : Path.Combine("stubs", "api");
        var prefix = JsonNode.Parse(File.ReadAllText(settingsPath))!["VPN_API_URL"]!.GetValue<string>();
        var secretKey = Convert.FromBase64String(File.ReadAllText(Path.Combine(dataDir, "signing-key.txt")).Trim());
        var profiles = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "profiles.json")))!.AsArray();
        if (sodium_init() < 0 || secretKey.Length != 64)
        {
            Console.Error.WriteLine("sodium_init failed or bad signing-key.txt");
            return 1;
        }

        var basePath = new Uri(prefix).AbsolutePath;
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine($"listening on {prefix}");
        var count = 0;
        while (true)
        {
            var ctx = listener.GetContext();
            var status = 404;
            JsonNode reply = new JsonObject { ["error"] = "not found" };
            try
            {
                var route = ctx.Request.HttpMethod == "POST" ? ctx.Request.Url!.AbsolutePath : "";
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                var body = Parse(reader.ReadToEnd());
                if (route == basePath + "profiles")
                {
                    (status, reply) = Profiles(body, profiles, secretKey);
                }
                else if (route == basePath + "statistics")
                {
                    (status, reply) = (400, new JsonObject { ["error"] = "bad body" });
                    if (body is not null)
                    {
                        Console.WriteLine($"statistics #{++count}: {body.ToJsonString(Json)}");
                        (status, reply) = (200, new JsonObject { ["count"] = count });
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                (status, reply) = (500, new JsonObject { ["error"] = "internal error" });
            }

            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString(Json));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }
    }

    private static (int, JsonNode) Profiles(JsonObject? body, JsonArray profiles, byte[] secretKey)
    {
        var key = new byte[32];
        var keyOk = body?["key"] is JsonValue k && k.TryGetValue<string>(out var text)
            && Convert.TryFromBase64String(text, key, out var length) && length == 32;
        var nonce = body?["nonce"] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
        if (!keyOk || nonce is null)
        {
            return (400, new JsonObject { ["error"] = "bad body" });
        }

        var payload = new JsonObject { ["protocol"] = Protocol, ["nonce"] = nonce, ["profiles"] = profiles.DeepClone() };
        var message = Encoding.UTF8.GetBytes(payload.ToJsonString(Json));
        var ciphertext = new byte[message.Length + 48];
        var signature = new byte[64];
        if (crypto_box_seal(ciphertext, message, (ulong)message.Length, key) != 0)
        {
            throw new InvalidOperationException("crypto_box_seal failed");
        }

        var signed = Encoding.UTF8.GetBytes(Protocol + "\0").Concat(ciphertext).ToArray();
        crypto_sign_detached(signature, out _, signed, (ulong)signed.Length, secretKey);
        return (200, new JsonObject { ["ciphertext"] = Convert.ToBase64String(ciphertext), ["signature"] = Convert.ToBase64String(signature) });
    }

    private static JsonObject? Parse(string text)
    {
        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CaltaTor.Core;

/// <summary>
/// End-to-end text of direct chats. Each account keeps a P-256 key pair in the vault under
/// keys-&lt;owner&gt; and publishes the public half as profiles.public_key (JWK). Both members derive
/// the same AES-256-GCM key from ECDH over their own private and the other's public key, bound to
/// the conversation, and text travels as "e2e:" + Base64(nonce | tag | ciphertext). The vault flag
/// encrypted-&lt;owner&gt; turns encryption on for new texts; media captions stay plain.
/// </summary>
public sealed class ChatCrypto(BackendClient api, Accounts accounts, IVault vault)
{
    private const string Prefix = "e2e:";

    /// <summary>
    /// A new key pair as { publicKeyJwk, privateKeyJwk }.
    /// </summary>
    public static JsonObject Generate()
    {
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var value = key.ExportParameters(true);
        try
        {
            var pair = Json.Obj(("publicKeyJwk", Json.Obj(("kty", "EC"), ("crv", "P-256"), ("x", Base64Url.EncodeToString(value.Q.X)), ("y", Base64Url.EncodeToString(value.Q.Y)))));
            var secret = pair["publicKeyJwk"]!.DeepClone().AsObject();
            secret["d"] = Base64Url.EncodeToString(value.D);
            pair["privateKeyJwk"] = secret;
            return pair;
        }
        finally { CryptographicOperations.ZeroMemory(value.D); }
    }

    /// <summary>
    /// Turns the owner's switch on. Without a key pair in the vault a new one is made and its
    /// public half published as the own profiles.public_key first; a failed write leaves it off.
    /// </summary>
    public async Task Enable(Lease lease)
    {
        accounts.Check(lease);
        if (vault.Read<JsonObject>("keys-" + lease.Owner) is null)
        {
            var pair = Generate();
            var rows = await api.Request(lease, "/rest/v1/profiles", "PATCH", Json.Obj(("public_key", pair["publicKeyJwk"]!.DeepClone())), new() { ["id"] = "eq." + lease.Owner });
            accounts.Check(lease);
            if (rows is not JsonArray { Count: 1 }) throw new ClientException("Ключ шифрования не удалось опубликовать.");
            vault.Write("keys-" + lease.Owner, pair);
        }
        vault.Write("encrypted-" + lease.Owner, true);
    }

    /// <summary>
    /// Decrypts "e2e:" texts in place: content becomes the plain text, e2e_content keeps what was
    /// sent and is_e2e is set. A text that cannot be opened keeps its content and gets
    /// decryption_error.
    /// </summary>
    public async Task Decode(Lease lease, Conversation chat, IReadOnlyList<Message> messages)
    {
        var sealedTexts = messages.Where(message => message.Content.StartsWith(Prefix, StringComparison.Ordinal)).ToList();
        if (sealedTexts.Count == 0) return;
        byte[]? key = null;
        try { key = await Key(lease, chat); }
        catch (ClientException) { /* Without keys every text stays unreadable. */ }
        try
        {
            foreach (var message in sealedTexts)
            {
                string wire = message.Content;
                try
                {
                    message.Data["content"] = Open(key ?? throw new CryptographicException(), chat, wire);
                    message.Data["e2e_content"] = wire;
                    message.Data["is_e2e"] = true;
                }
                catch (Exception error) when (error is CryptographicException or FormatException) { message.Data["decryption_error"] = true; }
            }
        }
        finally { if (key is not null) CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// The content to send: a direct chat's text is encrypted when asked to or when the owner's
    /// switch is on, and fails rather than going out plain when the keys are missing.
    /// </summary>
    public async Task<string> Prepare(Lease lease, Conversation chat, string kind, string text, bool encrypt)
    {
        accounts.Check(lease);
        if (kind != "text" || chat.Type != "direct" || !(encrypt || vault.Read<bool>("encrypted-" + lease.Owner))) return text;
        var key = await Key(lease, chat);
        try
        {
            var nonce = RandomNumberGenerator.GetBytes(12);
            var plain = Encoding.UTF8.GetBytes(text);
            var sealedText = new byte[28 + plain.Length];
            using (var aes = new AesGcm(key, 16))
                aes.Encrypt(nonce, plain, sealedText.AsSpan(28), sealedText.AsSpan(12, 16), Encoding.UTF8.GetBytes(Json.Id(chat.Id)));
            nonce.CopyTo(sealedText, 0);
            return Prefix + Convert.ToBase64String(sealedText);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private static string Open(byte[] key, Conversation chat, string wire)
    {
        var sealedText = Convert.FromBase64String(wire[Prefix.Length..]);
        if (sealedText.Length < 28) throw new CryptographicException();
        var plain = new byte[sealedText.Length - 28];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(sealedText.AsSpan(0, 12), sealedText.AsSpan(28), sealedText.AsSpan(12, 16), plain, Encoding.UTF8.GetBytes(Json.Id(chat.Id)));
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// The conversation key from the owner's private key and the peer's published public key.
    /// </summary>
    private async Task<byte[]> Key(Lease lease, Conversation chat)
    {
        accounts.Check(lease);
        var own = vault.Read<JsonObject>("keys-" + lease.Owner)?["privateKeyJwk"];
        string peer = Json.Id(chat.Peer ?? "");
        if (chat.Type != "direct" || own is null || peer.Length == 0) throw new ClientException("Ключи шифрования этого чата недоступны.");
        var rows = await api.Rows(lease, "profiles", new() { ["id"] = "eq." + peer, ["select"] = "id,public_key" });
        accounts.Check(lease);
        var published = rows.SingleOrDefault(row => Json.Id(Json.Text(row, "id")) == peer)?["public_key"]
            ?? throw new ClientException("Собеседник ещё не включил шифрование.");
        try
        {
            using var mine = Import(own, true);
            using var theirs = Import(published, false);
            return mine.DeriveKeyFromHash(theirs.PublicKey, HashAlgorithmName.SHA256, null, Encoding.UTF8.GetBytes("caltator-e2e-v1:" + Json.Id(chat.Id)));
        }
        catch (Exception error) when (error is CryptographicException or FormatException) { throw new ClientException("Ключи шифрования этого чата повреждены."); }
    }

    private static ECDiffieHellman Import(JsonNode jwk, bool secret)
    {
        if (Json.Text(jwk, "kty") != "EC" || Json.Text(jwk, "crv") != "P-256") throw new CryptographicException();
        return ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new() { X = Base64Url.DecodeFromChars(Json.Text(jwk, "x")), Y = Base64Url.DecodeFromChars(Json.Text(jwk, "y")) },
            D = secret ? Base64Url.DecodeFromChars(Json.Text(jwk, "d")) : null,
        });
    }
}

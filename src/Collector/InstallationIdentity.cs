// Clé Ed25519 propre à cette installation : elle signe les demandes de licence et de catalogue.
namespace Peldevik.Collector;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

internal sealed class InstallationIdentity
{
    private readonly Ed25519PrivateKeyParameters key;

    /// <summary>
    /// The private key is kept in the directory, protected like TrustStore's caches, and made on
    /// the first start only.
    /// </summary>
    public InstallationIdentity(string directory)
    {
        var file = Path.Combine(directory, "installation.dpapi");
        if (File.Exists(file))
            key = new Ed25519PrivateKeyParameters(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser), 0);
        else
        {
            key = new Ed25519PrivateKeyParameters(new SecureRandom());
            AtomicFile.Write(file, ProtectedData.Protect(key.GetEncoded(), null, DataProtectionScope.CurrentUser));
        }
        PublicKey = Convert.ToHexString(key.GeneratePublicKey().GetEncoded());
    }

    public string PublicKey { get; }

    /// <summary>
    /// Signs METHOD, path, installation, time, nonce and the body's SHA-256, one per line. A
    /// relative URI is resolved against Settings.Server, as HttpClient will send it.
    /// </summary>
    public void Sign(HttpRequestMessage request, string installation, byte[] body)
    {
        var uri = request.RequestUri!.IsAbsoluteUri ? request.RequestUri : new Uri(new Uri(Settings.Server), request.RequestUri);
        var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var nonce = new byte[16];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
        var nonceText = Convert.ToHexString(nonce);
        var text = Encoding.UTF8.GetBytes($"{request.Method.Method}\n{uri.AbsolutePath}\n{installation}\n{time}\n{nonceText}\n" +
            Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant());
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(text, 0, text.Length);
        request.Headers.Add("X-Collector-Time", time);
        request.Headers.Add("X-Collector-Nonce", nonceText);
        request.Headers.Add("X-Collector-Signature", Convert.ToBase64String(signer.GenerateSignature()));
    }
}

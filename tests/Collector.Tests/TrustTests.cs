/*
 * Tests the licence and catalogue sync, the installation key and the reader fingerprint. FakeHttp
 * sends every request to a local function that plays the server. Sign wraps its payloads in signed
 * envelopes made with a test key, and that key's public half is given to TrustStore. Verifies
 * rebuilds the text the collector signs and checks the request headers against it.
 */
namespace Peldevik.Collector.Tests;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Peldevik.RfidManager.Models;

public class TrustTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "collector-tests", Guid.NewGuid().ToString("N"));
    private readonly Ed25519PrivateKeyParameters key = new(new Org.BouncyCastle.Security.SecureRandom());

    private byte[] Sign(object value)
    {
        // Uses the store's own serializer options, so the signed bytes match what the store
        // deserializes.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(value, TrustStore.Json);
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(payload, 0, payload.Length);
        // The envelope holds the payload in base64, its SHA-256 as uppercase hex and an Ed25519
        // signature over the raw payload bytes.
        return JsonSerializer.SerializeToUtf8Bytes(new Envelope(Convert.ToBase64String(payload),
            Convert.ToHexString(SHA256.HashData(payload)), Convert.ToBase64String(signer.GenerateSignature())), TrustStore.Json);
    }

    private static bool Verifies(HttpRequestMessage request, string installation, string publicKey, byte[] body)
    {
        string Header(string name) => request.Headers.GetValues(name).Single();
        // The signed text is method, path, installation, time header, nonce header and lowercase
        // hex SHA-256 of the body, joined by newlines. An empty body still contributes the hash of
        // zero bytes.
        var text = Encoding.UTF8.GetBytes($"{request.Method}\n{request.RequestUri!.AbsolutePath}\n{installation}\n{Header("X-Collector-Time")}\n" +
            $"{Header("X-Collector-Nonce")}\n{Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant()}");
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromHexString(publicKey), 0));
        verifier.BlockUpdate(text, 0, text.Length);
        return verifier.VerifySignature(Convert.FromBase64String(Header("X-Collector-Signature")));
    }

    [Fact]
    public async Task SyncSendsASignedLicenceRequestThenFetchesTheCatalogue()
    {
        var id = Guid.NewGuid().ToString();
        var calls = new List<string>();
        async Task<HttpResponseMessage> Respond(HttpRequestMessage request)
        {
            calls.Add(request.RequestUri!.AbsolutePath);
            if (request.Method == HttpMethod.Post)
            {
                var body = await request.Content!.ReadAsByteArrayAsync();
                // The licence request is checked against the public key it carries in its own
                // body.
                var publicKey = JsonDocument.Parse(body).RootElement.GetProperty("publicKey").GetString()!;
                Assert.True(Verifies(request, id, publicKey, body));
                // The licence is valid from one second ago for 365 days and grants "approved".
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Sign(new License("test", id, ["approved"],
                    DateTimeOffset.UtcNow.AddSeconds(-1), DateTimeOffset.UtcNow.AddDays(365), ["collector"]))) };
            }
            // The catalogue GET has no body. It must be signed by the key kept in dir, which is
            // the same key the licence request sent.
            Assert.True(Verifies(request, id, new InstallationIdentity(dir).PublicKey, []));
            // Lists one enabled chip mapped to 45 and one disabled chip. The test expects Lookup
            // to return null for the disabled one.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Sign(new Catalog("1", DateTimeOffset.UtcNow,
                [new("ABCD1234", 45, true), new("18F8D6A40CA2A0A2A0A8969F", 7777, false)]))) };
        }
        using var trust = new TrustStore(dir, id, key.GeneratePublicKey().GetEncoded(), new FakeHttp(Respond));
        var log = new List<string>();
        await trust.SyncAsync(["approved"], log.Add);
        // The licence is fetched before the catalogue, and both paths carry the server's base
        // path.
        Assert.Equal(["/remote-timing/api/collector/license", "/remote-timing/api/collector/catalog"], calls);
        // The sync log is shown if this assertion fails.
        Assert.True(trust.Authorized("approved"), string.Join("\n", log));
        Assert.False(trust.Authorized("other"));
        Assert.Equal(45, trust.Lookup("ABCD1234"));
        Assert.Null(trust.Lookup("18F8D6A40CA2A0A2A0A8969F"));

        using var race = new RaceEngine(100, dir, trust.Authorized, trust.Lookup);
        var now = DateTime.Now;
        race.Start(now);
        // Accepted from an authorized reader even though this chip is not in the catalogue.
        Assert.True(race.Accept(new Reading("19D1D6A404A2A022B08CBE19", "3000", "FFFF", -40, 1, now.AddMilliseconds(1), "UNO 1", "127.0.0.1", "approved")));
        // Refused because "other" is not authorized, yet the CSV check below still finds this
        // reading recorded.
        Assert.False(race.Accept(new Reading("ABCD1234", "1000", "FFFF", -40, 1, now.AddMilliseconds(2), "UNO 2", "127.0.0.2", "other")));
        race.Stop();
        var csv = File.ReadAllText(race.CsvPath!);
        Assert.Contains("PUCE NON RÉPERTORIÉE", csv);
        Assert.Contains("NON AUTORISÉ", csv);
    }

    [Fact]
    public void InstallationKeyIsKeptAndSignsTheBody()
    {
        var identity = new InstallationIdentity(dir);
        // 64 uppercase hex characters, which is a 32-byte Ed25519 public key.
        Assert.Matches("^[0-9A-F]{64}$", identity.PublicKey);
        // A second instance on the same folder returns the same key, so the key is stored on disk.
        Assert.Equal(identity.PublicKey, new InstallationIdentity(dir).PublicKey);
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/collector/license");
        identity.Sign(request, "installation", [1, 2, 3]);
        Assert.Equal("/remote-timing/api/collector/license", new Uri(new Uri(Settings.Server), request.RequestUri!).AbsolutePath);
        // The request is made absolute because Verifies reads AbsolutePath.
        request.RequestUri = new Uri(new Uri(Settings.Server), request.RequestUri!);
        Assert.True(Verifies(request, "installation", identity.PublicKey, [1, 2, 3]));
        // Changing one byte of the body makes verification fail.
        Assert.False(Verifies(request, "installation", identity.PublicKey, [1, 2, 4]));
    }

    [Fact]
    public void HardwareIdentityReadsArpAndIgnoresVersionAndPower()
    {
        // Parses Windows arp output with dashed lowercase addresses and returns uppercase,
        // colon-separated text.
        Assert.Equal("AA:BB:CC:DD:EE:0F", HardwareIdentity.ParseArp("Interface: 10.81.3.10 --- 0x4\r\n  Internet Address      Physical Address      Type\r\n  10.81.3.84            aa-bb-cc-dd-ee-0f     dynamic\r\n", "10.81.3.84"));
        Assert.Equal("AA:BB:CC:DD:EE:0F", HardwareIdentity.ParseArp("? (10.81.3.84) at aa:bb:cc:dd:ee:0f [ether] on eth0\n", "10.81.3.84"));
        Assert.Null(HardwareIdentity.ParseArp("? (10.81.3.84) at <incomplete> on eth0\n", "10.81.3.84"));
        Assert.Null(HardwareIdentity.ParseArp("? (10.81.3.841) at aa:bb:cc:dd:ee:0f [ether] on eth0\n", "10.81.3.84"));
        var id = HardwareIdentity.Fingerprint("AA:BB:CC:DD:EE:0F", new ReaderDeviceInfo("UNO", "1.0", 1));
        // Firmware version and power do not change the fingerprint, while the MAC address does.
        Assert.Equal(id, HardwareIdentity.Fingerprint("AA:BB:CC:DD:EE:0F", new ReaderDeviceInfo("UNO", "2.0", 1, PowerDbm: 30)));
        Assert.NotEqual(id, HardwareIdentity.Fingerprint("AA:BB:CC:DD:EE:10", new ReaderDeviceInfo("UNO", "1.0", 1)));
    }

    private sealed class FakeHttp(Func<HttpRequestMessage, Task<HttpResponseMessage>> send) : HttpMessageHandler
    {
        /// <summary>
        /// The cancellation token is ignored.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => send(request);
    }
}

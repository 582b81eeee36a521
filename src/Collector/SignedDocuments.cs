/*
 * TrustStore checks signed catalog and license documents and keeps them cached on disk, encrypted
 * with DPAPI for the current user. Verify unwraps an envelope holding a Base64 payload, its
 * SHA-256 in hex and an Ed25519 signature, and checks both against a 32-byte public key. Apply
 * validates each document and swaps it into place. Load runs Apply on the cached files without
 * rewriting them. SyncAsync fetches fresh copies and persists them. Lookup and Authorized read the
 * swapped-in EPC map and license through Volatile reads, so callers on other threads see either
 * the old set or the new one, never a mix.
 */
namespace Peldevik.Collector;
using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using Org.BouncyCastle.Crypto.Parameters; using Org.BouncyCastle.Crypto.Signers;
sealed record Envelope(string Payload, string Sha256, string Signature);
sealed record CatalogEntry(string Epc, int Number, bool Active);
sealed record Catalog(string Version, DateTimeOffset GeneratedAt, CatalogEntry[] Entries);
sealed record License(string ClientId, string InstallationId, string[] Readers, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt, string[] Features);
sealed class TrustStore:IDisposable
{
    readonly byte[] key; readonly string directory,installation; readonly HttpClient http; readonly InstallationIdentity identity; readonly SemaphoreSlim sync=new(1); Dictionary<string,int> numbers=new(StringComparer.Ordinal); License? license;
    /// <summary>
    /// Order matters: a missing license is reported first, then expiry. Any other stored license
    /// counts as valid offline.
    /// </summary>
    public Catalog? Catalog{get;private set;} public DateTimeOffset? LastSync{get;private set;} public string LicenseStatus=>license is null?"VALIDATION REQUISE":license.ExpiresAt<DateTimeOffset.UtcNow?"LICENCE EXPIRÉE":"LICENCE HORS LIGNE VALIDE";
    string? etag;
    public TrustStore(string directory,string installation,byte[] key,HttpMessageHandler? handler=null){this.directory=directory;this.installation=installation;this.key=key;identity=new(directory);http=handler is null?new():new(handler);http.BaseAddress=new("https://collector-api.example/remote-timing/");http.Timeout=TimeSpan.FromSeconds(8);}
    public T Verify<T>(byte[] bytes)
    {
        // Ed25519 public keys are exactly 32 bytes, so any other length stops every verification.
        if(key.Length!=32) throw new InvalidDataException("Clé publique PELDEVIK non provisionnée.");
        var envelope=JsonSerializer.Deserialize<Envelope>(bytes,Json)??throw new InvalidDataException("Enveloppe absente");var payload=Convert.FromBase64String(envelope.Payload);
        // The hash is checked before the signature. FixedTimeEquals returns false when the lengths
        // differ, and malformed hex or Base64 throws a FormatException.
        if(!CryptographicOperations.FixedTimeEquals(SHA256.HashData(payload),Convert.FromHexString(envelope.Sha256)))throw new InvalidDataException("SHA-256 invalide");
        var verifier=new Ed25519Signer();verifier.Init(false,new Ed25519PublicKeyParameters(key,0));verifier.BlockUpdate(payload,0,payload.Length);
        if(!verifier.VerifySignature(Convert.FromBase64String(envelope.Signature)))throw new InvalidDataException("Signature Ed25519 invalide");
        // The payload is deserialized only after both checks pass. A JSON null is rejected as an
        // empty document.
        return JsonSerializer.Deserialize<T>(payload,Json)??throw new InvalidDataException("Document vide");
    }
    public void Load(Action<string> log)
    {
        foreach(var name in new[]{"catalog","license"})
        {
            try
            {
                // A missing cache file is skipped, and each document is tried separately, so a
                // corrupt catalog cache does not stop the license from loading.
                var file=Path.Combine(directory,name+".dpapi"); if(!File.Exists(file))continue;
                // persist is false because these bytes already are the cache.
                Apply(name,ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser),false);
            }
            catch(Exception ex){log("Cache "+name+" : "+ex.Message);}
        }
    }
    internal void Apply(string name,byte[] bytes,bool persist)
    {
        if(name=="catalog")
        {
            // Rejects a catalog dated more than 5 minutes ahead, and any catalog older than the
            // current one. An equal GeneratedAt is accepted.
            var catalog=Verify<Catalog>(bytes);if(string.IsNullOrWhiteSpace(catalog.Version)||catalog.GeneratedAt>DateTimeOffset.UtcNow.AddMinutes(5)||catalog.Entries is null)throw new InvalidDataException("Catalogue invalide");if(Catalog is not null&&catalog.GeneratedAt<Catalog.GeneratedAt)throw new InvalidDataException("Retour de version du catalogue refusé");var next=new Dictionary<string,int>(StringComparer.Ordinal);
            foreach(var entry in catalog.Entries)
            {
                // A canonical EPC is uppercase hex of 4 to 124 characters, in whole groups of 4,
                // and not all zeros: "00A1" passes, while "0a1b", "0000" and "0A1" fail.
                var canonical=Regex.IsMatch(entry.Epc,"^[0-9A-F]{4,124}$")&&entry.Epc.Length%4==0&&entry.Epc.Any(ch=>ch!='0');
                // Inactive entries are stored as 0 rather than left out. A single bad or duplicate
                // EPC rejects the whole catalog and keeps the previous one.
                if(!canonical||entry.Number is<1 or>999_999||!next.TryAdd(entry.Epc,entry.Active?entry.Number:0))throw new InvalidDataException("Entrée catalogue invalide ou dupliquée");
            }
            // The file is saved before the swap, and a save failure leaves the in-memory state
            // unchanged.
            if(persist)Save(name,bytes);Catalog=catalog;Volatile.Write(ref numbers,next);
        }
        else
        {
            var next=Verify<License>(bytes);if(next.InstallationId!=installation||string.IsNullOrWhiteSpace(next.ClientId)||next.Readers is null||next.Features is null||next.CreatedAt>DateTimeOffset.UtcNow.AddMinutes(5)||next.ExpiresAt<=next.CreatedAt)throw new InvalidDataException("Licence incompatible avec cette installation");if(persist)Save(name,bytes);Volatile.Write(ref license,next);
        }
    }
    void Save(string name,byte[] bytes)=>AtomicFile.Write(Path.Combine(directory,name+".dpapi"),ProtectedData.Protect(bytes,null,DataProtectionScope.CurrentUser));
    /// <summary>
    /// An inactive catalog entry (0) returns null without falling back to the codec. Only EPCs
    /// absent from the map are decoded, and only positive results count. Keys are ordinal, so a
    /// lowercase EPC misses the map.
    /// </summary>
    public int? Lookup(string epc){if(Volatile.Read(ref numbers).TryGetValue(epc,out var n))return n<=0?null:n;return ChronelecEpcCodec.TryDecode(epc,out n)&&n>0?n:null;}
    /// <summary>
    /// CreatedAt may be up to 5 minutes ahead to tolerate clock skew. The hardware id must be
    /// listed exactly (ordinal) and the "collector" feature present.
    /// </summary>
    public bool Authorized(string hardware){var current=Volatile.Read(ref license);return current is not null&&current.InstallationId==installation&&current.ExpiresAt>DateTimeOffset.UtcNow&&current.CreatedAt<=DateTimeOffset.UtcNow.AddMinutes(5)&&current.Features.Contains("collector")&&!String.IsNullOrEmpty(hardware)&&current.Readers.Contains(hardware,StringComparer.Ordinal);}
    public async Task SyncAsync(string[] readers,Action<string> log,CancellationToken ct=default)
    {
        // Serializes syncs so the ETag and Apply are never run concurrently.
        await sync.WaitAsync(ct);
        try
        {
            // The license is renewed only when readers are supplied. The catalog is fetched either
            // way.
            if(readers.Length>0)
            {
                // The catch keeps the cached license on any failure, including the 8-second
                // HttpClient timeout. Only a cancellation of ct itself propagates.
                try
                {
                    var body=JsonSerializer.SerializeToUtf8Bytes(new{installationId=installation,publicKey=identity.PublicKey,readers},Json);
                    using var request=new HttpRequestMessage(HttpMethod.Post,"api/collector/license"){Content=new ByteArrayContent(body)};
                    // The signature covers the exact body bytes sent. A non-success status throws,
                    // and the cached license is kept.
                    request.Content.Headers.ContentType=new("application/json");identity.Sign(request,installation,body);using var response=await http.SendAsync(request,ct);response.EnsureSuccessStatusCode();Apply("license",await ReadLimited(response,ct),true);log("Licence renouvelée.");
                }
                catch(Exception ex) when(ex is not OperationCanceledException||!ct.IsCancellationRequested){log("Licence : cache conservé. "+ex.Message);}
            }
            try
            {
                using var request=new HttpRequestMessage(HttpMethod.Get,"api/collector/catalog");identity.Sign(request,installation,Array.Empty<byte>());
                // With a stored ETag, the server can answer 304 and the current catalog stays in
                // use.
                if(etag is not null)request.Headers.TryAddWithoutValidation("If-None-Match",etag);
                // Only headers are awaited, so the body is streamed through ReadLimited.
                using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
                // The ETag is stored only after Apply succeeds, so a rejected catalog is requested
                // in full again next time.
                if(response.StatusCode!=System.Net.HttpStatusCode.NotModified){response.EnsureSuccessStatusCode();var bytes=await ReadLimited(response,ct);Apply("catalog",bytes,true);etag=response.Headers.ETag?.ToString();}
                // LastSync also advances on 304. Version is null if no catalog has ever loaded.
                LastSync=DateTimeOffset.Now;log("Catalogue vérifié : "+Catalog?.Version);
            }
            catch(Exception ex) when(ex is not OperationCanceledException||!ct.IsCancellationRequested){log("Catalogue hors ligne : dernier cache conservé. "+ex.Message);}
        }
        finally{sync.Release();}
    }
    /// <summary>
    /// The limit is 32 × 1024 × 1024 = 33,554,432 bytes, checked before each chunk of up to 8,192
    /// bytes is appended.
    /// </summary>
    static async Task<byte[]> ReadLimited(HttpResponseMessage response,CancellationToken ct){using var stream=await response.Content.ReadAsStreamAsync(ct);using var memory=new MemoryStream();var buffer=new byte[8192];int read;while((read=await stream.ReadAsync(buffer,ct))>0){if(memory.Length+read>32*1024*1024)throw new InvalidDataException("Téléchargement trop volumineux");memory.Write(buffer,0,read);}return memory.ToArray();}
    public void Dispose(){http.Dispose();sync.Dispose();}
    /// <summary>
    /// Shared by the envelope, the payloads and the license request body: camelCase on write,
    /// case-insensitive on read.
    /// </summary>
    internal static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=true};
}

/*
 * Runs an end-to-end check of the collector without reader hardware and writes one line per result
 * to self-test-results.txt beside the executable. It returns 0 when every assertion passes and 1
 * at the first failure. Pure checks come first: default settings, serial trigger parsing, frame
 * and status text, power payloads, region and modulation names, the generated WAV and the EPC
 * codec. RaceEngine instances are then driven with synthetic readings in a per-run temporary
 * folder. TrustStore is exercised against an in-process HTTP function that verifies the signed
 * license request and serves Ed25519-signed envelopes, then offline and after a restart. Readers
 * is run over FakeReader transports, and EliteDecoder is driven over loopback UDP by a local
 * socket playing the timing peer.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Peldevik.RfidManager.Models;
using Peldevik.RfidManager.Services;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Peldevik.Collector;

/// <summary>
/// Static entry point for the self-check; all checks inside Run share one temporary folder and one
/// result list.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// isolatedPorts binds both UDP sockets to ephemeral loopback ports instead of the default
    /// 2030/3030. The exit code comes from the try/catch: reaching the end of the try returns 0,
    /// and any exception, including a failed Assert, appends a FAIL line and returns 1.
    /// </summary>
    public static async Task<int> Run(bool isolatedPorts = false)
    {
        var result = new List<string>();
        // A fresh GUID-named folder under the current directory keeps the CSV files and
        // trust-store state of separate runs apart.
        string dir = Path.Combine(Environment.CurrentDirectory, ".collector-self-test", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // Assert throws with the title as message, so the first failed check ends the run
            // through the catch below; passing checks are recorded in order.
            void Assert(bool ok, string title) { if (!ok) throw new Exception(title); result.Add("PASS " + title); }
            // A fixed reference time lets the expected frames and status strings below be written
            // literally; readings are expressed as millisecond offsets from it.
            var now = new DateTime(2026, 10, 2, 14, 32, 8, 125);
            var settings = new Settings();
            Assert(settings.AudioBeepEnabled && settings.AudioBeepFrequency == 900 &&
                   settings.ManualBeepFrequency == 1000 &&
                   settings.AudioBeepDurationMilliseconds == 50 &&
                   settings.AudioBeepVolumePercent == 100,
                "Bips STA 900 Hz et MAN 1000 Hz, durée 50 ms et volume 100 % par défaut");
            Assert(settings.ManualTriggerEnabled && settings.ManualTriggerPort == "AUTO" &&
                   settings.ManualTriggerBaud == 115200,
                "Contacteur manuel activé en AUTO à 115200 bauds");
            // Surrounding whitespace, a trailing carriage return and letter case are ignored,
            // while other words such as READY are not triggers.
            Assert(ManualTrigger.IsTrigger("TRIGGER\r") &&
                   ManualTrigger.IsTrigger(" trigger ") &&
                   !ManualTrigger.IsTrigger("READY"),
                "Commande série TRIGGER stricte et insensible à la casse");
            Assert(Protocol.ManualFrame(new DateTime(2026, 1, 1, 0, 1, 2, 467)) ==
                "<MAN 000000 00:01'02\"467 01 01 1 1526>\r\n",
                "Trame MAN conforme à l'exemple Elite");
            // Six bytes are read as three big-endian 16-bit values in tenths of a dBm. 0x01 0x2C
            // is 300, so the current power is 30 dBm; 0x00 0x64 is 100, so the minimum is 10 dBm;
            // the last pair again gives a 30 dBm maximum. Compare with the three-byte payload
            // below, which is read as whole dBm.
            Assert(PowerProtocol.TryParse(new byte[] { 1, 44, 0, 100, 1, 44 }, 6, out var tenthsDbm) &&
                   tenthsDbm.CurrentDbm == 30 &&
                   tenthsDbm.MinimumDbm == 10 && tenthsDbm.MaximumDbm == 30 &&
                   tenthsDbm.Format == PowerWireFormat.TenthsDbmUInt16BigEndian,
                "");
            // Encoding reverses that: 30 dBm times ten is 300, written high byte first as 1, 44.
            Assert(PowerProtocol.BuildSetPayload(30, PowerWireFormat.TenthsDbmUInt16BigEndian)
                   .SequenceEqual(new byte[] { 1, 44 }),
                "Commande RCP standard 30 dBm encodée en valeur 300");
            // Each of the three bytes is one whole-dBm value: current 30, minimum 10, maximum 30.
            Assert(PowerProtocol.TryParse(new byte[] { 30, 10, 30 }, 3, out var wholeDbm) &&
                   wholeDbm.CurrentDbm == 30 && wholeDbm.MinimumDbm == 10 &&
                   wholeDbm.MaximumDbm == 30 &&
                   wholeDbm.Format == PowerWireFormat.LegacyWholeDbmByte,
                "");
            // The legacy format sends the dBm value as a single byte.
            Assert(PowerProtocol.BuildSetPayload(30, PowerWireFormat.LegacyWholeDbmByte)
                   .SequenceEqual(new byte[] { 30 }),
                "Commande de puissance compatible avec l'ancien firmware");
            // Region code 4 must be known and have both its long and its short description; code
            // 49 must be unknown.
            Assert(RadioRegions.IsKnown(4) && RadioRegions.Describe(4).Contains("Europe") &&
                   RadioRegions.ShortDescribe(4) == "Europe/ETSI",
                "Région RCP 0x04 reconnue comme Europe/ETSI");
            Assert(!RadioRegions.IsKnown(49),
                "Ancienne table de régions incompatible avec le QB0A rejetée");
            Assert(RadioModulation.Describe(0) == "Haute sensibilité" &&
                   RadioModulation.Describe(1).StartsWith("Haute densité") &&
                   RadioModulation.Describe(255) == "Personnalisé",
                "Modes de réception RCP correctement identifiés");
            // Bip système synthétisé localement : aucun fichier ni bibliothèque externe.
            var wav = AudioBeeper.CreateWave(900, 50, 100);
            // The total size is checked exactly, and the RIFF and WAVE tags at offsets 0 and 8
            // confirm a standard WAV header around the 900 Hz, 50 ms, full-volume tone.
            Assert(wav.Length == 4454 && Encoding.ASCII.GetString(wav, 0, 4) == "RIFF" &&
                   Encoding.ASCII.GetString(wav, 8, 4) == "WAVE",
                "Génération WAV du bip sans dépendance externe");
            // The status line carries the reference time plus one second with the milliseconds
            // dropped: 14:32:08.125 becomes 14h32'09".
            Assert(Protocol.Status(now) == "[14h32'09\" 00 00 10 10]\r\n", "STATUS exact +1 seconde");
            string frame = Protocol.Frame("B01", 45, now);
            const string payload = "B01 000045 14:32'08\"125 38 01 0 ";
            // The checksum is the sum of the payload's ASCII codes, trailing space included,
            // printed as four digits. Bib 45 is zero-padded to 000045, and the time keeps its
            // milliseconds after the double quote.
            Assert(frame == $"<{payload}{Encoding.ASCII.GetBytes(payload).Sum(x => (int)x):0000}>\r\n",
                "Format, espace final, six chiffres et checksum");
            // Valid codes must match exactly. The checks below show that one changed hex digit, an
            // unrelated candidate or lower-case hex each make TryDecode return false.
            Assert(ChronelecEpcCodec.TryDecode("19D1D6A404A2A022B08CBE19", out var chronelec221) &&
                   chronelec221 == 221,
                "Codec Chronelec hors ligne : EPC synthétique 221 validé matériellement");
            Assert(ChronelecEpcCodec.TryDecode("18F8D6A40CA2A0A2A0A8969F", out var chronelec7777) &&
                   chronelec7777 == 7777,
                "Codec Chronelec hors ligne : EPC synthétique 7777 validé matériellement");
            Assert(ChronelecEpcCodec.TryDecode("98F9D6748C82A0632C989E59", out var chronelec7000) &&
                   chronelec7000 == 7000,
                "Codec Chronelec : EPC PC 3400 observé décodé en numéro 7000");
            Assert(ChronelecEpcCodec.TryDecode("CE368EB9445194A356CC7F77", out var chronelec1) &&
                   chronelec1 == 1,
                "Codec Chronelec : EPC physique historique numéro 1");
            Assert(ChronelecEpcCodec.TryDecode("4D266D8360FD860ED3CB683A", out var chronelec201) &&
                   chronelec201 == 201,
                "Codec Chronelec : variante physique numéro 201");
            Assert(!ChronelecEpcCodec.TryDecode("9BD3D6E41786A86238BC3F59", out _),
                "Codec Chronelec : ancien candidat partiel rejeté");
            Assert(!ChronelecEpcCodec.TryDecode("19D1D6A404A2A022B084BE19", out _),
                "Codec Chronelec : bit fixe altéré rejeté");
            Assert(!ChronelecEpcCodec.TryDecode("19d1d6a404a2a022b08cbe19", out _),
                "Codec Chronelec : format canonique majuscule imposé");

            // A 100 ms duplicate window is used. Only the hardware id "approved" passes the
            // authorization callback, and only EPC ABCD1234 maps to bib 45.
            using (var e = new RaceEngine(100, dir, h => h == "approved",
                epc => epc == "ABCD1234" ? 45 : null))
            {
                // The offsets trace the window. The read at +1 ms is accepted, and reads at +21
                // and +80 fall within 100 ms of it and are rejected. The read at +101 is accepted
                // because the window runs from the accepted read, not from the rejected
                // duplicates. The reader name does not change this.
                Assert(!e.Accept(Read(1)), "Aucun passage avant START");
                e.Start(now);
                Assert(!e.Accept(Read(-1)), "Lecture antérieure au START rejetée");
                Assert(e.Accept(Read(1)), "UNO 1 simulé connecté et lecture acceptée");
                Assert(!e.Accept(Read(21, "UNO 2")), "Deux UNO simulés : doublon à 20 ms rejeté");
                Assert(!e.Accept(Read(80)), "Doublon dans le verrou rejeté");
                Assert(e.Accept(Read(101, "UNO 2")), "Verrou expiré, non prolongé par les doublons");
                // These reads lie more than 100 ms after the read accepted at +101. Each rejection
                // therefore comes only from the hardware id, the sentinel EPC/PC pair or the
                // sentinel RSSI.
                Assert(!e.Accept(Read(210, hardware: "unapproved")), "Lecteur non autorisé rejeté");
                Assert(!e.Accept(Read(220) with { Epc = "FF00", Pc = "0800" }), "Sentinelle rejetée");
                Assert(!e.Accept(Read(220) with { Rssi = 65535 }), "RSSI sentinelle rejeté");
                // A second Start restarts the race at +300 ms, and the read at +301 must be
                // accepted.
                e.Start(now.AddMilliseconds(300));
                Assert(e.Accept(Read(301)), "Purge du verrou au START");
                e.Stop();
                Assert(!e.Accept(Read(400)), "Aucun passage après STOP");
                // After Stop the CSV must exist, and no file with the .active suffix may remain
                // next to it.
                Assert(File.Exists(e.CsvPath) && !File.Exists(e.CsvPath + ".active"), "CSV créé, vidé sur disque, finalisé");
            }

            // Manual contacts do not depend on hardware authorization or EPC lookup, so both
            // callbacks refuse everything here.
            using (var manualRace = new RaceEngine(100, dir, _ => false, _ => null))
            {
                Assert(!manualRace.AcceptManual(now, "CONTACTEUR MANUEL TEST"), "Contact manuel ignoré avant START");
                manualRace.Start(now);
                Assert(manualRace.AcceptManual(now.AddMilliseconds(1), "CONTACTEUR MANUEL TEST"),
                    "Contact manuel accepté pendant la course");
                byte[]? manualFrame = null;
                // Pump hands the next queued frame to the callback as bytes. The contact at +1 ms
                // must appear as bib 000000 with the time 14:32'08"126, and Ack releases it before
                // Stop.
                manualRace.Pump("STA", bytes => manualFrame = bytes);
                Assert(manualFrame != null && Encoding.ASCII.GetString(manualFrame) ==
                       "<MAN 000000 14:32'08\"126 01 01 1 1533>\r\n",
                    "Contact manuel converti en trame Elite MAN 000000");
                manualRace.Ack();
                manualRace.Stop();
                Assert(File.ReadAllText(manualRace.CsvPath).Contains("CONTACTEUR MANUEL TEST"),
                    "Contact manuel enregistré dans le CSV");
            }

            // A fresh Ed25519 key pair per run signs as the server; pub is the key TrustStore
            // receives to verify envelopes.
            var key = new Ed25519PrivateKeyParameters(new Org.BouncyCastle.Security.SecureRandom());
            byte[] pub = key.GeneratePublicKey().GetEncoded();
            string id = Guid.NewGuid().ToString();
            // Sign serializes with the same JSON options TrustStore uses and signs those exact
            // bytes. It then wraps them as a base64 payload, the hex SHA-256 of the payload and a
            // base64 signature.
            byte[] Sign(object value)
            {
                byte[] payload = JsonSerializer.SerializeToUtf8Bytes(value, TrustStore.Json);
                var signer = new Ed25519Signer();
                signer.Init(true, key);
                signer.BlockUpdate(payload, 0, payload.Length);
                return JsonSerializer.SerializeToUtf8Bytes(new Envelope(
                    Convert.ToBase64String(payload), Convert.ToHexString(SHA256.HashData(payload)),
                    Convert.ToBase64String(signer.GenerateSignature())), TrustStore.Json);
            }
            // The catalog has three entries: ABCD1234 maps to 45, a 24-digit EPC maps to 47, and
            // the 7777 codec EPC is listed with false, which the lookups below show disables it.
            var signed = Sign(new Catalog("1", DateTimeOffset.UtcNow,
                [new("ABCD1234", 45, true), new("EE1474DC437FEA43E7983733", 47, true),
                    new("18F8D6A40CA2A0A2A0A8969F", 7777, false)]));
            var calls = new List<string>();
            // The license path checks the request signature and returns a signed license. Any
            // other path returns the catalog with 200 only when it is the second call overall and
            // 403 otherwise, so fetching the catalog before activation fails.
            async Task<HttpResponseMessage> Respond(HttpRequestMessage request)
            {
                string path = request.RequestUri!.AbsolutePath;
                calls.Add(path);
                if (path.EndsWith("/license"))
                {
                    byte[] requestBody = await request.Content!.ReadAsByteArrayAsync();
                    var requestRoot = JsonDocument.Parse(requestBody).RootElement;
                    // The client public key comes from the request body as hex. The signed text
                    // joins with newlines the method, the path, the id, the time header, the nonce
                    // header and the lower-case hex SHA-256 of the body. Any change to that layout
                    // on the client side makes this Assert fail.
                    var requestKey = new Ed25519PublicKeyParameters(Convert.FromHexString(
                        requestRoot.GetProperty("publicKey").GetString()!), 0);
                    string requestTime = request.Headers.GetValues("X-Collector-Time").Single();
                    string requestNonce = request.Headers.GetValues("X-Collector-Nonce").Single();
                    byte[] signedRequest = Encoding.UTF8.GetBytes(
                        $"POST\n{path}\n{id}\n{requestTime}\n{requestNonce}\n" +
                        $"{Convert.ToHexString(SHA256.HashData(requestBody)).ToLowerInvariant()}");
                    var verifier = new Ed25519Signer();
                    verifier.Init(false, requestKey);
                    verifier.BlockUpdate(signedRequest, 0, signedRequest.Length);
                    Assert(verifier.VerifySignature(Convert.FromBase64String(
                        request.Headers.GetValues("X-Collector-Signature").Single())),
                        "Nouveau PC : demande de licence signée avec sa clé locale");
                    // The license is valid from one second ago for 365 days and authorizes the
                    // hardware id "approved".
                    var lic = Sign(new License("test", id, ["approved"], DateTimeOffset.UtcNow.AddSeconds(-1),
                        DateTimeOffset.UtcNow.AddDays(365), ["collector"]));
                    return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(lic) };
                }
                return new HttpResponseMessage(calls.Count == 2 ? HttpStatusCode.OK : HttpStatusCode.Forbidden)
                { Content = new ByteArrayContent(signed) };
            }
            string tempTrust = Path.Combine(dir, "new-pc");
            // The empty subfolder gives a first start with no stored license.
            using (var trust = new TrustStore(tempTrust, id, pub, new FakeHttp(Respond)))
            {
                // SyncAsync must request /license first and /catalog second; any other order gets
                // 403 for the catalog.
                await trust.SyncAsync(["approved"], _ => { });
                Assert(calls.Count == 2 && calls[0].EndsWith("/license") && calls[1].EndsWith("/catalog"),
                    "Premier démarrage : activation avant téléchargement du catalogue");
                Assert(trust.Authorized("approved") && trust.Lookup("ABCD1234") == 45,
                    "");
                // For EPCs absent from the catalog, Lookup falls back to the codec (221). It keeps
                // catalog entries the codec does not give (47). A catalog entry marked false
                // yields null even though the codec decodes that EPC.
                Assert(trust.Lookup("19D1D6A404A2A022B08CBE19") == 221,
                    "EPC Chronelec synthétique décodé sans entrée catalogue");
                Assert(trust.Lookup("EE1474DC437FEA43E7983733") == 47,
                    "Exception Chronelec historique conservée par le catalogue");
                Assert(trust.Lookup("18F8D6A40CA2A0A2A0A8969F") is null,
                    "Désactivation serveur prioritaire sur le codec hors ligne");

                // trust.Lookup serves as the EPC lookup, so the race sees the combined catalog and
                // codec result. The codec EPC must leave as an STA frame for bib 221, padded to
                // 000221.
                using (var codecRace = new RaceEngine(100, dir, _ => true, trust.Lookup))
                {
                    codecRace.Start(now);
                    var chronelecRead = new Reading("19D1D6A404A2A022B08CBE19", "3000", "FFFF",
                        -40, 1, now.AddMilliseconds(1), "UNO 1", "10.81.3.84", "approved");
                    Assert(codecRace.Accept(chronelecRead),
                        "EPC Chronelec synthétique accepté dans la file de course");
                    byte[]? chronelecFrame = null;
                    codecRace.Pump("STA", bytes => chronelecFrame = bytes);
                    Assert(chronelecFrame != null &&
                           Encoding.ASCII.GetString(chronelecFrame).StartsWith(
                               "<STA 000221 ", StringComparison.Ordinal),
                        "EPC synthétique transmis à Elite comme numéro 221");
                    codecRace.Stop();
                }
            }

            // No HTTP handler is given here; state is applied directly from signed bytes, with the
            // final argument true in each call.
            using (var offline = new TrustStore(dir, id, pub))
            {
                offline.Apply("catalog", signed, true);
                offline.Apply("license", Sign(new License("test", id, ["approved"],
                    DateTimeOffset.UtcNow.AddSeconds(-1), DateTimeOffset.UtcNow.AddDays(365),
                    ["collector"])), true);
                Assert(offline.Lookup("ABCD1234") == 45 && offline.Lookup("DEADBEEF") is null,
                             "Catalogue et EPC inconnu");
                Assert(offline.Lookup("19D1D6A404A2A022B08CBE19") == 221,
                    "Fallback codec Chronelec après vérification du catalogue");
                Assert(offline.Authorized("approved") && !offline.Authorized("other"), "Licence signée et liste autorisée");
                // The catalog envelope is rebuilt with a 64-byte signature that does not match.
                // Apply must throw InvalidDataException, and the catalog applied earlier must stay
                // in force, so ABCD1234 still maps to 45.
                var tampered = JsonSerializer.Deserialize<Envelope>(signed, TrustStore.Json)!;
                bool rejected = false;
                try
                {
                    offline.Apply("catalog", JsonSerializer.SerializeToUtf8Bytes(
                        tampered with { Signature = Convert.ToBase64String(new byte[64]) }, TrustStore.Json), true);
                }
                catch (InvalidDataException) { rejected = true; }
                Assert(rejected && offline.Lookup("ABCD1234") == 45, "");
            }

            // A new instance on the same folder must recover, through Load and with no network,
            // the catalog and license written by the previous instance.
            using (var restarted = new TrustStore(dir, id, pub))
            {
                restarted.Load(_ => { });
                Assert(restarted.Lookup("ABCD1234") == 45, "Catalogue DPAPI utilisable hors ligne");
                Assert(restarted.Authorized("approved"), "Licence DPAPI valide hors ligne");
            }

            using (var readersRace = new RaceEngine(100, dir, _ => true, _ => 45))
            {
                // Every transport the factory creates is collected, so connections, reconnections
                // included, can be counted.
                var fakeClients = new ConcurrentBag<FakeReader>();
                int accepted = 0;
                // Counts the passings the race queues, identified by the status text EN FILE.
                readersRace.Changed += passing => { if (passing.Status == "EN FILE") accepted++; };
                await using var readers = new Readers(new Settings(), readersRace, _ => { },
                    () =>
                    {
                        var fake = new FakeReader();
                        fakeClients.Add(fake);
                        return fake;
                    },
                    (ip, _) => ip, null);
                // A five-second budget covers the connection wait and the command round trips. The
                // loop waits until every snapshot has a non-empty Hardware value.
                using var readersTimeout = new CancellationTokenSource(5000);
                while (readers.Snapshot().Any(s => s.Hardware == ""))
                    await Task.Delay(10, readersTimeout.Token);
                Assert(fakeClients.Count == 2 && fakeClients.All(f => f.IsConnected),
                    "Deux connexions indépendantes via transports UNO simulés");
                // FakeReader reports 20 dBm on GetPower and echoes the value it is set to; its
                // region starts at 4 and its modulation at 1. The expectations below follow from
                // that.
                Assert(await readers.ReadPowerAsync(0, readersTimeout.Token) == 20,
                    "Lecture de la puissance RF du lecteur UNO");
                Assert(await readers.SetPowerAsync(0, 29, readersTimeout.Token) == 29 &&
                       readers.Snapshot()[0].PowerDbm == 29,
                    "Modification et relecture de la puissance RF du lecteur UNO");
                Assert(await readers.ReadRegionAsync(0, readersTimeout.Token) == 4,
                    "Lecture de la région radio Europe/ETSI du lecteur UNO");
                Assert(await readers.SetRegionAsync(0, 3, readersTimeout.Token) == 3 &&
                       readers.Snapshot()[0].RegionCode == 3,
                    "");
                Assert(await readers.ReadModulationAsync(0, readersTimeout.Token) == 1,
                    "Lecture du mode Haute densité du lecteur UNO");
                Assert(await readers.SetModulationAsync(0, 0, readersTimeout.Token) == 0 &&
                       readers.Snapshot()[0].ModulationMode == 0,
                    "");
                // Starting one millisecond in the past puts the Emit timestamps, taken from
                // DateTime.Now, after START.
                readersRace.Start(DateTime.Now.AddMilliseconds(-1));
                var fakes = fakeClients.ToArray();
                // Both connections emit the same EPC about 20 ms apart, inside the 100 ms window,
                // so only one passing is queued.
                fakes[0].Emit();
                await Task.Delay(20);
                fakes[1].Emit();
                Assert(accepted == 1, "Fusion des callbacks de deux connexions simulées");
                // Dropping the first connection must produce a third transport through the
                // factory. The loop waits for it and for every reader to be back in state
                // CONNECTÉ, and the second transport must still be connected.
                fakes[0].Disconnect();
                while (fakeClients.Count < 3 || readers.Snapshot().Any(s => s.State != "CONNECTÉ"))
                    await Task.Delay(20, readersTimeout.Token);
                Assert(fakes[1].IsConnected, "Reconnexion indépendante après coupure simulée");
            }

            bool mapped = false;
            // mapped is read on each lookup, so setting it after Accept shows whether the reading
            // that was unmapped at accept time is looked up again when pumped.
            using (var unknownRace = new RaceEngine(100, dir, _ => true, _ => mapped ? 45 : null))
            {
                unknownRace.Start(now);
                Assert(unknownRace.Accept(Read(1)), "EPC inconnu conservé dans le CSV");
                mapped = true;
                bool sent = false;
                // No frame may be sent for a reading that was unknown when accepted, even though
                // the lookup now returns 45. The CSV must keep it under the unmapped label, with
                // neither the EPC text nor any column named EPC.
                unknownRace.Pump("STA", _ => sent = true);
                Assert(!sent, "Pas de rejeu d'un EPC inconnu après mise à jour");
                unknownRace.Stop();
                string csv = File.ReadAllText(unknownRace.CsvPath);
                Assert(csv.Contains("PUCE NON RÉPERTORIÉE"), "Mention puce non répertoriée dans le CSV");
                Assert(!csv.Contains("EPC", StringComparison.OrdinalIgnoreCase) && !csv.Contains("ABCD1234"),
                    "Aucun identifiant brut ou colonne sensible dans le CSV");
            }

            // The 5000 ms window covers every parallel read of the same EPC at +1 ms, so exactly
            // one of the 100 Accept calls may return true; Interlocked keeps the count exact.
            using (var threaded = new RaceEngine(5000, dir, _ => true, _ => 45))
            {
                threaded.Start(now);
                int accepted = 0;
                Parallel.For(0, 100, _ => { if (threaded.Accept(Read(1))) Interlocked.Increment(ref accepted); });
                Assert(accepted == 1, "100 callbacks concurrents : une seule lecture");
            }

            // The callback reads authorized on each call. PinAuthorizations gets the approved list
            // after Start, and then authorization is withdrawn. The running race must still
            // accept, while a new Start consults the callback again and rejects.
            bool authorized = true;
            using (var licenseRace = new RaceEngine(100, dir, _ => authorized, _ => 45))
            {
                licenseRace.Start(now);
                licenseRace.PinAuthorizations(["approved"]);
                authorized = false;
                Assert(licenseRace.Accept(Read(1)), "Expiration de licence ne coupe pas la course active");
                licenseRace.Start(now);
                Assert(!licenseRace.Accept(Read(1)), "Nouvelle course exige une licence valide");
            }

            // One 12-second token bounds every UDP send, receive and wait below, so a missing
            // reply fails the run through the catch instead of hanging.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            // This socket plays the timing peer: it receives on the peer port and sends commands
            // to the decoder's listen port.
            using var elite = new UdpClient(new IPEndPoint(IPAddress.Loopback, isolatedPorts ? 0 : 3030));
            var eliteSettings = new Settings();
            Assert(eliteSettings.ListenPort == 2030 && eliteSettings.ElitePort == 3030, "Ports par défaut 2030 / 3030");
            if (isolatedPorts)
            {
                // The ephemeral listen port comes from a socket that is disposed at the end of
                // this block, which frees the port for EliteDecoder to bind.
                eliteSettings.ElitePort = ((IPEndPoint)elite.Client.LocalEndPoint!).Port;
                using var isolatedListen = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                eliteSettings.ListenPort = ((IPEndPoint)isolatedListen.Client.LocalEndPoint!).Port;
            }
            using var live = new RaceEngine(100, dir, _ => true, _ => 45);
            await using var decoder = new EliteDecoder(eliteSettings, live, _ => { });
            var endpoint = new IPEndPoint(IPAddress.Loopback, eliteSettings.ListenPort);
            // ESC 05 asks for status; the reply must start with '[' and reach the peer socket.
            await Send(new byte[] { 0x1B, 0x05 }); Assert(Encoding.ASCII.GetString(await Recv()).StartsWith("["), $"UDP écoute {eliteSettings.ListenPort} et réponse {eliteSettings.ElitePort}");
            // A second, unrelated socket checks that the status reply goes back to whichever port
            // sent the request.
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                await client.SendAsync(new byte[] { 0x1B, 0x05 }, endpoint, timeout.Token);
                var status = await client.ReceiveAsync(timeout.Token);
                Assert(status.Buffer[0] == '[', "STATUS retourne au port émetteur");
            }
            // ESC 07 starts the race, and Wait polls until Active is true.
            await Send(new byte[] { 0x1B, 0x07 }); await Wait(() => live.Active); Assert(live.Active, "Commande START 1B07");
            // Readings use the current clock so that they fall after the START just received.
            live.Accept(Read(0) with { Time = DateTime.Now, Epc = "ABCD1234" });
            byte[] first = await Recv(); Assert(first[0] == '<', "Passage envoyé");
            live.Accept(Read(0) with { Time = DateTime.Now, Epc = "ABCD5678" });
            await Task.Delay(120);
            // The second passing must not be sent before the first is acknowledged, so no datagram
            // may be waiting after 120 ms.
            Assert(elite.Available == 0, "File strictement séquentielle avant ACK");
            // After ESC 12, and after the NAK 07 below, the first datagram received is discarded,
            // and the next one must be byte-identical to the first frame.
            await Send(new byte[] { 0x1B, 0x12 }); await Recv(); Assert((await Recv()).SequenceEqual(first), "Répétition 1B12 identique");
            await Send(new byte[] { 0x07 }); await Recv(); Assert((await Recv()).SequenceEqual(first), "NAK reçu : répétition du passage courant");
            // While no ACK arrives, the next datagram must be a lone 07 byte.
            Assert((await Recv()).SequenceEqual(new byte[] { 7 }), "Notification 07 périodique tant que ACK absent");
            // ESC 11 acknowledges; after one discarded datagram, the next one must be the second
            // passing.
            await Send(new byte[] { 0x1B, 0x11 }); await Recv();
            byte[] second = await Recv(); Assert(second[0] == '<', "ACK 1B11 libère le passage suivant");
            // ESC 13 5C stops the race, and both the awaited frame and the last frame must then be
            // cleared.
            await Send(new byte[] { 0x1B, 0x13, 0x5C }); await Wait(() => !live.Active);
            Assert(live.Awaiting == null && live.LastFrame == null, "STOP 1B135C purge la file");
            // The final line records that no physical hardware took part.
            result.Add("MATÉRIEL : NON TESTÉ. Elite utilisé ici est un simulateur UDP.");
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "self-test-results.txt"), result);
            return 0;

            // These local functions are declared after the return but are callable above. Read
            // builds a reading for EPC ABCD1234 at now plus ms. Send, Recv and Wait capture elite,
            // endpoint and timeout, which are assigned before their first call.
            Reading Read(int ms, string reader = "UNO 1", string hardware = "approved") => new("ABCD1234", "1000", "FFFF", -40, 1,
                now.AddMilliseconds(ms), reader, "10.81.3.84", hardware);
            async Task Send(byte[] b) => await elite.SendAsync(b, endpoint, timeout.Token);
            async Task<byte[]> Recv() => (await elite.ReceiveAsync(timeout.Token)).Buffer;
            async Task Wait(Func<bool> condition)
            {
                while (!condition())
                    await Task.Delay(10, timeout.Token);
            }
        }
        catch (Exception ex)
        {
            // The exception text, whose message is the failed check's title, is written after the
            // PASS lines gathered so far.
            result.Add("FAIL " + ex);
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "self-test-results.txt"), result);
            return 1;
        }
    }

    /// <summary>
    /// Passes every HttpClient request to the given delegate, so TrustStore talks to the in-process
    /// server function.
    /// </summary>
    private sealed class FakeHttp(Func<HttpRequestMessage, Task<HttpResponseMessage>> send) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => send(request);
    }

    /// <summary>
    /// Transport with no network. Connect reports a connected status and then device info
    /// synchronously. Each getter or setter answers by raising DeviceInfoChanged with the value
    /// instead of talking to a device.
    /// </summary>
    private sealed class FakeReader : IReaderTransport
    {
        public event EventHandler<ReaderStatus>? StatusChanged;
        public event EventHandler<TagObservation>? TagRead;
        public event EventHandler<ReaderDeviceInfo>? DeviceInfoChanged;

        public bool IsConnected { get; private set; }

        public bool Connect(string ip, int port)
        {
            IsConnected = true;
            StatusChanged?.Invoke(this, new ReaderStatus(true, "Connecté", false));
            DeviceInfoChanged?.Invoke(this, new ReaderDeviceInfo("SIMULATED", "1.0", 1));
            return true;
        }

        public void Emit() => TagRead?.Invoke(this, new TagObservation
        {
            Epc = "ABCD1234",
            Pc = "1000",
            Rssi = -40,
            Antenna = 1,
            Timestamp = DateTime.Now
        });

        public void Disconnect()
        {
            IsConnected = false;
            StatusChanged?.Invoke(this, new ReaderStatus(false, "Déconnecté", false));
        }
        public bool PauseAutonomousReading(bool pause) => true;
        public bool InventoryOnce() => true;
        /// <summary>
        /// Power always reads back as 20 dBm in a 10 to 30 range; SetPower echoes its argument
        /// without storing it.
        /// </summary>
        public bool GetPower()
        {
            DeviceInfoChanged?.Invoke(this, new ReaderDeviceInfo(
                "SIMULATED", "1.0", 1, PowerDbm: 20, PowerMinimumDbm: 10,
                PowerMaximumDbm: 30, PowerFormat: "simulé"));
            return true;
        }
        public bool SetPower(int dbm)
        {
            DeviceInfoChanged?.Invoke(this, new ReaderDeviceInfo(
                "SIMULATED", "1.0", 1, PowerDbm: dbm, PowerMinimumDbm: 10,
                PowerMaximumDbm: 30, PowerFormat: "simulé"));
            return true;
        }
        /// <summary>
        /// Region and modulation are stored, so a get after a set returns the new value; the
        /// defaults 4 and 1 match the expectations in Run.
        /// </summary>
        private byte region = 4;
        public bool GetRegion()
        {
            DeviceInfoChanged?.Invoke(this, new ReaderDeviceInfo(
                "SIMULATED", "1.0", 1, RegionCode: region));
            return true;
        }
        public bool SetRegion(byte code)
        {
            region = code;
            DeviceInfoChanged?.Invoke(this, new ReaderDeviceInfo(
                "SIMULATED", "1.0", 1, RegionCode: region));
            return true;
        }
        private byte modulation = 1;
        public bool GetModulation()
        {
            DeviceInfoChanged?.Invoke(this, new ReaderDeviceInfo(
                "SIMULATED", "1.0", 1, ModulationMode: modulation,
                ModulationDetails: "simulé"));
            return true;
        }
        public bool SetModulation(byte mode)
        {
            modulation = mode;
            DeviceInfoChanged?.Invoke(this, new ReaderDeviceInfo(
                "SIMULATED", "1.0", 1, ModulationMode: modulation,
                ModulationDetails: "simulé"));
            return true;
        }
        /// <summary>
        /// Dispose disconnects, which raises a disconnected status.
        /// </summary>
        public void Dispose() => Disconnect();
    }
}

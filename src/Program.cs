/*
 * Runs a local HTTP service that lets browser pages on permitted origins list certificates held on
 * PKCS#11 tokens and get a CMS signature over a document hash they send. Each request runs on its
 * own task. Both /tokens and /sign rescan the token slots through GetPkcs11Tokens. For /sign,
 * HandleSign builds CMS signed attributes around the hash, has the token's private key sign their
 * SHA-256 digest, and wraps the result into SignedData together with the signer certificate. All
 * PKCS#11 work loads and releases the module under one shared lock, so token access is serialised
 * across concurrent requests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Common;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Nist;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

// Entry point
await Bridge.RunAsync();

/// <summary>
/// NEEDLYsign Bridge v3 — PKCS#11 SAFENET Backend
/// </summary>
static class Bridge
{
    /// <summary>
    /// Fixed module path; the library is loaded fresh for every token scan and every signature and
    /// is never kept loaded between requests.
    /// </summary>
    private const string PKCS11_DLL = @"C:\Windows\System32\CryptoIDA_pkcs11.dll";
    // One request at a time loads, uses and finalises the module: a finalise would tear down another's session
    private static readonly object Pkcs11Lock = new();

    /// <summary>
    /// Binds the listener and then accepts requests forever. If the prefix cannot be bound, it logs
    /// and returns, which ends the program. Each context goes to Handle without being awaited, so a
    /// slow token signature does not block later requests. Accept errors are logged and the loop
    /// keeps going.
    /// </summary>
    public static async Task RunAsync()
    {
        Log("NEEDLYsign Bridge starting (PKCS#11 mode)...");

        var listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:7890/");
        try
        {
            listener.Start();
            Log("Listening on http://localhost:7890");
        }
        catch (HttpListenerException ex)
        {
            Log("FATAL: " + ex.Message);
            return;
        }

        while (true)
        {
            try
            {
                var ctx = await listener.GetContextAsync();
                _ = Task.Run(() => Handle(ctx));
            }
            catch (Exception ex) { Log("Listener: " + ex.Message); }
        }
    }

    /// <summary>
    /// Applies CORS, answers preflight, rejects unknown origins and then routes by path. Requests
    /// with no Origin header, such as non-browser clients, skip the 403 check and are served. Any
    /// exception escaping a route becomes a 500 carrying its message. That final write is itself
    /// guarded because the response may already be closed.
    /// </summary>
    static async Task Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        try
        {
            // CORS
            var origin = req.Headers["Origin"] ?? "";
            if (IsAllowedOrigin(origin))
            {
                res.Headers["Access-Control-Allow-Origin"]  = origin;
                res.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                res.Headers["Access-Control-Allow-Headers"] = "Content-Type";
            }
            // Preflight returns before the origin check, so a disallowed origin gets a 204 without
            // the allow headers set above.
            if (req.HttpMethod == "OPTIONS") { res.StatusCode = 204; res.Close(); return; }
            if (origin != "" && !IsAllowedOrigin(origin))
            { await WriteJson(res, new { error = "ORIGIN_NOT_ALLOWED" }, 403); return; }

            // The path is lower-cased, so "/Sign" and "/sign" reach the same case.
            var path = req.Url?.AbsolutePath.ToLower() ?? "/";
            Log(req.HttpMethod + " " + path);

            switch (path)
            {
                case "/ping":
                    await WriteJson(res, new { status = "ok", version = "3.0-pkcs11" });
                    break;
                case "/tokens":
                    var tokens = GetPkcs11Tokens();
                    // The id is only the index in this scan's order. It can change when tokens are
                    // inserted or removed.
                    await WriteJson(res, tokens.Select((t, i) => new {
                        id        = i,
                        slotId    = t.SlotId,
                        label     = t.Label,
                        certName  = t.CertName,
                        certSerial= t.CertSerial,
                        available = true
                    }));
                    break;
                case "/sign":
                    await HandleSign(req, res);
                    break;
                default:
                    await WriteJson(res, new { error = "not found" }, 404);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log("Handle error: " + ex.Message);
            try { await WriteJson(res, new { error = ex.Message }, 500); } catch { }
        }
    }

    /// <summary>
    /// Accepts https on the two named hosts, and http or https on localhost on any port. A string
    /// that does not parse as an absolute URI, including the empty string, returns false. Example:
    /// an http localhost origin with port 3000 passes, but an http origin on either named host
    /// fails because plain http is accepted only for localhost.
    /// </summary>
    private static bool IsAllowedOrigin(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
        var host = uri.Host;
        if (uri.Scheme == Uri.UriSchemeHttps
            && (host.Equals("docportal.example", StringComparison.OrdinalIgnoreCase)
             || host.Equals("app.docportal.example", StringComparison.OrdinalIgnoreCase)))
            return true;
        return (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Expects a flat JSON object of string values with a hex "hash", a non-empty "pin" and an
    /// optional "certSerial". A non-string value makes deserialisation throw, which Handle turns
    /// into a 500.
    /// </summary>
    static async Task HandleSign(HttpListenerRequest req, HttpListenerResponse res)
    {
        var body = await ReadBody(req);
        var payload = JsonSerializer.Deserialize<Dictionary<string, string>>(body);
        if (payload == null || !payload.ContainsKey("hash"))
        { await WriteJson(res, new { error = "hash required" }, 400); return; }

        var pin = payload.GetValueOrDefault("pin") ?? "";
        if (string.IsNullOrEmpty(pin))
        { await WriteJson(res, new { error = "PIN_REQUIRED", message = "PIN is required" }, 400); return; }

        var tokens   = GetPkcs11Tokens();
        var serial   = payload.GetValueOrDefault("certSerial") ?? "";
        // Without a serial the first certificate found is used. Serials compare
        // case-insensitively, so lower-case hex from the client matches the upper-case hex read
        // from the certificate.
        var token    = string.IsNullOrEmpty(serial)
            ? tokens.FirstOrDefault()
            : tokens.FirstOrDefault(t => t.CertSerial.Equals(serial, StringComparison.OrdinalIgnoreCase));

        if (token == null)
        { await WriteJson(res, new { error = "CERT_NOT_FOUND" }, 404); return; }

        try
        {
            // iText gives us a 32-byte SHA256 hash
            var hashBytes = Convert.FromHexString(payload["hash"]);
            Log("iText hash received: " + Convert.ToHexString(hashBytes).ToLower());

            // Build signed attributes and get their DER encoding
            var msgDigest = new DerOctetString(hashBytes);
            // Each attribute is a SEQUENCE of its type OID and a SET holding one value: content
            // type "data", the current UTC signing time, and the caller's hash as message digest.
            var attrs = new Asn1EncodableVector();
            var ct = new Asn1EncodableVector();
            ct.Add(CmsAttributes.ContentType);
            ct.Add(new DerSet(CmsObjectIdentifiers.Data));
            attrs.Add(new DerSequence(ct));
            var st = new Asn1EncodableVector();
            st.Add(CmsAttributes.SigningTime);
            st.Add(new DerSet(new DerUtcTime(DateTime.UtcNow)));
            attrs.Add(new DerSequence(st));
            var md = new Asn1EncodableVector();
            md.Add(CmsAttributes.MessageDigest);
            md.Add(new DerSet(msgDigest));
            attrs.Add(new DerSequence(md));
            // The same signedAttrs object is passed to BuildPkcs7Cms, so the embedded attributes
            // are exactly the bytes hashed here. Rebuilding them, for example with a new signing
            // time, would make the signature fail to verify.
            var signedAttrs = new DerSet(attrs);
            byte[] signedAttrsDer = signedAttrs.GetEncoded("DER"); // proper SET + universal tag

            // Hash the signedAttrs DER with SHA256 — this is the digest to sign
            byte[] digestToSign;
            // CMS verifiers hash the signed attributes in their explicit SET form even though
            // SignerInfo stores them under a context tag. That is why the SET encoding is what
            // gets digested.
            using (var sha = SHA256.Create())
                digestToSign = sha.ComputeHash(signedAttrsDer);

            Log($"signedAttrs DER length : {signedAttrsDer.Length}");
            Log("digestToSign           : " + Convert.ToHexString(digestToSign).ToLower());

            // Sign using PKCS#1 DigestInfo wrapping (NO double-hash)
            byte[] rawSig = SignRawWithPkcs11(token.SlotId, token.KeyId, digestToSign, pin);
            Log($"Raw RSA sig: {rawSig.Length} bytes");

            // Build a properly encoded PKCS#7 CMS SignedData object
            byte[] pkcs7 = BuildPkcs7Cms(rawSig, signedAttrs, token.CertBytes);
            Log($"PKCS#7 CMS: {pkcs7.Length} bytes");

            Log("Signed OK: " + token.CertName);
            await WriteJson(res, new {
                signature  = Convert.ToBase64String(pkcs7),
                certName   = token.CertName,
                certSerial = token.CertSerial,
                certBytes  = Convert.ToBase64String(token.CertBytes)
            });
        }
        catch (Exception ex)
        {
            Log("Sign error: " + ex.Message + "\n" + ex.StackTrace);
            // Covers token errors too, such as a rejected PIN at login or a key that cannot be
            // found.
            await WriteJson(res, new { error = "SIGN_FAILED", message = ex.Message }, 400);
        }
    }

    /// <summary>
    /// Converts the certificate to a BouncyCastle object to take its issuer and serial as the
    /// signer identifier. It declares SHA-256 as the digest and rsaEncryption with NULL parameters
    /// as the signature algorithm, and adds no unsigned attributes. The encapsulated content is
    /// left empty, so the signature is detached: a verifier must supply the document whose hash
    /// matches the message-digest attribute. The result is the signer certificate plus one
    /// SignerInfo, DER-encoded inside an outer SignedData ContentInfo.
    /// </summary>
    private static byte[] BuildPkcs7Cms(byte[] rawRsaSig, DerSet signedAttrs, byte[] certDer)
    {
        var cert = DotNetUtilities.FromX509Certificate(new X509Certificate2(certDer));
        var sha256 = new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256, DerNull.Instance);
        var rsaEncryption = new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance);

        var signerInfo = new SignerInfo(
            new SignerIdentifier(new IssuerAndSerialNumber(cert.IssuerDN, cert.SerialNumber)),
            sha256, signedAttrs, rsaEncryption,
            new DerOctetString(rawRsaSig), null);

        var certs = new Asn1EncodableVector();
        certs.Add(Asn1Object.FromByteArray(certDer));

        var algVector = new Asn1EncodableVector();
        algVector.Add(sha256);

        var signedData = new SignedData(
            new DerSet(algVector), new ContentInfo(CmsObjectIdentifiers.Data, null),
            new BerSet(certs), null, new DerSet(new Asn1EncodableVector(signerInfo.ToAsn1Object())));

        return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded("DER");
    }

    /// <summary>
    /// Signs a digest that has already been computed. CKM_RSA_PKCS applies PKCS#1 v1.5 padding but
    /// does no hashing, so this method prepends the DigestInfo header itself. The 19-byte prefix
    /// plus a 32-byte digest gives 51 bytes to sign.
    /// </summary>
    static byte[] SignRawWithPkcs11(ulong slotId, byte[] keyId, byte[] hashBytes, string pin)
    {
        var factories = new Pkcs11InteropFactories();
        // The using sits inside the lock, so the module is disposed before another request can
        // load it.
        lock (Pkcs11Lock)
        using (var lib = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, PKCS11_DLL, AppType.MultiThreaded))
        {
            // Throws if the token was removed between the scan in HandleSign and this call.
            var slot = lib.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(s => s.SlotId == slotId)
                       ?? throw new Exception("Token slot not found.");

            using (var session = slot.OpenSession(SessionType.ReadWrite))
            {
                // Logout is in the finally below, so it runs whether signing succeeds or throws.
                // Any logout error is swallowed so it cannot replace the signature or the original
                // exception.
                session.Login(CKU.CKU_USER, pin);
                try
                {
                    // The private key is located by the CKA_ID read from its certificate during
                    // the scan. A key stored under a different ID is not found.
                    session.FindObjectsInit(new List<IObjectAttribute>
                    {
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS,       CKO.CKO_PRIVATE_KEY),
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, keyId)
                    });
                    // Only the first matching key is taken.
                    var found = session.FindObjects(1);
                    session.FindObjectsFinal();

                    if (found.Count == 0) throw new Exception("Private key not found on token.");

                    // Build DigestInfo wrapping for SHA256 PKCS#1 v1.5:
                    // SEQUENCE { SEQUENCE { OID sha256, NULL }, OCTET STRING hash }
                    byte[] digestInfo = new byte[]{
                        0x30,0x31,0x30,0x0d,0x06,0x09,0x60,0x86,0x48,0x01,
                        0x65,0x03,0x04,0x02,0x01,0x05,0x00,0x04,0x20
                    }.Concat(hashBytes).ToArray();

                    using (var mech = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS))
                        return session.Sign(mech, found[0], digestInfo);
                }
                finally { try { session.Logout(); } catch { } }
            }
        }
    }

    /// <summary>
    /// Lists every end-entity certificate on every slot with a token present. Failures at module,
    /// slot or certificate level are logged and skipped. If the module cannot load, the result is
    /// an empty list rather than an exception, and /sign then answers CERT_NOT_FOUND.
    /// </summary>
    static List<TokenInfo> GetPkcs11Tokens()
    {
        var list = new List<TokenInfo>();
        try
        {
            var factories = new Pkcs11InteropFactories();
            lock (Pkcs11Lock)
            using (var lib = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, PKCS11_DLL, AppType.MultiThreaded))
            {
                foreach (var slot in lib.GetSlotList(SlotsType.WithTokenPresent))
                {
                    try
                    {
                        var ti = slot.GetTokenInfo();
                        // PKCS#11 token labels are blank-padded to a fixed width, hence the Trim.
                        Log("Slot: Label=" + ti.Label.Trim());

                        using (var session = slot.OpenSession(SessionType.ReadOnly))
                        {
                            session.FindObjectsInit(new List<IObjectAttribute>
                                { session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) });
                            // At most ten certificate objects are examined per slot.
                            var certObjs = session.FindObjects(10);
                            session.FindObjectsFinal();

                            foreach (var obj in certObjs)
                            {
                                try
                                {
                                    // The returned attributes follow the requested order: [0] is
                                    // the certificate value and [1] is its CKA_ID.
                                    var attrs = session.GetAttributeValue(obj, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                                    var certBytes = attrs[0].GetValueAsByteArray();
                                    if (certBytes == null || certBytes.Length == 0) continue;

                                    var cert = new X509Certificate2(certBytes);
                                    var name = cert.GetNameInfo(X509NameType.SimpleName, false);
                                    var serial = cert.SerialNumber;
                                    var idBytes = attrs[1].GetValueAsByteArray();

                                    // SafeNet:   BasicConstraints CA:TRUE = Sub CA, skip it
                                    // ProXsign:  Subject "INTERCONNECT SIGN ... CA for " = Sub CA, skip it
                                    // ProXsign:  Subject ends with " CA" = Sub CA (e.g. "Capricorn Sign CA")
                                    bool isCa = false;
                                    // A basic-constraints extension marking a CA is checked first.
                                    // The name tests below compare case-insensitively and look
                                    // only at the certificate's simple name.
                                    foreach (var ext in cert.Extensions)
                                        if (ext is X509BasicConstraintsExtension bc && bc.CertificateAuthority)
                                            { isCa = true; break; }
                                    if (!isCa)
                                    {
                                        // ProXsign detection by subject name patterns
                                        if (name.Contains("Sub CA", StringComparison.OrdinalIgnoreCase)
                                         || name.Contains(" CA for ", StringComparison.OrdinalIgnoreCase)
                                         || name.EndsWith(" CA", StringComparison.OrdinalIgnoreCase)
                                         || name.StartsWith("Capricorn", StringComparison.OrdinalIgnoreCase))
                                            isCa = true;
                                    }
                                    if (isCa) { Log("Skipping CA cert: " + name); continue; }

                                    Log("Cert OK: " + name + " | Serial=" + serial);
                                    // The certificate's CKA_ID is stored as KeyId so
                                    // SignRawWithPkcs11 can find the matching private key.
                                    list.Add(new TokenInfo(slot.SlotId, ti.Label.Trim(), name, serial, certBytes, idBytes));
                                }
                                catch (Exception ce) { Log("Cert read: " + ce.Message); }
                            }
                        }
                    }
                    catch (Exception se) { Log("Slot error: " + se.Message); }
                }
            }
        }
        catch (Exception ex) { Log("PKCS11 init: " + ex.Message); }
        return list;
    }

    /// <summary>
    /// Appends a line with a local-time timestamp to a log file under the user's local application
    /// data folder and echoes it to the console. The folder is created on every call if needed.
    /// File and console failures are ignored so logging never throws into request handling.
    /// </summary>
    static void Log(string msg)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaltelioBridge");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "bridge.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}");
        }
        catch { }
        try { Console.WriteLine(msg); } catch { }
    }

    /// <summary>
    /// A declared length of zero yields "{}", which deserialises to an empty map and leads to "hash
    /// required". A body of unknown length, reported as -1, is still read to the end.
    /// </summary>
    static async Task<string> ReadBody(HttpListenerRequest r)
    {
        if (r.ContentLength64 == 0) return "{}";
        using var reader = new System.IO.StreamReader(r.InputStream, r.ContentEncoding);
        return await reader.ReadToEndAsync();
    }

    /// <summary>
    /// Sets status, content type and content length before writing, then closes the output stream,
    /// which completes the response. Failures are only logged, so callers cannot tell whether the
    /// client received anything.
    /// </summary>
    static async Task WriteJson(HttpListenerResponse r, object data, int status = 200)
    {
        try
        {
            r.StatusCode     = status;
            r.ContentType    = "application/json; charset=utf-8";
            // camelCase: certBytes, certName, certSerial  (JS-friendly)
            var json  = JsonSerializer.Serialize(data, new JsonSerializerOptions
                         { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            var bytes = Encoding.UTF8.GetBytes(json);
            r.ContentLength64 = bytes.Length;
            await r.OutputStream.WriteAsync(bytes);
            r.OutputStream.Close();
        }
        catch (Exception ex) { Log("WriteJson: " + ex.Message); }
    }
}

/// <summary>
/// One end-entity certificate found on a token: its slot, trimmed token label, simple name, hex
/// serial, DER bytes and the CKA_ID used to find its private key.
/// </summary>
record TokenInfo(ulong SlotId, string Label, string CertName, string CertSerial, byte[] CertBytes, byte[] KeyId);

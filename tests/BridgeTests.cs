/*
 * Integration tests that start the compiled bridge as a child dotnet process and call it over HTTP
 * on localhost port 7890. BridgeProcess is an xUnit class fixture. Its constructor waits until
 * /ping answers, and Dispose kills the process once the class's tests finish, so every test shares
 * one running bridge and one HttpClient. Send builds each request and parses the response body as
 * JSON. Verifies checks the returned CMS signatures with BouncyCastle against the original
 * document bytes.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using Xunit;

namespace Bridge.Tests;

/// <summary>Starts the built bridge on the stand-in token that stubs/token.sh set up, and stops it at the end.</summary>
public sealed class BridgeProcess : IDisposable
{
    public readonly HttpClient Http = new() { BaseAddress = new Uri("http://localhost:7890") };
    readonly Process process;

    public BridgeProcess()
    {
        process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Bridge.dll"))
            { RedirectStandardOutput = true })!;
        // The empty handler together with BeginOutputReadLine keeps reading the redirected stdout,
        // so the child cannot block on a full output pipe.
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        // Polls up to 100 times with 200 ms pauses, about 20 seconds in all. Connection errors
        // while the bridge is still starting are swallowed and retried.
        for (var i = 0; i < 100; i++)
        {
            try { if (Http.GetAsync("/ping").Result.IsSuccessStatusCode) return; }
            catch (Exception) { }
            Thread.Sleep(200);
        }
        // Kills the started process before throwing, because no fixture instance exists for the
        // runner to dispose when the constructor fails.
        Dispose();
        throw new InvalidOperationException("the bridge did not answer /ping");
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, and WaitForExit blocks until it has exited
        // before Dispose returns.
        if (!process.HasExited) process.Kill(true);
        process.WaitForExit();
    }
}

public class BridgeTests(BridgeProcess bridge) : IClassFixture<BridgeProcess>
{
    const string SignerSerial = "1A2B3C4D5E6F";

    async Task<(HttpStatusCode, JsonElement)> Send(HttpMethod method, string path, object? body = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var response = await bridge.Http.SendAsync(request);
        // Every response body is expected to be JSON. An empty or non-JSON body makes
        // JsonDocument.Parse throw, which fails the test.
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    [Fact]
    public async Task PingAnswersStatusAndVersion()
    {
        var (status, json) = await Send(HttpMethod.Get, "/ping");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("ok", json.GetProperty("status").GetString());
        Assert.Equal("3.0-pkcs11", json.GetProperty("version").GetString());
    }

    [Fact]
    public async Task TokensListTheSignerAloneSkippingCaCertificates()
    {
        var (_, json) = await Send(HttpMethod.Get, "/tokens");
        var token = Assert.Single(json.EnumerateArray());
        Assert.Equal("Test Token", token.GetProperty("label").GetString());
        Assert.Equal("Test Signer", token.GetProperty("certName").GetString());
        Assert.Equal(SignerSerial, token.GetProperty("certSerial").GetString());
    }

    [Fact]
    public async Task SignAnswersCmsThatVerifiesOverTheDocument()
    {
        var document = Encoding.UTF8.GetBytes("document " + Guid.NewGuid());
        var (status, json) = await Send(HttpMethod.Post, "/sign", new Dictionary<string, string> {
            ["hash"] = Convert.ToHexString(SHA256.HashData(document)), ["pin"] = "1234", ["certSerial"] = SignerSerial.ToLower() });
        Assert.Equal(HttpStatusCode.OK, status);
        var signature = Convert.FromBase64String(json.GetProperty("signature").GetString()!);
        var cert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(json.GetProperty("certBytes").GetString()!));
        Assert.True(Verifies(signature, document, cert));
        // The second check shows that the signature is bound to this document's hash and is not
        // merely well formed.
        Assert.False(Verifies(signature, Encoding.UTF8.GetBytes("another document"), cert));
    }

    [Fact]
    public async Task ConcurrentListingAndSigningAllSucceed()
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("document")));
        // Starts 20 listings and 20 signings without awaiting them, so they overlap on the bridge.
        // The signings omit certSerial, so their success relies on the bridge choosing the
        // certificate itself.
        var listings = Enumerable.Range(0, 20).Select(_ => Send(HttpMethod.Get, "/tokens")).ToArray();
        var signings = Enumerable.Range(0, 20).Select(_ => Send(HttpMethod.Post, "/sign",
            new Dictionary<string, string> { ["hash"] = hash, ["pin"] = "1234" })).ToArray();
        // WaitAsync caps the whole batch at 30 seconds, so a stall in the bridge fails the test
        // instead of hanging it.
        await Task.WhenAll(listings.Concat(signings)).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.All(listings, listing => Assert.Single(listing.Result.Item2.EnumerateArray()));
        Assert.All(signings, signing => Assert.Equal(HttpStatusCode.OK, signing.Result.Item1));
    }

    static bool Verifies(byte[] signature, byte[] document, X509Certificate cert)
    {
        // The signature is detached: the document is supplied as external content, and Single
        // requires exactly one signer.
        var signer = new CmsSignedData(new CmsProcessableByteArray(document), signature).GetSignerInfos().GetSigners().Single();
        // Verify may either return false or throw CmsException, and both count as not verifying.
        try { return signer.Verify(cert); }
        catch (CmsException) { return false; }
    }

    [Theory]
    [InlineData(null, "1234", null, HttpStatusCode.BadRequest, "hash required")]
    [InlineData("00", "", null, HttpStatusCode.BadRequest, "PIN_REQUIRED")]
    [InlineData("00", "1234", "DEADBEEF", HttpStatusCode.NotFound, "CERT_NOT_FOUND")]
    [InlineData("00", "0000", null, HttpStatusCode.BadRequest, "SIGN_FAILED")]
    public async Task SignRefusesBadRequests(string? hash, string pin, string? serial, HttpStatusCode expected, string error)
    {
        // The PIN is always sent. Hash and certSerial are added only when the case supplies them,
        // so a null case tests a missing field rather than a JSON null.
        var body = new Dictionary<string, string> { ["pin"] = pin };
        if (hash != null) body["hash"] = hash;
        if (serial != null) body["certSerial"] = serial;
        var (status, json) = await Send(HttpMethod.Post, "/sign", body);
        Assert.Equal(expected, status);
        Assert.Equal(error, json.GetProperty("error").GetString());
    }

    [Fact]
    public async Task CorsAllowsOnlyItsOriginsAndUnknownPathsAreNotFound()
    {
        // Each preflight to /sign answers 204. Only the allowed origin is echoed in
        // Access-Control-Allow-Origin, and the other origin gets no such header.
        foreach (var (origin, allowed) in new[] { ("https://docportal.example", true), ("https://elsewhere.example", false) })
        {
            var request = new HttpRequestMessage(HttpMethod.Options, "/sign");
            request.Headers.Add("Origin", origin);
            var response = await bridge.Http.SendAsync(request);
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.Equal(allowed ? origin : null,
                response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.Single() : null);
        }
        // The theory above expects this same body, sent with no Origin header, to get 400
        // SIGN_FAILED. Here, from a disallowed origin, it must get 403 instead.
        var post = new HttpRequestMessage(HttpMethod.Post, "/sign") { Content = new StringContent("{\"hash\":\"00\",\"pin\":\"0000\"}") };
        post.Headers.Add("Origin", "https://elsewhere.example");
        Assert.Equal(HttpStatusCode.Forbidden, (await bridge.Http.SendAsync(post)).StatusCode);
        var (status, _) = await Send(HttpMethod.Get, "/nowhere");
        Assert.Equal(HttpStatusCode.NotFound, status);
    }
}

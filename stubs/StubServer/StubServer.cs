// Stand-in for the services DravaTo talks to over HTTP, for tests on a machine without them:
// an RFC 3161 time-stamp authority (POST application/timestamp-query) and the upload storage
// (PUT of file parts to storage URLs). Both listen on 127.0.0.1 only.
using System.Net;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace DravaTo.Stubs;

public static class StubServer
{
    /// <summary>The TSA's self-signed certificate, made by Start.</summary>
    static X509Certificate TsaCertificate;

    static long serial;

    public static void Main(string[] args)
    {
        int tsaPort = args.Length > 0 ? int.Parse(args[0]) : 9791;
        int storagePort = args.Length > 1 ? int.Parse(args[1]) : 9792;
        string dir = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "dravato-storage");
        Start(tsaPort, storagePort, dir);
        Console.WriteLine($"TSA (RFC 3161):  POST http://127.0.0.1:{tsaPort}/  ({TsaCertificate.SubjectDN})");
        Console.WriteLine($"Storage:         PUT  http://127.0.0.1:{storagePort}/<path>  -> {Path.GetFullPath(dir)}");
        Thread.Sleep(Timeout.Infinite);
    }

    public static void Start(int tsaPort, int storagePort, string storageDir)
    {
        var random = new SecureRandom();
        var keyGen = new RsaKeyPairGenerator();
        keyGen.Init(new KeyGenerationParameters(random, 2048));
        AsymmetricCipherKeyPair key = keyGen.GenerateKeyPair();

        var name = new X509Name("CN=DravaTo Stub TSA,O=DravaTo Tests");
        var certGen = new X509V3CertificateGenerator();
        certGen.SetSerialNumber(BigInteger.One);
        certGen.SetIssuerDN(name);
        certGen.SetSubjectDN(name);
        certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        certGen.SetNotAfter(DateTime.UtcNow.AddYears(2));
        certGen.SetPublicKey(key.Public);
        certGen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
        // The key and the self-signed certificate are made anew on each Start, so time stamps from
        // this stub chain to no trusted root. Tokens from an earlier run do not match the current
        // certificate.
        TsaCertificate = certGen.Generate(new Asn1SignatureFactory("SHA256WithRSA", key.Private, random));

        // BouncyCastle's response generator keeps status text between calls: make one per request.
        X509Certificate cert = TsaCertificate;
        TimeStampResponseGenerator NewGenerator()
        {
            var tokenGen = new TimeStampTokenGenerator(key.Private, cert, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1.1");
            tokenGen.SetCertificates(CollectionUtilities.CreateStore(new[] { cert }));
            return new TimeStampResponseGenerator(tokenGen,
                new[] { TspAlgorithms.Sha256, TspAlgorithms.Sha1, TspAlgorithms.Sha384, TspAlgorithms.Sha512 });
        }

        string root = Path.GetFullPath(storageDir);
        Directory.CreateDirectory(root);
        Listen(tsaPort, ctx => Timestamp(ctx, NewGenerator()));
        Listen(storagePort, ctx => Store(ctx, root));
    }

    static void Listen(int port, Action<HttpListenerContext> handle)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        try { handle(ctx); }
                        catch (Exception e) { Console.Error.WriteLine(e); ctx.Response.StatusCode = 500; }
                        ctx.Response.Close();
                    }
                    catch (Exception e) { Console.Error.WriteLine(e.Message); }
                });
            }
        }) { IsBackground = true }.Start();
    }

    static void Timestamp(HttpListenerContext ctx, TimeStampResponseGenerator respGen)
    {
        if (ctx.Request.HttpMethod != "POST") { ctx.Response.StatusCode = 405; return; }
        byte[] body = ReadAll(ctx.Request.InputStream);
        TimeStampResponse resp;
        try
        {
            var req = new TimeStampRequest(body);
            resp = respGen.Generate(req, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow);
        }
        catch (Exception e) when (e is IOException or ArgumentException or InvalidCastException or TspException)
        {
            resp = respGen.GenerateFailResponse(PkiStatus.Rejection, PkiFailureInfo.BadDataFormat, "malformed request");
        }
        byte[] reply = resp.GetEncoded();
        ctx.Response.ContentType = "application/timestamp-reply";
        ctx.Response.ContentLength64 = reply.Length;
        ctx.Response.OutputStream.Write(reply, 0, reply.Length);
    }

    static void Store(HttpListenerContext ctx, string root)
    {
        if (ctx.Request.HttpMethod != "PUT") { ctx.Response.StatusCode = 405; return; }
        string[] segments = ctx.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString).ToArray();
        string path = Path.GetFullPath(Path.Combine(new[] { root }.Concat(segments).ToArray()));
        if (segments.Length == 0 || segments.Any(s => s is "." or ".." || s.IndexOfAny(new[] { '/', '\\' }) >= 0)
            || !path.StartsWith(root + Path.DirectorySeparatorChar))
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var file = File.Create(path))
            ctx.Request.InputStream.CopyTo(file);
        ctx.Response.StatusCode = 200;
    }

    static byte[] ReadAll(Stream s)
    {
        var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}

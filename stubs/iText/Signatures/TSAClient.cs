// Stand-in for iText 7 (not served by any registry here): an RFC 3161 time-stamp client,
// built on BouncyCastle's TSP classes.
using System.Net;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;

namespace iText.Signatures;

public interface ITSAClient
{
    /// <summary>Bytes to reserve for the token in the signature.</summary>
    int GetTokenSizeEstimate();

    /// <summary>A fresh digest of the algorithm the imprint is made with.</summary>
    IDigest GetMessageDigest();

    /// <summary>Returns the encoded RFC 3161 TimeStampToken over the imprint.</summary>
    byte[] GetTimeStampToken(byte[] imprint);
}

public class TSAClientBouncyCastle : ITSAClient
{
    private readonly string url, digestAlgorithm;
    private readonly int tokenSizeEstimate;

    /// <param name="digestAlgorithm">Digest name, such as "SHA-256".</param>
    /// <param name="username">Not used by this stand-in (no HTTP authentication).</param>
    public TSAClientBouncyCastle(string url, string username, string password, int tokSzEstimate, string digestAlgorithm)
    {
        this.url = url;
        tokenSizeEstimate = tokSzEstimate;
        this.digestAlgorithm = digestAlgorithm;
    }

    public int GetTokenSizeEstimate() => tokenSizeEstimate;

    public IDigest GetMessageDigest() => DigestUtilities.GetDigest(digestAlgorithm);

    /// <summary>
    /// POSTs a time-stamp query (with a nonce, asking for the TSA certificate) and checks that
    /// the answer is granted and matches the request.
    /// </summary>
    public byte[] GetTimeStampToken(byte[] imprint)
    {
        var generator = new TimeStampRequestGenerator();
        generator.SetCertReq(true);
        var nonce = new BigInteger(64, new SecureRandom());
        var request = generator.Generate(DigestUtilities.GetObjectIdentifier(digestAlgorithm), imprint, nonce);
        byte[] requestBytes = request.GetEncoded();

        var http = (HttpWebRequest)WebRequest.Create(url);
        http.Method = "POST";
        http.ContentType = "application/timestamp-query";
        http.ContentLength = requestBytes.Length;
        using (var body = http.GetRequestStream())
        {
            body.Write(requestBytes, 0, requestBytes.Length);
        }

        byte[] responseBytes;
        using (var response = http.GetResponse())
        using (var stream = response.GetResponseStream())
        using (var buffer = new MemoryStream())
        {
            stream.CopyTo(buffer);
            responseBytes = buffer.ToArray();
        }

        var tsResponse = new TimeStampResponse(responseBytes);
        // Checks status, nonce, imprint and algorithm against the request.
        tsResponse.Validate(request);
        if (tsResponse.Status > 1 || tsResponse.TimeStampToken == null)
        {
            throw new IOException($"Time-stamp authority {url} refused the request: status {tsResponse.Status} {tsResponse.GetStatusString()}");
        }
        return tsResponse.TimeStampToken.GetEncoded();
    }
}

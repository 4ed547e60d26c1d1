/*
 * Runs a loopback HTTP agent that lists signing certificates from the current user's Windows
 * store, signs PDFs or raw SHA-256 digests with a token's private key, and hands signed PDFs back
 * in two phases. ProcessRequest dispatches each accepted request by method and exact path;
 * /sign-pdf writes the signed file to a temp folder and registers it under an opaque id in the
 * static SignedArtifacts map, and /upload-signed or GET /signed-file later read it by that id. The
 * RSA key is cached across requests under a lock, so PIN prompts are not repeated for every
 * signature. A one-minute timer and every artifact lookup purge entries idle for more than 35
 * minutes. Start must run before any request is served, and Stop ends both the accept loop and the
 * purge timer.
 */
using iText.IO.Image;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Element;
using iText.Signatures;
using iText.Kernel.Font;
using iText.Kernel.Colors;
using iText.IO.Font;
using iText.Layout.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Org.BouncyCastle.Security;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Linq;
using DravaTo.Model;
using Serilog;

namespace DravaTo
{
    /// <summary>
    /// The listener and running flag belong to each instance, while the artifact map, RSA cache and
    /// purge timer are static and so are shared by every instance in the process.
    /// </summary>
    public class SignerService
    {
        /// <summary>
        /// HttpListener prefixes must end with a slash; ListenDisplay is the same address without
        /// it and is used only in log output.
        /// </summary>
        public const string ListenPrefix = "http://127.0.0.1:9790/";
        public const string ListenDisplay = "http://127.0.0.1:9790";

        // Tệp PDF đã ký (sau /sign-pdf) được lưu tạm + cấp một signedFileId opaque —
        // luồng upload 2 pha: fileBase64 không đi lên nữa khi upload (xem ProcessRequest / UploadSignedAsync).
        private static readonly TimeSpan SignedArtifactTtl = TimeSpan.FromMinutes(35);

        private sealed class SignedArtifact
        {
            /// <summary>
            /// Absolute path of the signed PDF in the temp folder; it is deleted when the entry is
            /// removed through RemoveSignedArtifact.
            /// </summary>
            public string Path { get; init; }
            /// <summary>
            /// File length captured at registration; /upload-signed derives the expected part count
            /// from this value and not from the file on disk.
            /// </summary>
            public long Size { get; init; }
            public DateTime CreatedAt { get; init; }
            /// <summary>
            /// The only mutable field; purging compares it, not CreatedAt, against the cutoff, so
            /// each GET /signed-file restarts the 35-minute lifetime.
            /// </summary>
            public DateTime LastAccessAt { get; set; }
        }

        /// <summary>
        /// Keyed by 32-hex-digit GUID strings; a concurrent map because the purge timer and
        /// parallel request tasks read and remove entries at the same time. The map lives only in
        /// memory, so after a restart ids no longer resolve and the leftover files are removed only
        /// by the age-based sweep in /sign-pdf.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SignedArtifact> SignedArtifacts = new();

        /// <summary>
        /// Set by Start; Stop calls Stop on it, so Stop before Start throws on a null listener
        /// inside its catch and is logged as a warning.
        /// </summary>
        private HttpListener listener;
        /// <summary>
        /// Read by the accept loop as its exit condition together with listener.IsListening.
        /// </summary>
        private bool isRunning = false;
        private static bool IsTest = false;
        /// <summary>
        /// Static, so a second Start replaces the reference and only the newest timer is disposed
        /// by Stop.
        /// </summary>
        private static System.Threading.Timer purgeTimer;

        // ===== CACHE CHỨNG THƯ SỐ =====
        private static RSA _cachedRsa = null;
        /// <summary>
        /// Thumbprint of the certificate whose key is in _cachedRsa; a request for a different
        /// certificate replaces the cached key.
        /// </summary>
        private static string _cachedThumbprint = null;
        /// <summary>
        /// Sliding window start: each cache hit resets it, so the key stays cached while requests
        /// keep coming less than ten minutes apart.
        /// </summary>
        private static DateTime _lastUsedTime;
        /// <summary>
        /// Guards all three cache fields so concurrent sign requests neither fetch the key twice
        /// nor see a half-updated cache.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// 1536 × 1024 bytes, the upload part size; the backend must split the upload session with
        /// the same size or the part-count check in UploadSignedAsync rejects the ticket list.
        /// </summary>
        private const int ContentTicketPartBytes = 1572864;

        /// <summary>
        /// Binds the listener, starts the purge timer, then launches the accept loop and returns; a
        /// failure to bind propagates to the caller, since the filtered catch only rethrows.
        /// </summary>
        public void Start()
        {
            // The config is read here only to log which certificate, if any, is already saved as
            // the default.
            var config = Forms.ConfigForm.GetConfig();

            listener = new HttpListener();
            listener.Prefixes.Add(ListenPrefix);
            try
            {
                listener.Start();
            }
            catch (HttpListenerException ex) when (ex.ErrorCode == 5)
            {
                throw;
            }

            // Must be set before the accept loop starts, otherwise its while condition is false at
            // once and the loop exits.
            isRunning = true;

            Log.Information("HTTP listener sẵn sàng tại {Url}", ListenDisplay);
            Log.Information("Chứng thư mặc định: {CertName}",
                string.IsNullOrWhiteSpace(config.SavedCertThumbprint) ? "(chưa chọn — sẽ hỏi khi ký)" : config.CertName);

            // Dọn các tệp ký tạm đã quá hạn mỗi phút
            purgeTimer = new System.Threading.Timer(
                _ =>
                {
                    // Cutoff is now minus 35 minutes: an artifact last touched at time t is
                    // removed on the first tick after t + 35 min, so its lifetime runs between 35
                    // and 36 minutes. Exceptions are logged so a failing sweep does not end the
                    // timer callback.
                    try { PurgeSignedArtifacts(DateTime.Now - SignedArtifactTtl); }
                    catch (Exception ex) { Log.Warning(ex, "Lỗi dọn tệp đã ký quá hạn"); }
                },
                null,
                TimeSpan.FromMinutes(1),
                TimeSpan.FromMinutes(1));

            // The accept loop runs on the thread pool so Start returns to its caller immediately;
            // the task is deliberately not awaited.
            _ = Task.Run(() => HandleRequests());
        }

        /// <summary>
        /// Clears the running flag first so the loop does not wait for another request, then
        /// disposes the timer and stops the listener, which ends the pending GetContextAsync wait.
        /// </summary>
        public void Stop()
        {
            isRunning = false;
            purgeTimer?.Dispose();
            purgeTimer = null;
            try
            {
                listener.Stop();
                Log.Information("Đã dừng HTTP listener");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Lỗi khi dừng HTTP listener");
            }
        }

        /// <summary>
        /// Accepts one context at a time, applies the Origin filter and CORS headers, answers
        /// preflights itself and hands every other request to ProcessRequest on the thread pool, so
        /// a long signing with a PIN prompt does not block accepting new requests.
        /// </summary>
        private async Task HandleRequests()
        {
            while (isRunning && listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                try
                {
                    string origin = context.Request.Headers["Origin"];
                    if (origin != null && !(ConfigurationManager.AppSettings["AllowedOrigins"] ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(origin))
                    {
                        context.Response.StatusCode = 403;
                        context.Response.Close();
                        continue;
                    }
                    // Added before the OPTIONS branch so preflight responses carry them;
                    // Allow-Private-Network answers browser preflights for public pages calling a
                    // loopback address.
                    context.Response.AddHeader("Access-Control-Allow-Origin", "*");
                    context.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                    context.Response.AddHeader("Access-Control-Allow-Headers", "*");
                    context.Response.AddHeader("Access-Control-Allow-Private-Network", "true");

                    // Preflights are answered with 200 and an empty body and never reach the route
                    // handlers.
                    if (context.Request.HttpMethod == "OPTIONS")
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Close();
                        continue;
                    }

                    // Not awaited: ProcessRequest is async void and closes the response itself on
                    // every route.
                    _ = Task.Run(() => ProcessRequest(context));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Lỗi khi nhận request HTTP");
                    // The exception message is inserted into the JSON text as is, without
                    // escaping.
                    string failMsg = "{\"success\":false,\"error\":\"" + ex.Message + "\"}";
                    byte[] buf = Encoding.UTF8.GetBytes(failMsg);
                    context.Response.ContentType = "application/json";
                    context.Response.StatusCode = 500;
                    await context.Response.OutputStream.WriteAsync(buf, 0, buf.Length);
                }
            }
        }

        /// <summary>
        /// Decomposes to FormD, drops nonspacing marks and recomposes, so "Việt" becomes "Viet";
        /// letters with no decomposition, such as "đ", pass through unchanged.
        /// </summary>
        private static string RemoveDiacritics(string text)
        {
            var normalized = text.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var c in normalized)
            {
                var unicode = CharUnicodeInfo.GetUnicodeCategory(c);
                if (unicode != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Probes access by creating the folder if missing, then writing, reading and deleting a
        /// fixed probe file; any exception along the way yields false. The folder creation is a
        /// side effect even when the probe then fails.
        /// </summary>
        public static bool HasReadWriteAccess(string directoryPath)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                string testFile = Path.Combine(directoryPath, "test_rw.tmp");
                File.WriteAllText(testFile, "permission test");
                File.ReadAllText(testFile);
                File.Delete(testFile);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Hàm dùng cho ký số
        private static bool IsDigitalSignature(X509Certificate2 cert)
        {
            var ku = cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            if (ku == null)
                return false;

            return ku.KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature);
        }
        /// <summary>
        /// A certificate without an EKU extension counts as unrestricted and passes; otherwise one
        /// of its usages must equal the single OID listed.
        /// </summary>
        private static bool HasDocumentSigningEku(X509Certificate2 cert)
        {
            var eku = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
            if (eku == null)
                return true;

            return eku.EnhancedKeyUsages
                .OfType<Oid>()
                .Any(o => o.Value == "1.3.6.1.5.5.7.3.3");
        }
        /// <summary>
        /// Matches by case-insensitive substring of the issuer name against two fixed fragments;
        /// the subject and chain are not consulted.
        /// </summary>
        private static bool IsBanCoYeu(X509Certificate2 cert)
        {
            return cert.Issuer != null && (
                cert.Issuer.Contains("O=Ban Cơ yếu Chính phủ", StringComparison.OrdinalIgnoreCase) ||
                cert.Issuer.Contains("VNPT", StringComparison.OrdinalIgnoreCase)
            );
        }
        /// <summary>
        /// Searches CurrentUser\My for certificates valid at this moment whose key usage allows
        /// digital signatures, with validOnly false so no chain building happens here. Each
        /// survivor must also carry a private key and an explicit KeyUsage extension. Returns an
        /// empty list, not null, when nothing qualifies.
        /// </summary>
        public static List<X509Certificate2> GetCandidateSigningCertificates()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            var validByTime = store.Certificates
                .Find(X509FindType.FindByTimeValid, DateTime.Now, false);

            var digitalSig = validByTime
                .Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, false);

            var candidates = new List<X509Certificate2>();

            foreach (var c in digitalSig)
            {
                if (!c.HasPrivateKey)
                    continue;

                if (!IsDigitalSignature(c))
                    continue;

                candidates.Add(c);
            }

            return candidates;
        }
        /// <summary>
        /// Order of choice: a saved thumbprint found among the candidates wins outright, regardless
        /// of issuer or test mode; then, outside test mode, a certificate matching the issuer
        /// fragments is required. Exactly one match is returned without a dialog and is not saved.
        /// For example, test=true with three candidates and one match returns that match, while
        /// test=true with no match shows all three in the dialog.
        /// </summary>
        public static X509Certificate2 SelectCertificateWithWindowsUI(bool test)
        {
            var candidates = GetCandidateSigningCertificates();
            if (candidates.Count == 0)
                return null;

            // Ưu tiên chứng thư đã lưu theo thumbprint
            try
            {
                // Config failures are swallowed so that a broken config file falls back to issuer
                // filtering instead of failing the request.
                var cfg = Forms.ConfigForm.GetConfig();
                if (!string.IsNullOrEmpty(cfg.SavedCertThumbprint))
                {
                    // Ordinal, case-sensitive comparison, unlike the case-insensitive thumbprint
                    // match in HandleSignHashAsync.
                    var saved = candidates.FirstOrDefault(c => c.Thumbprint == cfg.SavedCertThumbprint);
                    if (saved != null)
                        return saved;
                }
            }
            catch { }

            var banCoYeuCerts = candidates.Where(IsBanCoYeu).ToList();

            if (!test && banCoYeuCerts.Count == 0)
                return null;

            if (banCoYeuCerts.Count == 1)
                return banCoYeuCerts[0];

            // The dialog lists all candidates in test mode and only the issuer matches otherwise.
            var displayList = new X509Certificate2Collection(
                test ? candidates.ToArray() : banCoYeuCerts.ToArray()
            );

            // Modal dialog that blocks this request's thread until the user closes it; cancelling
            // returns an empty collection and so leads to null below.
            var selected = X509Certificate2UI.SelectFromCollection(
                displayList,
                "Chọn USB Token",
                "Chọn chứng thư Ban Cơ yếu Chính phủ",
                X509SelectionFlag.SingleSelection
            );

            if (selected.Count > 0)
            {
                var chosen = selected[0];
                try
                {
                    var cfg = Forms.ConfigForm.GetConfig();
                    // Persisting the thumbprint makes the next call return this certificate at the
                    // first step without showing the dialog.
                    cfg.SavedCertThumbprint = chosen.Thumbprint;
                    Forms.ConfigForm.SaveConfig(cfg);
                }
                catch { }

                return chosen;
            }

            return null;
        }
        /// <summary>
        /// Fallback order for log text: the friendly name, then the subject, then a fixed
        /// placeholder; null gives its own placeholder.
        /// </summary>
        private static string CertDisplayName(X509Certificate2 cert)
        {
            if (cert == null) return "(không có)";
            if (!string.IsNullOrWhiteSpace(cert.FriendlyName)) return cert.FriendlyName;
            if (!string.IsNullOrWhiteSpace(cert.Subject)) return cert.Subject;
            return "(không rõ)";
        }

        /// <summary>
        /// Each field line begins with "\n" and is written with AppendLine, so a blank line
        /// separates every field.
        /// </summary>
        private static string BuildDebugReason(List<X509Certificate2> certs)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var cert in certs)
            {
                sb.AppendLine("==== CERT ====");
                sb.AppendLine("\nSubject: " + cert.Subject);
                sb.AppendLine("\nHasPrivateKey: " + cert.HasPrivateKey);
                sb.AppendLine("\nValidFrom: " + cert.NotBefore);
                sb.AppendLine("\nValidTo: " + cert.NotAfter);
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Classifies a private key as hardware-backed from its provider metadata: the legacy CSP
        /// path accepts a hardware-device flag, either of two listed provider type numbers or a
        /// provider name containing one of the fixed fragments. The CNG path checks only the
        /// provider name. Keys of any other type, and any exception such as a provider that refuses
        /// access, give false.
        /// </summary>
        private static bool IsHardwareTokenCert(X509Certificate2 cert)
        {
            try
            {
                if (!cert.HasPrivateKey)
                    return false;

                // Kiểm tra CSP (RSACryptoServiceProvider)
                var csp = cert.PrivateKey as RSACryptoServiceProvider;
                if (csp != null)
                {
                    CspKeyContainerInfo info = csp.CspKeyContainerInfo;
                    return info.HardwareDevice 
                        || info.ProviderType == 1 
                        || info.ProviderType == 24 
                        || info.ProviderName.Contains("Token", StringComparison.OrdinalIgnoreCase) 
                        || info.ProviderName.Contains("SafeNet", StringComparison.OrdinalIgnoreCase) 
                        || info.ProviderName.Contains("Viettel", StringComparison.OrdinalIgnoreCase) 
                        || info.ProviderName.Contains("VNPT", StringComparison.OrdinalIgnoreCase) 
                        || info.ProviderName.Contains("FPT", StringComparison.OrdinalIgnoreCase);
                }

                // Kiểm tra RSACng (CNG)
                using RSA rsa = cert.GetRSAPrivateKey();
                // The using declaration disposes this RSA handle when the method returns; it is
                // not the instance kept in the signing cache.
                if (rsa is RSACng rsaCng)
                {
                    string providerName = rsaCng.Key.Provider.Provider;
                    return providerName.Contains("SmartCard", StringComparison.OrdinalIgnoreCase) 
                        || providerName.Contains("Token", StringComparison.OrdinalIgnoreCase) 
                        || providerName.Contains("SafeNet", StringComparison.OrdinalIgnoreCase) 
                        || providerName.Contains("Viettel", StringComparison.OrdinalIgnoreCase) 
                        || providerName.Contains("VNPT", StringComparison.OrdinalIgnoreCase) 
                        || providerName.Contains("FPT", StringComparison.OrdinalIgnoreCase);
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps non-null certificates with a private key and a hardware-backed provider, then
        /// returns the one that expires last; with one expiring in a year and another in three
        /// years, the three-year one wins. debugReason is set only for an empty or null input and
        /// stays null in every other case.
        /// </summary>
        public static X509Certificate2 AutoSelectUsbTokenCert(List<X509Certificate2> certificates, out string debugReason)
        {
            debugReason = null;

            if (certificates == null || certificates.Count == 0)
            {
                debugReason = "Danh sách chứng thư rỗng";
                return null;
            }

            var selected = certificates
                .Where(c => c != null &&
                            c.HasPrivateKey &&
                            IsHardwareTokenCert(c))
                .OrderByDescending(c => c.NotAfter)
                .ToList();

            if (selected.Count == 0)
            {
                return null;
            }

            return selected.First();
        }
        /// <summary>
        /// Returns the cached key when it belongs to the same thumbprint and was last used under
        /// ten minutes ago, resetting the window on each hit. Used at t, t+9 and t+18 the same key
        /// is reused each time; at t+30, twelve minutes after the last use, it is disposed and
        /// fetched again. Callers share the returned instance and must not dispose it.
        /// </summary>
        private static RSA GetCachedOrNewRSA(X509Certificate2 cert)
        {
            lock (_lock)
            {
                // Kiểm tra cache còn hợp lệ không
                if (_cachedRsa != null &&
                    _cachedThumbprint == cert.Thumbprint &&
                    (DateTime.Now - _lastUsedTime).TotalMinutes < 10)
                {
                    _lastUsedTime = DateTime.Now;
                    return _cachedRsa;
                }

                // Dọn dẹp cache cũ
                if (_cachedRsa != null)
                {
                    try { _cachedRsa.Dispose(); } catch { }
                    _cachedRsa = null;
                }

                // Trước khi chạm khóa riêng của Token: đưa thread về desktop mặc định
                // để prompt PIN hiển thị được
                Program.EnsureDefaultDesktop();

                // Lấy RSA mới (sẽ hỏi PIN nếu cần)
                RSA newRsa = cert.GetRSAPrivateKey();

                // Cache lại
                _cachedRsa = newRsa;
                _cachedThumbprint = cert.Thumbprint;
                _lastUsedTime = DateTime.Now;

                return newRsa;
            }
        }
        /// <summary>
        /// Opens the PDF with iText and checks every signature in turn, collecting all failures
        /// instead of stopping at the first. Each signature must sit in a valid revision and pass
        /// the PKCS#7 integrity check; the last signature must cover the whole file. The signing
        /// time must fall inside the signer certificate's validity, and the chain must build at
        /// that time.
        /// </summary>
        public static SignatureVerifyResult VerifyAllSignatures_EGov_Final(string pdfPath)
        {
            var result = new SignatureVerifyResult { IsAllValid = true };

            using var reader = new PdfReader(pdfPath);
            using var pdfDoc = new PdfDocument(reader);

            var signUtil = new SignatureUtil(pdfDoc);
            var signatureNames = signUtil.GetSignatureNames();

            // An unsigned PDF counts as valid; the placeholder entry only carries an explanation,
            // and callers that read IsAllValid alone accept the file.
            if (signatureNames.Count == 0)
            {
                result.IsAllValid = true;
                result.InvalidSignatures.Add(new InvalidSignatureInfo
                {
                    SignatureName = "(none)",
                    Signer = "",
                    Reason = "PDF chưa được ký số"
                });
                return result;
            }

            int totalRevisions = signUtil.GetTotalRevisions();

            foreach (var name in signatureNames)
            {
                var pkcs7 = signUtil.ReadSignatureData(name);
                var signerCert = pkcs7.GetSigningCertificate();

                string signerDN = signerCert?.SubjectDN?.ToString() ?? "Unknown";

                int rev = signUtil.GetRevision(name);
                // The signature whose revision equals the number of signatures is treated as the
                // last one and must cover the whole document, so bytes appended after it fail.
                // With three signatures, the one in revision 3 is checked for coverage. Range,
                // integrity and coverage failures all share one reason text.
                if (rev <= 0 || rev > totalRevisions || !pkcs7.VerifySignatureIntegrityAndAuthenticity()
                    || (rev == signatureNames.Count && !signUtil.SignatureCoversWholeDocument(name)))
                {
                    result.IsAllValid = false;
                    result.InvalidSignatures.Add(new InvalidSignatureInfo
                    {
                        SignatureName = name,
                        Signer = signerDN,
                        Reason = "Tài liệu đã bị thay đổi sau khi ký (revision không hợp lệ)"
                    });
                    continue;
                }

                // The sign date is the time claimed by the signer's machine; a timestamp token's
                // generation time replaces it when present.
                DateTime verifyTime = pkcs7.GetSignDate().ToUniversalTime();
                if (pkcs7.GetTimeStampToken() != null)
                {
                    verifyTime = pkcs7.GetTimeStampToken().TimeStampInfo.GenTime.ToUniversalTime();
                }

                var signerX509 = new X509Certificate2(signerCert.GetEncoded());

                if (verifyTime < signerX509.NotBefore.ToUniversalTime() ||
                    verifyTime > signerX509.NotAfter.ToUniversalTime())
                {
                    result.IsAllValid = false;
                    result.InvalidSignatures.Add(new InvalidSignatureInfo
                    {
                        SignatureName = name,
                        Signer = signerDN,
                        Reason = "Chứng thư số không hợp lệ tại thời điểm ký"
                    });
                    continue;
                }

                // The chain is built against the trust stores of the machine and user at the
                // signing time; revocation is not checked, so the revocation flag has no effect.
                var chain = new X509Chain
                {
                    ChainPolicy = {
                        VerificationTime = verifyTime,
                        RevocationMode = X509RevocationMode.NoCheck,
                        RevocationFlag = X509RevocationFlag.EntireChain
                    }
                };

                // A failed build records an untrusted-chain reason, and the loop moves on to the
                // next signature.
                bool chainValid = chain.Build(signerX509);

                if (!chainValid)
                {
                    result.IsAllValid = false;
                    result.InvalidSignatures.Add(new InvalidSignatureInfo
                    {
                        SignatureName = name,
                        Signer = signerDN,
                        Reason = "Chuỗi chứng thư không tin cậy"
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Routes on the exact method and path; every handler closes the response, and anything
        /// unmatched falls through to a bodiless 404 at the end.
        /// </summary>
        private async void ProcessRequest(HttpListenerContext ctx)
        {
            string method = ctx.Request.HttpMethod;
            string path = ctx.Request.Url.AbsolutePath;

            if (method == "POST" && path == "/ping")
            {
                Log.Debug("POST /ping");
                returnJson(ctx, true, "DravaTo đã được cài đặt");
                return;
            }

            // Prefix match, because the artifact id forms the rest of the path.
            if (method == "GET" && path.StartsWith("/signed-file/"))
            {
                await GetSignedFileAsync(ctx);
                return;
            }

            if (method == "POST" && path == "/upload-signed")
            {
                await UploadSignedAsync(ctx);
                return;
            }

            // Accepts both GET and POST for the certificate list.
            if ((method == "GET" || method == "POST") && path == "/certificates")
            {
                HandleGetCertificates(ctx);
                return;
            }

            if (method == "POST" && path == "/sign-hash")
            {
                await HandleSignHashAsync(ctx);
                return;
            }

            // Certificate checks and key access come before the body is read, so the certificate
            // dialog or PIN prompt can appear even for a request that is rejected afterwards.
            if (method == "POST" && path == "/sign-pdf")
            {
                Log.Information("POST /sign-pdf — bắt đầu ký");
                var certs = GetCandidateSigningCertificates();
                // True only when the IsTest app setting parses as a boolean true; a missing or
                // malformed value means non-test mode.
                bool isTest = bool.TryParse(ConfigurationManager.AppSettings["IsTest"], out var isTestValue) && isTestValue;

                // Only requires that at least one candidate matches the issuer fragments; the
                // selection below can still return a saved certificate from another issuer.
                if (!isTest && !certs.Any(c => IsBanCoYeu(c)))
                {
                    Log.Warning("Không thấy chứng thư Ban Cơ yếu Chính phủ/VNPT (IsTest=false). Chứng thư khả dụng: {Count}", certs.Count);
                    returnJson(ctx, false, "Chưa tìm thấy chứng thư số Ban Cơ yếu Chính phủ hoặc VNPT. Vui lòng kiểm tra lại USB Token.");
                    return;
                }

                X509Certificate2 cert = SelectCertificateWithWindowsUI(isTest);
                if (cert == null)
                {
                    Log.Warning("Không chọn được chứng thư (khả dụng: {Count}, IsTest={IsTest})", certs.Count, isTest);
                    returnJson(ctx, false, "Chưa phát hiện USB Token hoặc Token chưa sẵn sàng");
                    return;
                }

                Log.Information("Dùng chứng thư: {CertName} (khả dụng {Count}) — hiệu lực đến {NotAfter:dd/MM/yyyy}",
                    CertDisplayName(cert), certs.Count, cert.NotAfter);

                // These three variables drive the finally block: the input file is always removed,
                // and the signed file is removed unless it was registered as an artifact and so
                // must survive until upload or purge.
                string inputPath = null;
                string signedPath = null;
                bool signedRegistered = false;
                try
                {
                    Log.Information("Đang lấy khoá riêng của Token (có thể hỏi PIN)...");
                    RSA rsa = GetCachedOrNewRSA(cert);
                    if (rsa == null)
                    {
                        Log.Error("Không truy cập được khoá riêng của Token");
                        returnJson(ctx, false, "Không thể truy cập khóa riêng Token");
                        return;
                    }

                    using var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding);
                    var req = JsonSerializer.Deserialize<SignRequest>(reader.ReadToEnd(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // Used only for logging: the batch size when ListSignFile is present,
                    // otherwise 1 for a non-empty FileBase64 and 0 for none.
                    int fileCount = req.ListSignFile != null
                        ? req.ListSignFile.Count
                        : (!string.IsNullOrEmpty(req.FileBase64) ? 1 : 0);
                    Log.Information("Yêu cầu ký: IsMultipleSign={IsMultiple}, số tệp={FileCount}", req.IsMultipleSign, fileCount);

                    // Any uploadUrl, whether at top level or in a batch entry, rejects the whole
                    // request, because uploading now happens through /upload-signed.
                    bool hasUploadUrl = !string.IsNullOrEmpty(req.UploadUrl)
                        || (req.ListSignFile != null && req.ListSignFile.Any(f => !string.IsNullOrEmpty(f.UploadUrl)));
                    if (hasUploadUrl)
                    {
                        returnJson(ctx, false, "uploadUrl không còn dùng ở bước ký. Luồng mới: /sign-pdf (nhận signedFileId + signedSize) → FE mở phiên upload với totalSize = signedSize → /upload-signed với parts[] (agent chia mảnh 1,5MB).");
                        return;
                    }

                    string tempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DravaTo", "Temp");
                    // The probe also creates the folder, so the sweep below usually finds it.
                    bool canReadWrite = HasReadWriteAccess(tempDir);

                    // Purges registry entries by last access, then deletes files in the folder
                    // whose last write is older than 35 minutes. The two clocks differ: a file
                    // written 40 minutes ago is deleted even if its artifact was fetched a minute
                    // ago, and RemoveArtifactByPath then drops that entry so no id points at a
                    // missing file.
                    if (Directory.Exists(tempDir))
                    {
                        DateTime limit = DateTime.Now - SignedArtifactTtl;
                        PurgeSignedArtifacts(limit);
                        foreach (var file in Directory.GetFiles(tempDir))
                        {
                            try
                            {
                                if (File.GetLastWriteTime(file) < limit)
                                {
                                    File.Delete(file);
                                    RemoveArtifactByPath(file);
                                }
                            }
                            catch { }
                        }
                    }

                    // The permission result is checked only after the sweep, so cleanup is
                    // attempted even when the probe failed.
                    if (!canReadWrite)
                    {
                        Log.Error("Không có quyền đọc ghi thư mục Temp: {TempDir}", tempDir);
                        returnJson(ctx, false, "Không có quyền đọc ghi thư mục:" + tempDir);
                        return;
                    }

                    if (!Directory.Exists(tempDir))
                    {
                        Directory.CreateDirectory(tempDir);
                    }

                    // Single-file mode: the PDF arrives as base64 in the body, and both temp names
                    // are random GUIDs so concurrent requests cannot collide.
                    if (!req.IsMultipleSign)
                    {
                        inputPath = Path.Combine(tempDir, Guid.NewGuid().ToString() + ".pdf");
                        signedPath = Path.Combine(tempDir, Guid.NewGuid().ToString() + "_signed.pdf");

                        // Malformed base64 throws a FormatException, which the outer catch turns
                        // into a failure reply.
                        File.WriteAllBytes(inputPath, Convert.FromBase64String(req.FileBase64));

                        var verifyResult = VerifyAllSignatures_EGov_Final(inputPath);
                        if (!verifyResult.IsAllValid)
                        {
                            // Builds one line from the failures: two invalid signatures give "Có
                            // chữ ký không hợp lệ:" followed by "SignerA: reason;SignerB:
                            // reason;", with no separator after the colon.
                            string detail = "Có chữ ký không hợp lệ:";
                            foreach (var invalid in verifyResult.InvalidSignatures)
                            {
                                detail = detail + invalid.Signer + ": " + invalid.Reason + ";";
                            }
                            Log.Warning("PDF đầu vào có chữ ký không hợp lệ: {Detail}", detail);
                            returnJson(ctx, false, detail);
                            return;
                        }

                        // The returned path can differ from inputPath; it is deleted after a
                        // successful signing, and if it is the same file the second delete finds
                        // nothing to remove.
                        string repairedPath = PdfSignerUtil.RepairPdfIfNeeded(inputPath);
                        // The Success and Message of the returned APResponse alone decide the
                        // reply; the signature fields come from the request's ListSignatureInfo.
                        APResponse signResult = PdfSignerUtil.SignPdfMultiple(repairedPath, signedPath, cert, rsa, req.ListSignatureInfo);
                        if (!signResult.Success)
                        {
                            Log.Error("Ký PDF thất bại: {Message}", signResult.Message);
                            returnJson(ctx, false, signResult.Message);
                            return;
                        }

                        // Registering before cleanup and setting the flag keeps the finally block
                        // from deleting the file the client will upload.
                        var (signedFileId, signedSize) = RegisterSignedArtifact(signedPath);
                        signedRegistered = true;

                        try { if (File.Exists(repairedPath)) File.Delete(repairedPath); } catch { }
                        try { if (File.Exists(inputPath)) File.Delete(inputPath); } catch { }

                        Log.Information("Ký thành công — {Size} byte, signedFileId={SignedFileId}, tệp tạm: {Path}", signedSize, signedFileId, signedPath);
                        Log.Debug("Chi tiết ký: fileName={FileName} soChuKy={SignatureCount} isMultipleSign={IsMultipleSign}",
                            req.FileName, req.ListSignatureInfo?.Count ?? 0, req.IsMultipleSign);
                        // The client opens its upload session with totalSize equal to signedSize,
                        // then calls /upload-signed with signedFileId and the part tickets.
                        returnJson(ctx, true, "Ký thành công.", signedFileId, signedSize);
                        return;
                    }

                    // Batch mode reads each source from a local path in the request; a signing
                    // failure or exception for one file is recorded and the loop continues.
                    var results = new List<object>();
                    foreach (var signFile in req.ListSignFile)
                    {
                        string sourcePath = signFile.FilePath;
                        string outputPath = Path.Combine(tempDir, Guid.NewGuid().ToString() + "_signed.pdf");
                        bool outputRegistered = false;
                        try
                        {
                            // Requires an existing file whose full path lies under the user
                            // profile; the trailing separator means a profile C:\Users\a accepts
                            // C:\Users\a\Docs\x.pdf but not C:\Users\ab\x.pdf. A rejected path
                            // ends the whole batch at once and returns the results so far, and
                            // earlier successes stay registered.
                            if (!File.Exists(sourcePath) || !Path.GetFullPath(sourcePath).StartsWith(
                                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            {
                                Log.Warning("Không tìm thấy tệp cần ký: {File}", Path.GetFileName(sourcePath));
                                results.Add(new { success = false, message = "Không tìm thấy file: " + sourcePath, code = signFile.Code });
                                returnJson(ctx, results);
                                return;
                            }

                            APResponse fileResult = PdfSignerUtil.SignPdfMultiple(PdfSignerUtil.RepairPdfIfNeeded(sourcePath), outputPath, cert, rsa, req.ListSignatureInfo);
                            if (!fileResult.Success)
                            {
                                Log.Error("Ký thất bại cho {Code}: {Message}", signFile.Code, fileResult.Message);
                                results.Add(new { success = false, message = fileResult.Message, code = signFile.Code });
                                continue;
                            }

                            // Each successful file gets its own id and size, which the client
                            // later uploads one at a time.
                            var (fileId, fileSize) = RegisterSignedArtifact(outputPath);
                            outputRegistered = true;
                            Log.Information("Ký thành công {Code} — {Size} byte, signedFileId={SignedFileId}", signFile.Code, fileSize, fileId);
                            results.Add(new { success = true, message = "Ký thành công.", code = signFile.Code, signedFileId = fileId, signedSize = fileSize });
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Lỗi khi ký tệp {Code}", signFile.Code);
                            results.Add(new { success = false, message = ex.Message, code = signFile.Code });
                        }
                        finally
                        {
                            // Outputs that were not registered, after a signing failure or an
                            // exception, are deleted so they do not wait for the age-based sweep.
                            try { if (!outputRegistered && File.Exists(outputPath)) File.Delete(outputPath); } catch { }
                        }
                    }

                    // The wrapper reports success true even when some files failed; each item's
                    // own success flag carries the real outcome.
                    returnJson(ctx, results);
                    return;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Lỗi xử lý /sign-pdf");
                    returnJson(ctx, false, ex.Message);
                    return;
                }
                finally
                {
                    try { if (inputPath != null && File.Exists(inputPath)) File.Delete(inputPath); } catch { }
                    try { if (!signedRegistered && signedPath != null && File.Exists(signedPath)) File.Delete(signedPath); } catch { }
                }
            }

            // Reached only when no route matched, since each branch above returns.
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }

        /// <summary>
        /// Every returnJson overload replies 200 and signals the outcome only through the success
        /// field, which keeps the member names success and message as written, because no naming
        /// policy is set.
        /// </summary>
        private static void returnJson(HttpListenerContext ctx, bool success, string message)
        {
            var json = JsonSerializer.Serialize(new { success, message });
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// Used by GET /signed-file, the one route where failures also set a non-200 status.
        /// </summary>
        private static void returnJsonStatus(HttpListenerContext ctx, int statusCode, bool success, string message)
        {
            var json = JsonSerializer.Serialize(new { success, message });
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = statusCode;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>Trả về khi ký xong (luồng upload 2 pha): agent giữ tệp đã ký theo signedFileId, FE sẽ /upload-signed để dẫn sang Storage.</summary>
        private static void returnJson(HttpListenerContext ctx, bool success, string message, string signedFileId, long signedSize)
        {
            var json = JsonSerializer.Serialize(new { success, message, signedFileId, signedSize });
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// Always wraps the payload with success true; callers put any per-item failures inside
        /// data.
        /// </summary>
        private static void returnJson(HttpListenerContext ctx, object data)
        {
            var json = JsonSerializer.Serialize(new { success = true, message = "Thành công", data });
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        // Endpoint lấy danh sách chứng thư — trả về danh sách chứng thư (không kèm khóa riêng).
        private static void HandleGetCertificates(HttpListenerContext ctx)
        {
            try
            {
                Log.Information("Nhận yêu cầu lấy danh sách chứng thư số (/certificates)");
                var certs = GetCandidateSigningCertificates();
                var items = new List<CertificateItemDto>();
                foreach (var cert in certs)
                {
                    try
                    {
                        items.Add(new CertificateItemDto
                        {
                            Subject = cert.Subject,
                            Issuer = cert.Issuer,
                            SerialNumber = cert.SerialNumber,
                            Thumbprint = cert.Thumbprint,
                            NotBefore = cert.NotBefore,
                            NotAfter = cert.NotAfter,
                            CertData = Convert.ToBase64String(cert.RawData)
                        });
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Không thể đọc cert {Thumbprint}: {Message}", cert.Thumbprint, ex.Message);
                    }
                }

                returnJson(ctx, items);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Lỗi lấy danh sách chứng thư: {Message}", ex.Message);
                returnJson(ctx, false, "Lỗi khi lấy danh sách chứng thư số: " + ex.Message);
            }
        }

        // Endpoint ký băm PKCS#1 v1.5 SHA-256 bằng Token
        private static async Task HandleSignHashAsync(HttpListenerContext ctx)
        {
            try
            {
                Log.Information("POST /sign-hash — nhận yêu cầu ký băm");
                string jsonText;
                using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding))
                {
                    jsonText = await reader.ReadToEndAsync();
                }

                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var req = JsonSerializer.Deserialize<SignHashRequest>(jsonText, options);

                if (string.IsNullOrWhiteSpace(req?.DataToBeSigned))
                {
                    returnJson(ctx, false, "Thiếu tham số dataToBeSigned");
                    return;
                }

                var certs = GetCandidateSigningCertificates();
                if (certs.Count == 0)
                {
                    returnJson(ctx, false, "Chưa phát hiện USB Token hoặc Token chưa sẵn sàng");
                    return;
                }

                X509Certificate2 selected = null;
                if (!string.IsNullOrWhiteSpace(req.Thumbprint))
                {
                    selected = certs.FirstOrDefault(c => string.Equals(c.Thumbprint, req.Thumbprint, StringComparison.OrdinalIgnoreCase));
                }

                if (selected == null)
                {
                    selected = SelectCertificateWithWindowsUI(bool.TryParse(ConfigurationManager.AppSettings["IsTest"], out var isTest) && isTest);
                }

                if (selected == null)
                {
                    returnJson(ctx, false, "Chưa chọn chứng thư số để ký");
                    return;
                }

                Log.Information("Ký băm bằng chứng thư: {Subject} (Issuer: {Issuer})", selected.Subject, selected.Issuer);

                RSA rsa = GetCachedOrNewRSA(selected);
                if (rsa == null)
                {
                    returnJson(ctx, false, "Không thể truy cập khóa riêng của Token");
                    return;
                }

                // Malformed base64 throws here and is answered by the catch block below.
                byte[] dataBytes = Convert.FromBase64String(req.DataToBeSigned);
                
                // Trước khi chạm khóa riêng của Token: đưa thread về desktop mặc định
                // để prompt PIN hiển thị được
                Program.EnsureDefaultDesktop();
                
                byte[] signedBytes = rsa.SignHash(dataBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

                // The certificate is returned with the signature so the caller can assemble the
                // signed container without querying the store again.
                var sigRes = new
                {
                    signature = Convert.ToBase64String(signedBytes),
                    certData = Convert.ToBase64String(selected.RawData),
                    thumbprint = selected.Thumbprint,
                    subject = selected.Subject,
                    issuer = selected.Issuer
                };

                returnJson(ctx, sigRes);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Lỗi khi ký băm USB Token: {Message}", ex.Message);
                returnJson(ctx, false, "Lỗi ký số bằng USB Token: " + ex.Message);
            }
        }

        // -------- Luồng upload thống nhất (2 pha): ký xong giữ tệp theo signedFileId — /upload-signed gửi đi --------

        /// <summary>GET /signed-file/&lt;signedFileId&gt;: trả byte PDF đã ký (dự phòng — FE dùng /upload-signed là chính).</summary>
        private static async Task GetSignedFileAsync(HttpListenerContext ctx)
        {
            try
            {
                string last = ctx.Request.Url.AbsolutePath.Substring("/signed-file/".Length);
                string signedFileId = Uri.UnescapeDataString(last).Trim();
                if (string.IsNullOrWhiteSpace(signedFileId))
                {
                    Log.Warning("GET /signed-file thiếu signedFileId");
                    returnJsonStatus(ctx, 400, false, "Thiếu signedFileId (lấy từ kết quả /sign-pdf).");
                    return;
                }

                PurgeSignedArtifacts(DateTime.Now - SignedArtifactTtl);

                if (!SignedArtifacts.TryGetValue(signedFileId, out var entry) || !File.Exists(entry.Path))
                {
                    Log.Warning("GET /signed-file không thấy tệp — signedFileId={SignedFileId}", signedFileId);
                    returnJsonStatus(ctx, 404, false, "Không tìm thấy tệp đã ký (có thể đã hết hạn). Vui lòng ký lại.");
                    return;
                }

                entry.LastAccessAt = DateTime.Now;

                using var fs = File.OpenRead(entry.Path);
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "application/pdf";
                // Content length comes from the file on disk, not from the size stored at
                // registration.
                ctx.Response.ContentLength64 = fs.Length;
                ctx.Response.AddHeader("Content-Disposition", "attachment; filename=\"signed-" + signedFileId + ".pdf\"");
                await fs.CopyToAsync(ctx.Response.OutputStream).ConfigureAwait(false);
                Log.Debug("GET /signed-file {SignedFileId}: trả {Bytes} byte", signedFileId, fs.Length);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Lỗi xử lý /signed-file");
                returnJsonStatus(ctx, 500, false, ex.Message);
            }
            finally { try { ctx.Response.Close(); } catch { } }
        }

        /// <summary>
        /// Streams a registered signed file to pre-issued PUT tickets, one part per ticket.
        /// Validation comes first: an id that resolves to an existing file, a non-empty ticket list
        /// with URLs, indices forming 0..n-1, and n equal to the part count derived from the stored
        /// size. Any failed PUT stops the upload but keeps the artifact, so calling again re-sends
        /// every part from index 0; only full success removes the artifact and deletes its file.
        /// </summary>
        private static async Task UploadSignedAsync(HttpListenerContext ctx)
        {
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding);
                string jsonText = reader.ReadToEnd();
                var req = JsonSerializer.Deserialize<UploadSignedRequest>(jsonText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (req == null || string.IsNullOrWhiteSpace(req.SignedFileId))
                {
                    Log.Warning("POST /upload-signed thiếu signedFileId");
                    returnJson(ctx, false, "Thiếu signedFileId (lấy từ kết quả /sign-pdf).");
                    return;
                }

                Log.Information("POST /upload-signed — signedFileId={SignedFileId}", req.SignedFileId);

                PurgeSignedArtifacts(DateTime.Now - SignedArtifactTtl);

                if (!SignedArtifacts.TryGetValue(req.SignedFileId, out var entry) || !File.Exists(entry.Path))
                {
                    Log.Warning("Không tìm thấy tệp đã ký cho signedFileId={SignedFileId}", req.SignedFileId);
                    returnJson(ctx, false, "Không tìm thấy tệp đã ký (đã tải lên, hết hạn hoặc agent vừa khởi động lại). Hãy ký lại.");
                    return;
                }

                // Sorting lets the contiguity check below catch gaps and duplicates: indices
                // [0,0,1] fail at position 1, which holds 0.
                var parts = (req.Parts ?? new List<TicketPart>()).OrderBy(p => p.Index).ToList();
                if (parts.Count == 0 || parts.Any(p => string.IsNullOrWhiteSpace(p.Url)))
                {
                    Log.Warning("Thiếu danh sách vé PUT (parts[]) cho signedFileId={SignedFileId}", req.SignedFileId);
                    returnJson(ctx, false, "Thiếu danh sách vé PUT (parts[]).");
                    return;
                }

                for (int i = 0; i < parts.Count; i++)
                {
                    if (parts[i].Index != i)
                    {
                        Log.Warning("Danh sách mảnh không liên tục: vị trí {Position} có index {Index}", i, parts[i].Index);
                        returnJson(ctx, false, $"Danh sách mảnh không liên tục (vị trí {i} có index {parts[i].Index}) — cần dải 0..{parts.Count - 1}.");
                        return;
                    }
                }

                long size = entry.Size;
                // Ceiling division by the part size: 4,000,000 bytes / 1,572,864 ≈ 2.54, so 3
                // parts are required. A 0-byte file needs 0 parts, which the empty-list check
                // above already rejects.
                int expectedCount = (int)Math.Ceiling(size / (double)ContentTicketPartBytes);
                if (parts.Count != expectedCount)
                {
                    Log.Warning("Số mảnh không khớp: cần {Expected} mảnh cho {Size} byte nhưng nhận {Received} vé", expectedCount, size, parts.Count);
                    returnJson(ctx, false,
                        $"Cần {expectedCount} mảnh cho tệp {size} byte (1,5MB/mảnh) nhưng nhận {parts.Count} vé — " +
                        "kiểm tra lại STORAGE_UPLOAD_PART_BYTES của BE và totalSize lúc mở phiên.");
                    return;
                }

                var buf = new byte[ContentTicketPartBytes];
                using (var fs = File.OpenRead(entry.Path))
                {
                    for (int i = 0; i < parts.Count; i++)
                    {
                        // Part i starts at i × 1,572,864; in the 4,000,000-byte example part 2
                        // starts at 3,145,728 and holds the remaining 854,272 bytes.
                        long offset = (long)parts[i].Index * ContentTicketPartBytes;
                        // The count and contiguity checks keep every offset below size for valid
                        // input; this stops the loop before seeking past the end.
                        if (offset >= size)
                        {
                            Log.Warning("Mảnh index {Index} vượt kích thước tệp ({Size} byte)", parts[i].Index, size);
                            returnJson(ctx, false, $"Mảnh index {parts[i].Index} vượt kích thước tệp đã ký. Vui lòng ký lại.");
                            return;
                        }

                        int chunk = (int)Math.Min(ContentTicketPartBytes, size - offset);
                        fs.Seek(offset, SeekOrigin.Begin);

                        // ReadAsync may return fewer bytes than asked, so it loops until the chunk
                        // is full; a zero read means end of file, and only the bytes read so far
                        // are sent.
                        int read = 0;
                        while (read < chunk)
                        {
                            int n = await fs.ReadAsync(buf.AsMemory(read, chunk - read));
                            if (n == 0)
                            {
                                break;
                            }

                            read += n;
                        }

                        // The buffer is reused for every part, and awaiting the PUT before the
                        // next read keeps it from being overwritten while it is sent.
                        var status = await PutTicketAsync(parts[i].Url, buf, read, req.AccessToken);
                        // Only 2xx counts as success; any other status aborts with a message
                        // telling the client to call this endpoint again.
                        if (status < System.Net.HttpStatusCode.OK || (int)status >= 300)
                        {
                            Log.Warning("PUT mảnh {Index}/{Total} lỗi HTTP {Status} ({Bytes} byte)", i + 1, parts.Count, (int)status, read);
                            returnJson(ctx, false, $"Mảnh {i + 1}/{parts.Count} lỗi HTTP {(int)status}. Gọi lại endpoint này để thử lại.");
                            return;
                        }

                        Log.Information("PUT mảnh {Index}/{Total}: HTTP {Status} ({Bytes} byte)", i + 1, parts.Count, (int)status, read);
                        Log.Debug("Chi tiết mảnh: index={PartIndex} offset={Offset} length={Length}", parts[i].Index, offset, read);
                    }
                }

                // Removes the map entry and deletes the file, so a second upload with the same id
                // fails as not found.
                RemoveSignedArtifact(req.SignedFileId);
                Log.Information("Tải lên thành công — {Total} mảnh, {Size} byte, signedFileId={SignedFileId}", parts.Count, size, req.SignedFileId);
                returnJson(ctx, true, "Tải lên thành công.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Lỗi xử lý /upload-signed");
                returnJson(ctx, false, ex.Message);
            }
        }

        /// <summary>
        /// Creates a fresh 32-hex-digit id and records the file size at this moment; that size
        /// later fixes the expected part count and is also returned to the client for its upload
        /// session.
        /// </summary>
        private static (string signedFileId, long signedSize) RegisterSignedArtifact(string path)
        {
            var id = Guid.NewGuid().ToString("N");
            SignedArtifacts[id] = new SignedArtifact
            {
                Path = path,
                Size = new FileInfo(path).Length,
                CreatedAt = DateTime.Now,
                LastAccessAt = DateTime.Now
            };
            return (id, SignedArtifacts[id].Size);
        }

        /// <summary>
        /// TryRemove ensures that only the caller which actually removes the entry deletes the
        /// file, so concurrent purges and uploads do not race on it; an unknown id does nothing.
        /// </summary>
        private static void RemoveSignedArtifact(string signedFileId)
        {
            if (SignedArtifacts.TryRemove(signedFileId, out var entry))
            {
                try { if (File.Exists(entry.Path)) File.Delete(entry.Path); } catch { }
            }
        }

        /// <summary>
        /// Drops map entries only, since the caller has already deleted the file; the comparison
        /// ignores case to match Windows paths.
        /// </summary>
        private static void RemoveArtifactByPath(string path)
        {
            foreach (var kv in SignedArtifacts)
            {
                if (string.Equals(kv.Value.Path, path, StringComparison.OrdinalIgnoreCase))
                {
                    SignedArtifacts.TryRemove(kv.Key, out _);
                }
            }
        }

        /// <summary>
        /// Enumerating a ConcurrentDictionary while removing from it does not throw, so stale
        /// entries are removed during the scan and then counted for the debug log.
        /// </summary>
        private static void PurgeSignedArtifacts(DateTime limit)
        {
            int stale = 0;
            foreach (var kv in SignedArtifacts)
            {
                if (kv.Value.LastAccessAt < limit)
                {
                    RemoveSignedArtifact(kv.Key);
                    stale++;
                }
            }
            if (stale > 0)
            {
                Log.Debug("Dọn {Count} tệp đã ký quá hạn", stale);
            }
        }

        /// <summary>
        /// Sends the first count bytes of the buffer as one PUT with an application/pdf content
        /// type, adding a trimmed Bearer header only when a token is given. A non-success status is
        /// returned to the caller rather than thrown, while network failures throw and reach the
        /// caller's catch.
        /// </summary>
        private static async Task<System.Net.HttpStatusCode> PutTicketAsync(string url, byte[] bytes, int count, string accessToken)
        {
            using var httpClient = new HttpClient();
            using var fileContent = new ByteArrayContent(bytes, 0, count);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/pdf");
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken.Trim());
            }

            using var resp = await httpClient.PutAsync(url, fileContent);
            return resp.StatusCode;
        }

    }
}

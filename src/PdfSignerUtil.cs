/*
 * Finds a signing certificate in the Windows certificate stores or through a fixed list of
 * cryptographic service provider names, then signs a PDF with iText. For each requested signature
 * it places a visible stamp annotation, adds a PDF/A output intent when one is needed, and writes
 * a single detached CMS signature with a timestamp in append mode. Lookup by name walks two store
 * locations and four store names in a fixed order and returns the first match, so that order
 * decides which certificate wins. Stamp images arrive as base64 text and are checked, or converted
 * to PNG, so iText can read them. Display coordinates are mapped into PDF space through the page
 * CropBox and rotation before the annotation rectangle is built.
 */
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Annot;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Xobject;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Pdfa;
using iText.Signatures;
using DravaTo.Model;
using SkiaSharp;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Image = System.Drawing.Image;

namespace DravaTo
{
    /// <summary>
    /// The class has only static members and no fields, so calls share no state, and every
    /// certificate lookup reopens the stores.
    /// </summary>
    public class PdfSignerUtil
    {
        /// <summary>
        /// Load certificate từ file config.json
        /// </summary>
        public static X509Certificate2 LoadCertificateFromConfig()
        {
            // Every failure is caught here and rethrown as a plain Exception with a prefixed
            // message and the cause as InnerException. That includes the missing-file and
            // missing-CertName cases thrown below. LoadCertificateByProvider wraps its own errors
            // the same way, so a failed lookup reaches the caller wrapped twice.
            try
            {
                // config.json is read from the application base directory, not the working
                // directory, so it must sit beside the executable.
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
                if (!File.Exists(configPath))
                {
                    throw new FileNotFoundException("Không tìm thấy file config.json");
                }

                string configJson = File.ReadAllText(configPath, System.Text.Encoding.UTF8);
                var config = System.Text.Json.JsonSerializer.Deserialize<ConfigModel>(configJson);

                // A null deserialization result, such as for the JSON literal null, ends here too,
                // along with a blank or whitespace CertName.
                if (string.IsNullOrWhiteSpace(config?.CertName))
                {
                    throw new InvalidOperationException("CertName không được cấu hình trong config.json");
                }

                // CertName is not an exact name. It is searched as a case-insensitive substring of
                // subject, friendly name and issuer (see IsCertificateMatch).
                return LoadCertificateByProvider(config.CertName);
            }
            catch (Exception ex)
            {
                throw new Exception("Lỗi khi load certificate từ config: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Lấy danh sách tất cả certificate có sẵn trên hệ thống và từ USB token
        /// </summary>
        /// <returns>Danh sách certificate info</returns>
        public static List<TortazoCertificateInfo> GetAvailableCertificates()
        {
            // Store entries are added first and token entries after. At the end GroupBy keeps
            // groups in first-seen order and First picks the earliest entry, so a certificate
            // found in both places is listed with its store location.
            var certList = new List<TortazoCertificateInfo>();

            try
            {
                // Lấy certificates từ Windows Certificate Store
                var storeLocations = new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine };
                // Two locations times four store names give eight stores, with CurrentUser read
                // first. The same pair of arrays drives every search in this class, so they must
                // change together to keep listing and lookup consistent.
                var storeNames = new[] { StoreName.My, StoreName.Root, StoreName.CertificateAuthority, StoreName.TrustedPeople };

                foreach (var location in storeLocations)
                {
                    foreach (var storeName in storeNames)
                    {
                        // Unreadable stores are skipped inside AddCertificatesFromStore, so one
                        // bad store never stops this loop part way.
                        AddCertificatesFromStore(certList, location, storeName);
                    }
                }

                // Lọc certificate từ USB tokens
                AddCertificatesFromTokens(certList);

                // Loại bỏ duplicate dựa trên thumbprint
                return certList
                    .GroupBy(c => c.Thumbprint)
                    .Select(g => g.First())
                    .OrderBy(c => c.Subject)
                    .ToList();
            }
            catch (Exception ex)
            {
                // The helpers catch their own errors, so only failures outside them can reach this
                // wrapper.
                throw new Exception("Lỗi khi lấy danh sách certificate: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Thêm certificate từ một store cụ thể
        /// </summary>
        private static void AddCertificatesFromStore(List<TortazoCertificateInfo> certList, StoreLocation location, StoreName storeName)
        {
            // A failure opening or reading this store is swallowed so the caller's scan continues.
            // Entries added before the failure stay in the list.
            try
            {
                using (var store = new X509Store(storeName, location))
                {
                    // ReadOnly is enough because certificates are only enumerated, never added or
                    // removed.
                    store.Open(OpenFlags.ReadOnly);

                    foreach (var cert in store.Certificates)
                    {
                        // Chỉ lấy certificate còn hiệu lực
                        if (cert.NotAfter > DateTime.Now)
                        {
                            // Expired certificates are left out, but ones without a private key
                            // are kept, with HasPrivateKey recorded so the caller can tell which
                            // entries can sign. A certificate present in several stores is added
                            // once per store here and merged later by thumbprint.
                            certList.Add(new TortazoCertificateInfo
                            {
                                Subject = cert.Subject,
                                FriendlyName = cert.FriendlyName,
                                Issuer = cert.Issuer,
                                NotAfter = cert.NotAfter,
                                Thumbprint = cert.Thumbprint,
                                StoreLocation = $"{location}/{storeName}",
                                HasPrivateKey = cert.HasPrivateKey
                            });
                        }
                    }
                }
            }
            catch
            {
                // Bỏ qua store không truy cập được
            }
        }

        /// <summary>
        /// Thêm certificate từ USB tokens có sẵn
        /// </summary>
        private static void AddCertificatesFromTokens(List<TortazoCertificateInfo> certList)
        {
            // Three nested try blocks let a failing provider or container be skipped without
            // ending the scan. The outermost block only guards failures outside those loops.
            try
            {
                // Lấy danh sách CSP providers có sẵn
                var availableProviders = GetAvailableCSPProviders();

                // Providers come from the fixed list in GetAvailableCSPProviders, not from the
                // providers installed on the system. A provider missing from that list is never
                // probed.
                foreach (var providerName in availableProviders)
                {
                    try
                    {
                        // Thử tìm certificate theo tên provider
                        var containers = GetContainersFromCSP(providerName);

                        foreach (var containerName in containers)
                        {
                            try
                            {
                                // UseExistingKey makes the provider fail instead of creating a new
                                // key container when the named one is absent. Probing here
                                // therefore never adds keys.
                                var cspParams = new CspParameters
                                {
                                    ProviderName = providerName,
                                    KeyContainerName = containerName,
                                    Flags = CspProviderFlags.UseExistingKey
                                };

                                // The key object is disposed right after matching. Only the
                                // matched certificate's details are kept.
                                using (var rsa = new RSACryptoServiceProvider(cspParams))
                                {
                                    // The container key is paired with a certificate only by
                                    // comparing its public modulus and exponent against store
                                    // certificates. The private key is not used here.
                                    var cert = FindCertificateByPublicKeyForToken(rsa);
                                    // The Any check skips certificates already listed from a
                                    // store. Combined with the later GroupBy, a token entry
                                    // appears only when no store entry has the same thumbprint.
                                    if (cert != null && !certList.Any(c => c.Thumbprint == cert.Thumbprint))
                                    {
                                        // HasPrivateKey is set to true because a key container was
                                        // opened, even though the matched store certificate itself
                                        // may report no private key.
                                        certList.Add(new TortazoCertificateInfo
                                        {
                                            Subject = cert.Subject,
                                            FriendlyName = cert.FriendlyName,
                                            Issuer = cert.Issuer,
                                            NotAfter = cert.NotAfter,
                                            Thumbprint = cert.Thumbprint,
                                            StoreLocation = "Token/" + providerName,
                                            HasPrivateKey = true
                                        });
                                    }
                                }
                            }
                            catch
                            {
                                // Bỏ qua container này
                            }
                        }
                    }
                    catch
                    {
                        // Bỏ qua provider này
                    }
                }
            }
            catch
            {
                // Không thể truy cập tokens
            }
        }

        /// <summary>
        /// Lấy danh sách container từ CSP provider
        /// </summary>
        private static List<string> GetContainersFromCSP(string cspProvider)
        {
            // A container name counts as present when the provider can open it with
            // UseExistingKey. The key object is disposed at once, and the caller reopens the
            // container.
            var containers = new List<string>();

            try
            {
                // Thử các container name phổ biến
                var commonNames = new[] { "default", "container1", "container2", "eToken", "SafeNet", "Gemalto" };

                // Only these six fixed names are tried, in order. A container with any other name
                // is never found by this path, and the returned list may be empty.
                foreach (var name in commonNames)
                {
                    try
                    {
                        var cspParams = new CspParameters
                        {
                            ProviderName = cspProvider,
                            KeyContainerName = name,
                            Flags = CspProviderFlags.UseExistingKey
                        };

                        using (var rsa = new RSACryptoServiceProvider(cspParams))
                        {
                            containers.Add(name);
                        }
                    }
                    catch
                    {
                        // Container không tồn tại
                    }
                }
            }
            catch
            {
                // Thêm một container rỗng để thử truy cập trực tiếp
                containers.Add("");
            }

            // An empty list makes the caller skip this provider without trying any container.
            return containers;
        }

        /// <summary>
        /// Tìm certificate có public key match với RSA token
        /// </summary>
        private static X509Certificate2 FindCertificateByPublicKeyForToken(RSA rsa)
        {
            // Returns the first store certificate, in the fixed store order, whose RSA public key
            // equals the given key. Null means no unexpired match was found or a failure happened
            // before the search, since every error is swallowed.
            try
            {
                // ExportParameters(false) exports only the public part of the key, so the private
                // key is never requested here.
                var tokenParams = rsa.ExportParameters(false);
                var storeLocations = new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine };
                var storeNames = new[] { StoreName.My, StoreName.Root, StoreName.CertificateAuthority, StoreName.TrustedPeople };

                foreach (var location in storeLocations)
                {
                    foreach (var storeName in storeNames)
                    {
                        try
                        {
                            using (var store = new X509Store(storeName, location))
                            {
                                store.Open(OpenFlags.ReadOnly);

                                foreach (var cert in store.Certificates)
                                {
                                    // A certificate whose NotAfter is at or before the current
                                    // local time is skipped before any key work.
                                    if (cert.NotAfter <= DateTime.Now) continue;

                                    try
                                    {
                                        // GetRSAPublicKey returns null for non-RSA certificates
                                        // such as ECDSA ones, so those are never matched.
                                        var certRsa = cert.GetRSAPublicKey();
                                        if (certRsa != null)
                                        {
                                            // Both modulus and exponent must be non-null and equal
                                            // byte for byte. A certificate that matches in modulus
                                            // only is rejected.
                                            var certParams = certRsa.ExportParameters(false);

                                            // So sánh public key
                                            if (tokenParams.Modulus != null && certParams.Modulus != null &&
                                                tokenParams.Modulus.SequenceEqual(certParams.Modulus) &&
                                                tokenParams.Exponent != null && certParams.Exponent != null &&
                                                tokenParams.Exponent.SequenceEqual(certParams.Exponent))
                                            {
                                                return new X509Certificate2(cert);
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        // Bỏ qua certificate này
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // Bỏ qua store này
                        }
                    }
                }
            }
            catch
            {
                // Không tìm thấy
            }

            return null;
        }

        /// <summary>
        /// Load certificate theo provider name (ví dụ: "DigitalRoot CA")
        /// </summary>
        /// <param name="providerName">Tên provider trong certificate (subject hoặc issuer)</param>
        /// <returns>X509Certificate2 nếu tìm thấy, null nếu không tìm thấy</returns>
        public static X509Certificate2 LoadCertificateByProvider(string providerName)
        {
            // Argument and not-found errors are thrown inside this try, so the catch below rewraps
            // them too. Callers always receive a plain Exception whose InnerException carries the
            // original type.
            try
            {
                if (string.IsNullOrWhiteSpace(providerName))
                {
                    throw new ArgumentException("Provider name không được để trống", nameof(providerName));
                }

                // Tìm trong Windows Certificate Store
                var storeLocations = new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine };
                var storeNames = new[] { StoreName.My, StoreName.Root, StoreName.CertificateAuthority, StoreName.TrustedPeople };

                // Stores are searched before tokens. Within stores, CurrentUser comes before
                // LocalMachine, and My before Root, CertificateAuthority and TrustedPeople. The
                // first certificate meeting all three conditions is returned, so with a broad
                // providerName the earliest match wins even when later ones also match.
                foreach (var location in storeLocations)
                {
                    foreach (var storeName in storeNames)
                    {
                        try
                        {
                            using (var store = new X509Store(storeName, location))
                            {
                                store.Open(OpenFlags.ReadOnly);

                                foreach (var cert in store.Certificates)
                                {
                                    // Unlike the token path, store certificates must report
                                    // HasPrivateKey. A matching certificate whose key is not
                                    // available is passed over and the search moves on.
                                    if (IsCertificateMatch(cert, providerName) &&
                                        cert.NotAfter > DateTime.Now &&
                                        cert.HasPrivateKey)
                                    {
                                        return new X509Certificate2(cert);
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // Bỏ qua store không truy cập được
                        }
                    }
                }

                // Tìm trong USB tokens sử dụng CSP providers
                var tokenCert = FindCertificateInTokens(providerName);
                // Reached only when no store certificate qualified. A null result falls through to
                // the not-found exception.
                if (tokenCert != null)
                {
                    return tokenCert;
                }

                throw new InvalidOperationException($"Không tìm thấy certificate hợp lệ cho provider: {providerName}");
            }
            catch (Exception ex)
            {
                throw new Exception("Lỗi khi load certificate: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Tìm certificate trong USB tokens
        /// </summary>
        private static X509Certificate2 FindCertificateInTokens(string providerName)
        {
            // For each provider, the default key container (no container name is set) is opened
            // from the machine key store. Its public key is then matched against store
            // certificates that also match providerName, and the first hit ends the search.
            try
            {
                // Lấy danh sách CSP providers có sẵn
                var availableProviders = GetAvailableCSPProviders();

                foreach (var cspProviderName in availableProviders)
                {
                    try
                    {
                        var cspParams = new CspParameters
                        {
                            ProviderName = cspProviderName,
                            Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey
                        };

                        // If the constructor fails, for example because the provider has no
                        // existing default container, the catch below moves on to the next
                        // provider.
                        using (var rsa = new RSACryptoServiceProvider(cspParams))
                        {
                            var cert = FindCertificateByPublicKey(rsa, providerName);
                            if (cert != null)
                            {
                                return cert;
                            }
                        }
                    }
                    catch
                    {
                        // Bỏ qua provider này nếu không thể truy cập
                        continue;
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lấy danh sách CSP providers có sẵn trên hệ thống
        /// </summary>
        private static List<string> GetAvailableCSPProviders()
        {
            // This is a fixed list, not a query of installed providers. Its order is the probing
            // order for FindCertificateInTokens, AddCertificatesFromTokens and IsTokenConnected,
            // so the first provider that works decides their results.
            return new List<string>
            {
                "Microsoft Base Cryptographic Provider v1.0",
                "Microsoft Enhanced Cryptographic Provider v1.0",
                "Microsoft Strong Cryptographic Provider",
                "Microsoft RSA SChannel Cryptographic Provider",
                "Microsoft Base Smart Card Crypto Provider",
                "Microsoft Enhanced RSA and AES Cryptographic Provider",
                "eToken Base Cryptographic Provider",
                "SafeNet Authentication Client",
                "Gemalto Classic Card CSP",
                "PKCS#11 CSP",
                "Luna CSP"
            };
        }

        /// <summary>
        /// Tìm certificate dựa trên public key thay vì private key access
        /// </summary>
        private static X509Certificate2 FindCertificateByPublicKey(RSA rsa, string providerName)
        {
            // Works like FindCertificateByPublicKeyForToken, with two differences: the certificate
            // must also match providerName, and HasPrivateKey is not checked. Any failure returns
            // null.
            try
            {
                var keyParams = rsa.ExportParameters(false); // Chỉ export public key

                // Tìm trong Windows Certificate Store dựa trên public key
                var storeLocations = new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine };
                var storeNames = new[] { StoreName.My, StoreName.Root, StoreName.CertificateAuthority, StoreName.TrustedPeople };

                foreach (var location in storeLocations)
                {
                    foreach (var storeName in storeNames)
                    {
                        try
                        {
                            using (var store = new X509Store(storeName, location))
                            {
                                store.Open(OpenFlags.ReadOnly);

                                foreach (var cert in store.Certificates)
                                {
                                    // Kiểm tra provider name match trước
                                    if (IsCertificateMatch(cert, providerName) && cert.NotAfter > DateTime.Now)
                                    {
                                        try
                                        {
                                            // So sánh public key thay vì private key
                                            var certRsa = cert.GetRSAPublicKey();
                                            if (certRsa != null)
                                            {
                                                var certKeyParams = certRsa.ExportParameters(false);

                                                if (keyParams.Modulus != null && certKeyParams.Modulus != null &&
                                                    keyParams.Modulus.SequenceEqual(certKeyParams.Modulus) &&
                                                    keyParams.Exponent != null && certKeyParams.Exponent != null &&
                                                    keyParams.Exponent.SequenceEqual(certKeyParams.Exponent))
                                                {
                                                    // Không cần kiểm tra HasPrivateKey vì có thể token khác
                                                    return new X509Certificate2(cert);
                                                }
                                            }
                                        }
                                        catch
                                        {
                                            // Bỏ qua certificate này
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // Bỏ qua store này
                        }
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Kiểm tra certificate có match với provider name không
        /// </summary>
        private static bool IsCertificateMatch(X509Certificate2 cert, string providerName)
        {
            // Kiểm tra trong Subject (thường chứa tên tổ chức)
            if (cert.Subject.Contains(providerName, StringComparison.OrdinalIgnoreCase) ||
                cert.SubjectName.Name.Contains(providerName, StringComparison.OrdinalIgnoreCase))
            {
                // Every test is a case-insensitive substring match. A short name like "CA" matches
                // any certificate with those letters in its subject, friendly name or issuer. An
                // issuer match alone is enough, so certificates issued under a named authority
                // match even when their subject does not.
                return true;
            }

            // Kiểm tra trong Friendly Name
            if (!string.IsNullOrEmpty(cert.FriendlyName) &&
                cert.FriendlyName.Contains(providerName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Kiểm tra trong Issuer
            if (cert.Issuer.Contains(providerName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Kiểm tra kết nối USB token
        /// </summary>
        public static bool IsTokenConnected()
        {
            // Returns true as soon as any provider in the fixed list opens its default key
            // container with UseExistingKey. This shows only that some existing container was
            // reachable, not which certificate it belongs to.
            try
            {
                // Kiểm tra bằng cách thử kết nối CSP providers
                var availableProviders = GetAvailableCSPProviders();

                foreach (var providerName in availableProviders)
                {
                    try
                    {
                        var cspParams = new CspParameters
                        {
                            ProviderName = providerName,
                            Flags = CspProviderFlags.UseExistingKey
                        };

                        // Thử tạo RSA instance để kiểm tra token
                        using (var rsa = new RSACryptoServiceProvider(cspParams))
                        {
                            return true; // Nếu thành công thì có token
                        }
                    }
                    catch
                    {
                        // Tiếp tục thử provider khác
                        continue;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Normalize ảnh tem nhận từ client thành mảng byte hợp lệ, chỉ khi iText thật sự đọc được.
        /// </summary>
        public static bool TryParseBase64Image(string base64String, out byte[] imageBytes)
        {
            // imageBytes is null on every false return. On true it holds either the decoded bytes
            // or their PNG conversion.
            imageBytes = null;
            if (string.IsNullOrWhiteSpace(base64String))
            {
                return false;
            }

            try
            {
                // Surrounding whitespace and double quotes are removed first, so a value that
                // still carries its JSON quotes decodes too.
                var normalized = base64String.Trim().Trim('"');

                // Bỏ phần prefix "data:image/...;base64," nếu có.
                int comma = normalized.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
                // The prefix is cut only when the text starts with data: and contains base64,
                // (both case-insensitive). For example, data:image/png;base64,AAAA becomes AAAA. A
                // bare base64 string is left as it is.
                if (normalized.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
                {
                    normalized = normalized.Substring(comma + "base64,".Length);
                }

                // Bỏ xuống dòng/khoảng trắng
                normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\s+", "");
                // Một số cách mã hóa dùng base64url
                normalized = normalized.Replace('-', '+').Replace('_', '/');
                // Bổ sung padding còn thiếu
                int mod4 = normalized.Length % 4;
                // After whitespace is stripped and the base64url characters - and _ are mapped to
                // + and /, missing padding is restored from the length. 22 characters (22 % 4 = 2)
                // get "==" and 23 get "=". A remainder of 1 cannot be valid base64; it is left
                // alone, makes FromBase64String throw, and the catch turns that into false.
                if (mod4 == 2) normalized += "==";
                else if (mod4 == 3) normalized += "=";

                imageBytes = Convert.FromBase64String(normalized);
                // An empty decode result is treated as no image.
                if (imageBytes.Length == 0)
                {
                    imageBytes = null;
                    return false;
                }

                // Định dạng iText không đọc được (vd WEBP) thì chuyển sang PNG trước khi nhúng vào PDF.
                if (TryOpenWithIText(imageBytes))
                {
                    // Bytes that iText can already read are returned unchanged, with no
                    // re-encoding.
                    return true;
                }

                // The format label is computed from the original bytes and is used only for the
                // log message below.
                string format = DescribeImage(imageBytes);
                var png = TranscodeToPng(imageBytes);
                // The converted PNG is checked with iText again, so true means the exact bytes
                // handed back can be opened by ImageDataFactory.
                if (png == null || !TryOpenWithIText(png))
                {
                    imageBytes = null;
                    return false;
                }

                // imageBytes still holds the original data at this point, so the log reports the
                // input size, not the PNG size.
                Serilog.Log.Information(
                    "Ảnh tem {Format} ({Bytes} byte) được chuyển sang PNG để nhúng.",
                    format, imageBytes.Length);
                imageBytes = png;
                return true;
            }
            catch
            {
                imageBytes = null;
                return false;
            }
        }

        /// <summary>
        /// Kiểm tra iText có đọc được ảnh không.
        /// </summary>
        private static bool TryOpenWithIText(byte[] bytes)
        {
            // Success needs a parse with no exception and a positive width and height. Any
            // exception becomes false.
            try
            {
                var data = iText.IO.Image.ImageDataFactory.Create(bytes);
                return data.GetWidth() > 0 && data.GetHeight() > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Nhận diện định dạng ảnh từ magic bytes, để ghi log khi cần chuyển đổi.
        /// </summary>
        private static string DescribeImage(byte[] bytes)
        {
            // Checks leading signature bytes in a fixed order and returns a label. The length
            // guards keep every index in range, so short arrays fall through to the unknown label
            // instead of throwing.
            if (bytes.Length >= 12 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46
                && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
            {
                return "WEBP";
            }
            if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            {
                return "PNG";
            }
            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8)
            {
                return "JPEG";
            }
            if (bytes.Length >= 6 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46)
            {
                return "GIF";
            }
            return "không rõ";
        }

        /// <summary>
        /// Chuyển ảnh bất kỳ (vd WEBP) sang PNG, giữ nguyên kích thước và trong suốt.
        /// Trả null nếu vẫn không đọc được.
        /// </summary>
        private static byte[] TranscodeToPng(byte[] bytes)
        {
            // SkiaSharp decodes any format it supports. A null or empty bitmap, or an encode that
            // returns null, yields null.
            try
            {
                using (var bitmap = SKBitmap.Decode(bytes))
                {
                    if (bitmap == null || bitmap.Width < 1 || bitmap.Height < 1)
                    {
                        return null;
                    }

                    // The image is encoded at its decoded pixel size, so no scaling happens here.
                    using (var image = SKImage.FromBitmap(bitmap))
                    using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                    {
                        return data?.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and turned into null, so TryParseBase64Image reports false
                // instead of throwing.
                Serilog.Log.Warning(ex, "Không chuyển được ảnh tem sang PNG.");
                return null;
            }
        }

        /// <summary>
        /// Kích thước và vị trí ảnh trong form XObject của tem.
        /// </summary>
        private struct StampPlacement
        {
            /// <summary>
            /// All six values are in image pixel units, the units PlaceStampImage receives. The
            /// viewer maps the form's bounding box onto the annotation rectangle, which sets the
            /// final printed size.
            /// </summary>
            public float FormW;   // kích thước form XObject (sau xoay)
            public float FormH;
            public float BoxW;    // khung ảnh đã căn tỉ lệ trước khi xoay
            public float BoxH;
            /// <summary>
            /// Ox and Oy are the empty margin on each side of the image inside the box.
            /// PlaceStampImage always sets one of them to 0.
            /// </summary>
            public float Ox;      // vị trí ảnh trong khung
            public float Oy;
        }

        /// <summary>
        /// Ma trận biến đổi từ tọa độ trang sang tọa độ hiển thị.
        /// </summary>
        private struct CoordTransform
        {
            /// <summary>
            /// The six coefficients describe a page-to-display map: displayX = a*x + c*y + e and
            /// displayY = b*x + d*y + f. This is the form TransformPoint inverts.
            /// </summary>
            public float a;
            public float b;
            public float c;
            public float d;
            public float e;
            public float f;
        }

        /// <summary>
        /// Chuyển khung tem từ tọa độ hiển thị sang tọa độ lưu trong PDF, theo CropBox và góc xoay trang.
        /// </summary>
        private static Rectangle MapDisplayedStamp(float x, float y, float width, float height, Rectangle crop, int rotation)
        {
            // Normalizes any integer rotation into 0..359; for example, -90 becomes 270 and 450
            // becomes 90. Any value that is not 90, 180 or 270 is then treated as 0.
            rotation = (rotation % 360 + 360) % 360;
            if (rotation != 90 && rotation != 180 && rotation != 270)
            {
                rotation = 0;
            }

            var transform = default(CoordTransform);
            float left = crop.GetLeft();
            float bottom = crop.GetBottom();
            float right = crop.GetRight();
            float top = crop.GetTop();
            // The crop center anchors the translation terms e and f computed below.
            float centerX = (right + left) / 2f;
            float centerY = (top + bottom) / 2f;

            // Each case sets the linear part: 0 flips the y axis, 90 and 270 swap the axes, and
            // 180 flips x. In every case the determinant a*d - c*b is -1, so TransformPoint never
            // divides by zero.
            switch (rotation)
            {
                case 90:
                    transform.a = 0f;
                    transform.b = 1f;
                    transform.c = 1f;
                    transform.d = 0f;
                    break;
                case 180:
                    transform.a = -1f;
                    transform.b = 0f;
                    transform.c = 0f;
                    transform.d = 1f;
                    break;
                case 270:
                    transform.a = 0f;
                    transform.b = -1f;
                    transform.c = -1f;
                    transform.d = 0f;
                    break;
                default:
                    transform.a = 1f;
                    transform.b = 0f;
                    transform.c = 0f;
                    transform.d = -1f;
                    break;
            }

            float offsetX, offsetY, visualHeight;
            // a is 0 only for 90 and 270. There the displayed page is the crop box turned on its
            // side, so the offsets swap and the displayed height is the crop width.
            if (transform.a == 0f)
            {
                offsetX = Math.Abs(centerY - bottom);
                offsetY = Math.Abs(centerX - left);
                visualHeight = right - left;
            }
            else
            {
                offsetX = Math.Abs(centerX - left);
                offsetY = Math.Abs(centerY - bottom);
                visualHeight = top - bottom;
            }

            // e and f are chosen so the crop center maps to the displayed center (offsetX,
            // offsetY). For rotation 0 this gives e = -left and f = top, so displayX = x - left
            // and displayY = top - y.
            transform.e = offsetX - transform.a * centerX - transform.c * centerY;
            transform.f = offsetY - transform.b * centerX - transform.d * centerY;

            // y is flipped against visualHeight before the inverse map. Traced for rotation 0 with
            // CropBox 0,0,595,842, x=100, y=200 and a 150x50 box: the corners map to x 100..250
            // and y 200..250, giving Rectangle(100, 200, 150, 50).
            var corners = new[]
            {
                TransformPoint(x, visualHeight - y, transform),
                TransformPoint(x + width, visualHeight - y, transform),
                TransformPoint(x, visualHeight - (y + height), transform),
                TransformPoint(x + width, visualHeight - (y + height), transform)
            };

            // Min and max over all four corners give an axis-aligned rectangle for any rotation.
            // For rotation 90 with the same crop and box, x spans 345..395 and y spans 100..250,
            // so the result is Rectangle(345, 100, 50, 150), with width and height swapped.
            float minX = corners.Min(p => p.X);
            float minY = corners.Min(p => p.Y);
            float maxX = corners.Max(p => p.X);
            float maxY = corners.Max(p => p.Y);
            return new Rectangle(minX, minY, maxX - minX, maxY - minY);
        }

        private static (float X, float Y) TransformPoint(float vx, float vy, in CoordTransform t)
        {
            // Solves the two linear equations of the CoordTransform for page x and y by Cramer's
            // rule. The maps built in MapDisplayedStamp always give a denominator of -1.
            float denominator = t.a * t.d - t.c * t.b;
            float nx = (t.d * vx - t.c * vy + t.c * t.f - t.d * t.e) / denominator;
            float ny = (t.a * vy - t.b * vx + t.b * t.e - t.a * t.f) / denominator;
            return (nx, ny);
        }

        /// <summary>
        /// Tạo form XObject chứa ảnh tem, giữ tỉ lệ ảnh và xoay theo trang.
        /// Trả null khi không có ảnh hoặc không đọc được → caller rớt về tem chữ.
        /// </summary>
        private static PdfFormXObject TryCreateSharpImageForm(
            PdfDocument pdfDoc, string base64, int index,
            float displayWidth, float displayHeight, bool imageRequired, int rotation)
        {
            // A missing image returns null so AddSignatureStamp draws the text stamp. The warning
            // is logged only when the caller says an image was required, which is signature type
            // IMAGE.
            if (string.IsNullOrWhiteSpace(base64))
            {
                if (imageRequired)
                {
                    Serilog.Log.Warning("Tem chữ ký thứ {Index} không có ảnh — bỏ hình, vẫn ký.", index + 1);
                }
                return null;
            }
            // Parsing may have converted the data to PNG, so bytes, not the raw decode of the
            // input string, is what gets embedded.
            if (!TryParseBase64Image(base64, out var bytes) || bytes == null)
            {
                Serilog.Log.Warning(
                    "Tem chữ ký thứ {Index} không đọc được thành ảnh (độ dài chuỗi {Length}) — bỏ hình, vẫn ký.",
                    index + 1, base64.Length);
                return null;
            }

            // The bytes were already opened once during parsing. They are read again here to get
            // the image data and pixel size used for embedding.
            var data = iText.IO.Image.ImageDataFactory.Create(bytes);
            float pxWf = data.GetWidth();
            float pxHf = data.GetHeight();
            // PlaceStampImage falls back to these pixel sizes when a display size is under 1.
            // Requiring at least 1 px keeps its divisions nonzero.
            if (pxWf < 1 || pxHf < 1)
            {
                return null;
            }

            var image = new PdfImageXObject(data);
            // Tắt nội suy khi phóng ảnh
            image.GetPdfObject().Put(PdfName.Interpolate, PdfBoolean.FALSE);

            // Worked example: a 400x100 px image in a 150x50 pt box is wider than the box ratio.
            // The box becomes 400x133.3 px, with 16.7 px above and below the image. On a page
            // rotated 90 the form is 133.3x400.
            var place = PlaceStampImage(pxWf, pxHf, displayWidth, displayHeight, rotation);

            // The form is measured in image pixels, not points. A PDF viewer maps its bounding box
            // onto the annotation rectangle, which scales it to the stamp size.
            var form = new PdfFormXObject(new Rectangle(0, 0, place.FormW, place.FormH));

            // Khung có phần trống hoặc ảnh có SMask thì gắn transparency group cho form
            if (place.Ox > 0.5f || place.Oy > 0.5f || image.GetPdfObject().ContainsKey(PdfName.SMask))
            {
                var transparencyGroup = new PdfDictionary();
                transparencyGroup.Put(PdfName.Type, PdfName.Group);
                transparencyGroup.Put(PdfName.S, PdfName.Transparency);
                transparencyGroup.Put(PdfName.CS, PdfName.DeviceRGB);
                form.GetPdfObject().Put(PdfName.Group, transparencyGroup);
            }
            var formCanvas = new PdfCanvas(form, pdfDoc);
            DrawStampImage(formCanvas, image, pxWf, pxHf, rotation, place);
            formCanvas.Release();

            Serilog.Log.Information(
                "Tem chữ ký thứ {Index}: fit {PxW}x{PxH} px trong khung {DisplayW}x{DisplayH} pt (form {FormW:0.#}x{FormH:0.#}).",
                index + 1, (int)pxWf, (int)pxHf, displayWidth, displayHeight,
                place.FormW, place.FormH);

            return form;
        }

        /// <summary>
        /// Đặt tem chữ ký (ảnh hoặc chữ) lên trang, map từ tọa độ hiển thị sang tọa độ PDF.
        /// </summary>
        private static void AddSignatureStamp(PdfDocument pdfDoc, SignatureInfo sig, X509Certificate2 cert, int index)
        {
            // Logs the raw request values before any defaults are applied.
            Serilog.Log.Information(
                "Tem chữ ký {Index}: signType={SignType}, ảnh={ImageLength} ký tự, trang={Page}, khung={W}x{H}",
                index + 1, string.IsNullOrWhiteSpace(sig.SignType) ? "(trống)" : sig.SignType,
                sig.Base64Image?.Length ?? 0, sig.Page, sig.ImageWidth, sig.ImageHeight);

            // The box size falls back from ImageWidth/ImageHeight to Width/Height, then to 150x50.
            // These are display points, and they size both the image fit and the text frame.
            float boxW = sig.ImageWidth > 0 ? sig.ImageWidth : sig.Width > 0 ? sig.Width : 150f;
            float boxH = sig.ImageHeight > 0 ? sig.ImageHeight : sig.Height > 0 ? sig.Height : 50f;
            // sig.Page is 1-based. SignPdfMultiple only calls this method for pages inside 1..page
            // count.
            var pdfPage = pdfDoc.GetPage(sig.Page);
            var crop = pdfPage.GetCropBox();
            if (crop == null)
            {
                // Trang không có CropBox thì dùng MediaBox
                crop = pdfPage.GetMediaBox();
            }
            // The normalized rotation is reused by the image form, the text transform and the log
            // below, so it is computed here as well. Any value other than 90, 180 or 270 becomes
            // 0.
            int rotation = pdfPage.GetRotation() % 360;
            if (rotation < 0) rotation += 360;
            if (rotation != 90 && rotation != 180 && rotation != 270)
            {
                rotation = 0;
            }

            // rect is in PDF user space. For 90 or 270 its width and height are swapped relative
            // to boxW x boxH.
            var rect = MapDisplayedStamp(sig.X, sig.Y, boxW, boxH, crop, rotation);

            if (rotation != 0)
            {
                Serilog.Log.Information(
                    "Tem chữ ký thứ {Index}: trang xoay {Rotation}°, khung hiển thị ({X},{Y}) {W}x{H} pt → PDF ({PdfX:0.##},{PdfY:0.##}) {PdfW:0.##}x{PdfH:0.##} pt.",
                    index + 1, rotation, sig.X, sig.Y, boxW, boxH, rect.GetX(), rect.GetY(), rect.GetWidth(), rect.GetHeight());
            }

            // A null Text becomes empty, and each <br/> becomes a newline that the Paragraph below
            // renders as a line break.
            string displayText = (sig.Text ?? "")
              // Thay placeholder bằng tên trong chứng thư đang ký
              .Replace("[Tên đơn vị/người ký]", cert.GetNameInfo(X509NameType.SimpleName, false))
              .Replace("<br/>", "\n");
            // Upper-casing makes the type test case-insensitive. TEXT skips the image entirely,
            // and IMAGE makes a missing image worth a warning. Any other value, including null,
            // still tries the image and quietly falls back to text.
            var type = sig.SignType?.ToUpperInvariant();

            PdfFormXObject appearance = null;
            if (type != "TEXT")
            {
                appearance = TryCreateSharpImageForm(pdfDoc, sig.Base64Image,
                  index, boxW, boxH, type == "IMAGE", rotation);
            }

            // Không có ảnh thì vẽ tem chữ
            if (appearance == null)
            {
                // The text form is sized to rect, so on a rotated page its width and height are
                // already the swapped PDF sizes.
                appearance = new PdfFormXObject(new Rectangle(rect.GetWidth(), rect.GetHeight()));
                string inner = displayText;
                // For IMAGE with no usable picture and no text, the certificate's simple name is
                // shown so the stamp is not blank. For other types, empty text leaves the form
                // empty.
                if (type == "IMAGE" && string.IsNullOrWhiteSpace(inner))
                {
                    inner = cert.GetNameInfo(X509NameType.SimpleName, false);
                }
                if (!string.IsNullOrEmpty(inner))
                {
                    var appearanceCanvas = new PdfCanvas(appearance, pdfDoc);
                    // Rotating the form coordinates first lets DrawStampText lay out in the
                    // unrotated boxW x boxH frame. For 90, the matrix (0,1,-1,0,width,0) sends a
                    // point (x, y) to (width - y, x).
                    ApplyUprightTextTransform(appearanceCanvas, rotation, rect.GetWidth(), rect.GetHeight());
                    // times.ttf is loaded from the Windows fonts folder for every text stamp. If
                    // loading fails, the exception reaches SignPdfMultiple's catch and signing
                    // returns a failure response.
                    var font = PdfFontFactory.CreateFont(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "times.ttf"));
                    // A FontSize of 0 or less falls back to 14.
                    var fontSize = sig.FontSize > 0 ? sig.FontSize : 14;
                    DrawStampText(appearanceCanvas, font, inner, boxW, boxH, fontSize);
                    appearanceCanvas.Release();
                }
            }

            var annotation = new PdfStampAnnotation(rect);
            // The form becomes the annotation's normal appearance, and the viewer draws it inside
            // rect.
            annotation.SetNormalAppearance(appearance.GetPdfObject());

            // Only the PRINT flag is set, so the stamp also appears when printed. The zero-width
            // border removes any frame, and the contents are left empty.
            annotation.SetFlags(PdfAnnotation.PRINT);
            annotation.SetBorder(new PdfAnnotationBorder(0, 0, 0));
            annotation.SetContents("");

            // Ngày sửa annotation
            annotation.Put(PdfName.M, new PdfDate(DateTime.Now).GetPdfObject());

            // The annotation is added in the same append-mode revision that the signature later
            // covers.
            pdfDoc.GetPage(sig.Page).AddAnnotation(annotation);
        }

        private static StampPlacement PlaceStampImage(
            float pxW, float pxH, float visualW, float visualH, int rotation)
        {
            // Display sizes under 1 fall back to the image's own pixel size, which keeps the ratio
            // test and the divisions below defined.
            if (visualW < 1)
            {
                visualW = pxW;
            }
            if (visualH < 1)
            {
                visualH = pxH;
            }

            float boxW, boxH, ox, oy;
            // Cross-multiplying compares aspect ratios without division. pxW/pxH > visualW/visualH
            // means the image is relatively wider than the box.
            if (pxW * visualH > pxH * visualW)
            {
                // Ảnh rộng hơn khung: căn giữa theo chiều dọc
                boxW = pxW;
                // The box keeps the image width and grows in height to match the box ratio. The
                // image is centered vertically with equal margins oy.
                boxH = pxW * visualH / visualW;
                ox = 0;
                oy = (boxH - pxH) / 2f;
            }
            else
            {
                // Otherwise the image is as tall as or taller than the box ratio. Height is kept
                // and equal margins ox go left and right; equal ratios give ox = 0.
                boxH = pxH;
                boxW = pxH * visualW / visualH;
                ox = (boxW - pxW) / 2f;
                oy = 0;
            }

            // For 90 and 270 the form's sides are the box's sides swapped, matching the rotated
            // drawing in DrawStampImage.
            float formW = rotation == 90 || rotation == 270 ? boxH : boxW;
            float formH = rotation == 90 || rotation == 270 ? boxW : boxH;

            return new StampPlacement
            {
                FormW = formW,
                FormH = formH,
                BoxW = boxW,
                BoxH = boxH,
                Ox = ox,
                Oy = oy,
            };
        }

        private static void DrawStampImage(
            PdfCanvas canvas, PdfImageXObject image, float pxW, float pxH,
            int rotation, StampPlacement place)
        {
            // Each matrix maps the image's unit square onto a pxW x pxH area inside the form. Case
            // 90 sends the image's x axis up and its y axis left. The image then spans x from BoxH
            // - Oy - pxH to BoxH - Oy and y from Ox to Ox + pxW, keeping the same margins inside
            // the BoxH-wide form.
            switch (rotation)
            {
                case 90:
                    canvas.AddXObjectWithTransformationMatrix(image,
                        0, pxW,
                        -pxH, 0,
                        place.BoxH - place.Oy,
                        place.Ox);
                    break;
                // 180 mirrors both axes around the far corner of the box, so the translation is
                // BoxW - Ox, BoxH - Oy.
                case 180:
                    canvas.AddXObjectWithTransformationMatrix(image,
                        -pxW, 0,
                        0, -pxH,
                        place.BoxW - place.Ox,
                        place.BoxH - place.Oy);
                    break;
                // 270 turns the other way: x spans Oy..Oy + pxH and y spans BoxW - Ox - pxW..BoxW
                // - Ox.
                case 270:
                    canvas.AddXObjectWithTransformationMatrix(image,
                        0, -pxW,
                        pxH, 0,
                        place.Oy,
                        place.BoxW - place.Ox);
                    break;
                // On unrotated pages the image is drawn at (Ox, Oy) at its pixel size.
                default:
                    canvas.AddXObjectWithTransformationMatrix(image,
                        pxW, 0, 0, pxH,
                        place.Ox, place.Oy);
                    break;
            }
        }

        /// <summary>
        /// Xoay hệ tọa độ của form để chữ trên tem hiển thị thẳng trên trang xoay.
        /// </summary>
        private static void ApplyUprightTextTransform(PdfCanvas canvas, int rotation, float pdfWidth, float pdfHeight)
        {
            // Rotation 0, or any other value, leaves the coordinate system unchanged. pdfWidth and
            // pdfHeight are rect's size, used as the translation that keeps the rotated frame
            // inside the form.
            switch (rotation)
            {
                case 90:
                    canvas.ConcatMatrix(0, 1, -1, 0, pdfWidth, 0);
                    break;
                case 180:
                    canvas.ConcatMatrix(-1, 0, 0, -1, pdfWidth, pdfHeight);
                    break;
                case 270:
                    canvas.ConcatMatrix(0, -1, 1, 0, 0, pdfHeight);
                    break;
            }
        }

        /// <summary>
        /// Vẽ đoạn chữ của tem trong khung cho trước.
        /// </summary>
        private static void DrawStampText(PdfCanvas pdfCanvas, PdfFont font, string text, float width, float height, int fontSize)
        {
            // Null or empty text draws nothing.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // The layout frame is the display box (width x height), not rect. The rotation applied
            // earlier makes the two line up on rotated pages.
            using (var canvas = new Canvas(pdfCanvas, new Rectangle(width, height)))
            {
                var paragraph = new Paragraph(text);
                if (font != null)
                {
                    paragraph.SetFont(font);
                }
                paragraph.SetFontSize(fontSize);
                paragraph.SetTextAlignment(TextAlignment.LEFT);
                paragraph.SetVerticalAlignment(VerticalAlignment.BOTTOM);
                canvas.Add(paragraph);
            }
        }

        /// <summary>
        /// Resize ảnh về kích thước cho trước, xuất PNG.
        /// </summary>
        public static byte[] ResizeImage(byte[] imageBytes, int width, int height)
        {
            // The result always has exactly width x height pixels. The source is stretched, not
            // fitted, so a different aspect ratio distorts it.
            using (MemoryStream ms = new MemoryStream(imageBytes))
            using (Image originalImage = Image.FromStream(ms))
            {
                // Tạo rectangle target
                var destRect = new System.Drawing.Rectangle(0, 0, width, height);
                // new Bitmap(width, height) uses 32-bit ARGB, so transparency from the source can
                // carry over.
                using var destImage = new System.Drawing.Bitmap(width, height);
                // Copying the source DPI keeps the output's resolution metadata equal to the
                // input's.
                destImage.SetResolution(originalImage.HorizontalResolution, originalImage.VerticalResolution);

                using (var graphics = System.Drawing.Graphics.FromImage(destImage))
                {
                    // SourceCopy writes source pixels, alpha included, instead of blending them.
                    // The high-quality bicubic settings govern the resampling.
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                    using (var wrapMode = new System.Drawing.Imaging.ImageAttributes())
                    {
                        // TileFlipXY mirrors the source at its edges. Bicubic filtering near the
                        // border therefore samples real pixels instead of empty ones, which would
                        // otherwise leave a faint outline.
                        wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                        graphics.DrawImage(originalImage, destRect, 0, 0,
                            originalImage.Width, originalImage.Height,
                            System.Drawing.GraphicsUnit.Pixel, wrapMode);
                    }
                }

                using (var outputMs = new MemoryStream())
                {
                    // The output is always PNG, whatever the input format.
                    destImage.Save(outputMs, System.Drawing.Imaging.ImageFormat.Png);
                    return outputMs.ToArray();
                }
            }
        }

        /// <summary>
        /// Ký nhiều signature vào PDF.
        /// </summary>
        public static APResponse SignPdfMultiple(string inputPdf, string outputPdf, X509Certificate2 cert, RSA externalKey, List<SignatureInfo> signatures)
        {
            var tempFiles = new List<string>();
            string currentInput = inputPdf;
            string currentOutput = null;

            try
            {
                // A caller-supplied key takes precedence over the certificate's own private key.
                // If both are null, a failure response is returned before any file is opened.
                RSA privateKey;
                if (externalKey != null)
                {
                    privateKey = externalKey;
                }
                else
                {
                    privateKey = cert.GetRSAPrivateKey();
                }

                if (privateKey == null)
                {
                    return new APResponse
                    {
                        Success = false,
                        Message = "Không thể truy cập khóa riêng (Private Key). Vui lòng kiểm tra USB Token và driver."
                    };
                }

                // The chain holds only the signing certificate, converted to a BouncyCastle
                // object. No intermediate or root certificates are embedded.
                var bcCert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(cert);
                var chain = new Org.BouncyCastle.X509.X509Certificate[] { bcCert };

                // Signing uses DotNetTokenSignature with SHA-256 over the RSA key chosen above.
                // iText calls it during SignDetached.
                IExternalSignature pks = new DotNetTokenSignature(privateKey, "SHA-256");
                // The timestamp authority URL comes from the TsaUrl app setting. No credentials
                // are sent, and 4096 bytes is the token size estimate.
                ITSAClient tsaClient = new TSAClientBouncyCastle(System.Configuration.ConfigurationManager.AppSettings["TsaUrl"], null, null, 4096, "SHA-256");

                string tempDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "DravaTo", "Temp");
                if (!Directory.Exists(tempDir))
                {
                    Directory.CreateDirectory(tempDir);
                }

                currentOutput = outputPdf;

                // The output file is created or truncated before signing starts. The reader and
                // stream stay open until SignDetached has written the signed document.
                using (var reader = new PdfReader(currentInput))
                using (var fs = new FileStream(currentOutput, FileMode.Create, FileAccess.Write))
                {
                    // Append mode writes the stamps and the signature as an incremental update
                    // after the original bytes, so earlier signatures in the input stay intact.
                    // iText refuses append mode for damaged inputs; RepairPdfIfNeeded detects that
                    // case.
                    var signer = new PdfSigner(reader, fs, new StampingProperties().UseAppendMode());

                    // The output intent is added before the stamps, so it belongs to the same
                    // revision that gets signed.
                    EnsurePdfAOutputIntent(signer.GetDocument());

                    // Đặt tem cho từng chữ ký
                    for (int i = 0; i < signatures.Count; i++)
                    {
                        var sig = signatures[i];
                        var pdfDoc = signer.GetDocument();

                        // Pages outside 1..page count are skipped silently, so a bad page number
                        // only drops that one stamp. All stamps share the one signature made
                        // below.
                        if (sig.Page >= 1 && sig.Page <= pdfDoc.GetNumberOfPages())
                        {
                            AddSignatureStamp(pdfDoc, sig, cert, i);
                        }
                    }

                    // The field name ends in the local time formatted yyyyMMddHHmmss, a 14-digit
                    // suffix.
                    signer.SetFieldName("Signature" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                    signer.GetSignatureAppearance()
                        .SetReason("Ký số văn bản")
                        .SetLocation("");

                    // One detached CMS signature covers the whole revision, including every stamp
                    // added above. No CRLs or OCSP responses are passed.
                    signer.SignDetached(
                        pks,
                        chain,
                        null,          // crlList
                        null,          // ocspClient
                        tsaClient,
                        0,             // estimatedSize
                        PdfSigner.CryptoStandard.CMS
                    );
                }

                if (currentInput != inputPdf && currentInput != outputPdf)
                {
                    tempFiles.Add(currentInput);
                }
                currentInput = currentOutput;

                // Success returns the output path the caller supplied.
                return new APResponse
                {
                    Success = true,
                    Message = "Ký số thành công",
                    FilePath = outputPdf
                };
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // CryptographicException gets its own token-access message. Every other exception,
                // including file and timestamp errors, becomes a generic failure response. Errors
                // are reported through APResponse rather than thrown.
                return new APResponse
                {
                    Success = false,
                    Message = "Lỗi khi truy cập Token (có thể do sai PIN hoặc hủy bỏ): " + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new APResponse
                {
                    Success = false,
                    Message = "Lỗi ký số: " + ex.Message
                };
            }
            finally
            {
                // Deletion failures are ignored, so cleanup never replaces the method's result.
                foreach (var f in tempFiles)
                {
                    try
                    {
                        if (File.Exists(f))
                        {
                            File.Delete(f);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Bổ sung OutputIntent sRGB cho tài liệu PDF/A nếu chưa có.
        /// </summary>
        private static void EnsurePdfAOutputIntent(PdfDocument pdfDoc)
        {
            // Acts only when the document object is a PdfADocument with a conformance level. Plain
            // PDFs are left untouched.
            var pdfADocument = pdfDoc as PdfADocument;
            if (pdfADocument == null || pdfADocument.GetConformanceLevel() == null)
            {
                return;
            }

            var outputIntents = pdfDoc.GetCatalog().GetPdfObject().GetAsArray(PdfName.OutputIntents);
            if (outputIntents != null)
            {
                // An existing intent counts only if its subtype S is GTS_PDFA1 and it carries a
                // DestOutputProfile. Finding one stops the method, so no second intent is added.
                for (int i = 0; i < outputIntents.Size(); i++)
                {
                    var item = outputIntents.GetAsDictionary(i);
                    if (item != null &&
                        PdfName.GTS_PDFA1.Equals(item.GetAsName(PdfName.S)) &&
                        item.Get(PdfName.DestOutputProfile) != null)
                    {
                        return;
                    }
                }
            }

            // The ICC profile at the resolved path is embedded through PdfOutputIntent. If no
            // profile file is found, the exception propagates and signing fails.
            using (var iccStream = File.OpenRead(ResolveSrgbIccPath()))
            {
                pdfDoc.AddOutputIntent(new PdfOutputIntent(
                    "Custom",
                    "",
                    "http://www.color.org",
                    "sRGB IEC61966-2.1",
                    iccStream));
            }
        }

        private static string ResolveSrgbIccPath()
        {
            // An sRGB.icc beside the executable overrides the system profile.
            string overridePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sRGB.icc");
            if (File.Exists(overridePath))
            {
                return overridePath;
            }

            // The fallback is the sRGB profile in the Windows color directory. If neither file
            // exists, FileNotFoundException names the Windows path.
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string windowsProfile = Path.Combine(
                windowsDir,
                "System32",
                "spool",
                "drivers",
                "color",
                "sRGB Color Space Profile.icm");
            if (File.Exists(windowsProfile))
            {
                return windowsProfile;
            }

            throw new FileNotFoundException(
                "Không tìm thấy profile sRGB để bổ sung OutputIntent cho PDF/A.",
                windowsProfile);
        }

        /// <summary>
        /// Xử lý PDF bị lỗi bằng cách lưu thành file mới nếu cần.
        /// </summary>
        public static string RepairPdfIfNeeded(string inputPdfPath)
        {
            if (string.IsNullOrWhiteSpace(inputPdfPath))
            {
                throw new ArgumentException("Input PDF path is null or empty");
            }

            if (!File.Exists(inputPdfPath))
            {
                throw new FileNotFoundException("PDF file not found", inputPdfPath);
            }

            // The file is opened in append mode with output discarded to Stream.Null, purely as a
            // probe. If iText accepts it, the original path is returned unchanged and nothing is
            // written to disk.
            try
            {
                using (var reader = new PdfReader(inputPdfPath))
                using (var writer = new PdfWriter(Stream.Null))
                using (var pdfDoc = new PdfDocument(reader, writer, new StampingProperties().UseAppendMode()))
                {
                    pdfDoc.Close();
                }
                return inputPdfPath;
            }
            catch (iText.Kernel.Exceptions.PdfException ex)
            {
                // Only this specific iText message triggers a repair. Other PdfExceptions are
                // rethrown, and exceptions of other types pass straight through.
                if (ex.Message.Contains("Append mode requires a document without errors"))
                {
                    return RepairPdf(inputPdfPath);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Sửa PDF bị lỗi.
        /// </summary>
        private static string RepairPdf(string inputPdfPath)
        {
            // The repaired copy goes beside the input as name_repaired_yyyyMMddHHmmss.pdf, so the
            // original file is never overwritten.
            string dir = Path.GetDirectoryName(inputPdfPath);
            string filename = Path.GetFileNameWithoutExtension(inputPdfPath);
            string repairedPath = Path.Combine(dir, $"{filename}_repaired_{DateTime.Now:yyyyMMddHHmmss}.pdf");

            // Without append mode, iText writes the whole document anew into repairedPath instead
            // of appending to the original. The caller then uses the returned path.
            using (var reader = new PdfReader(inputPdfPath))
            using (var writer = new PdfWriter(repairedPath))
            using (var pdfDoc = new PdfDocument(reader, writer))
            {
                pdfDoc.Close();
            }

            return repairedPath;
        }
    }
}

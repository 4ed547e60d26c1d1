namespace DravaTo.Model;

/// <summary>
/// A certificate as listed by ConfigForm, which shows only entries with HasPrivateKey and matches
/// them to the config by Thumbprint.
/// </summary>
public class TortazoCertificateInfo
{
    public string Subject { get; set; }
    public string FriendlyName { get; set; }
    public string Issuer { get; set; }
    public DateTime NotAfter { get; set; }
    public string Thumbprint { get; set; }
    public string StoreLocation { get; set; }
    public bool HasPrivateKey { get; set; }
}

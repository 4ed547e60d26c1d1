namespace DravaTo.Model;

/// <summary>
/// Overall validity flag plus the invalid signatures. The list starts empty rather than null.
/// </summary>
public class SignatureVerifyResult
{
    public bool IsAllValid { get; set; }
    public List<InvalidSignatureInfo> InvalidSignatures { get; set; } = new();
}

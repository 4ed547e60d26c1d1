/*
 * One signature that failed, with its signer and the reason.
 */
namespace DravaTo.Model;

public class InvalidSignatureInfo
{
    public string SignatureName { get; set; }
    public string Signer { get; set; }
    public string Reason { get; set; }
}

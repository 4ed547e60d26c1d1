namespace DravaTo.Model;

/// <summary>
/// Request carrying a base64 file and its name, a multiple-sign flag, an upload URL, a list of
/// files and a list of signature placements.
/// </summary>
public class SignRequest
{
    public string FileBase64 { get; set; }
    public string FileName { get; set; }
    public bool IsMultipleSign { get; set; }
    public string UploadUrl { get; set; }
    public List<SignFileItem> ListSignFile { get; set; }
    public List<SignatureInfo> ListSignatureInfo { get; set; }
}

namespace DravaTo.Model;

/// <summary>
/// Identifier of a signed file, an access token and its numbered parts.
/// </summary>
public class UploadSignedRequest
{
    public string SignedFileId { get; set; }
    public string AccessToken { get; set; }
    public List<TicketPart> Parts { get; set; }
}

/*
 * One file: a local path, a code and an upload URL.
 */
namespace DravaTo.Model;

public class SignFileItem
{
    public string FilePath { get; set; }
    public string Code { get; set; }
    public string UploadUrl { get; set; }
}

/*
 * Data to be signed, as text, plus the thumbprint of the certificate to use.
 */
namespace DravaTo.Model;

public class SignHashRequest
{
    public string DataToBeSigned { get; set; }
    public string Thumbprint { get; set; }
}

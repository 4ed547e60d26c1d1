// Stand-in for iText 7 (not served by any registry here): the exception type the callers
// catch, raised by the stand-in iText.Kernel.Pdf types.
namespace iText.Kernel.Exceptions;

public class PdfException : Exception
{
    public PdfException(string message) : base(message) { }
}

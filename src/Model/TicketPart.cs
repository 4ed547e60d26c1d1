/*
 * One numbered part with its URL.
 */
namespace DravaTo.Model;

public class TicketPart
{
    public int Index { get; set; }
    public string Url { get; set; }
}

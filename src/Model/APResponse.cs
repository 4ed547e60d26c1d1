/*
 * Result of an operation: a success flag, a message and a file path.
 */
namespace DravaTo.Model;

public class APResponse
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public string FilePath { get; set; }
}

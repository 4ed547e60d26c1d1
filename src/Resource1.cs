using System.IO;

namespace DravaTo;

/// <summary>
/// Resources embedded in the assembly. logo.ico is a blank placeholder: the program's art is
/// not part of the source.
/// </summary>
internal static class Resource1
{
    internal static byte[] logo
    {
        get
        {
            using var stream = typeof(Resource1).Assembly.GetManifestResourceStream("DravaTo.logo.ico");
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }
}

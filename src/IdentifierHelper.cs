/*
 * Converts paths to Base64 identifiers over UTF-8 and back; encoding first turns backslashes into
 * forward slashes, so decoded paths use forward slashes.
 */
using System.Text;

namespace Melteria.Pacs;

public static class IdentifierHelper
{
    public static string DecodeIdentifier(this string identifier)
    {
        var bytes = Convert.FromBase64String(identifier);
        return Encoding.UTF8.GetString(bytes);
    }

    public static string EncodeIdentifier(this string path)
    {
        path = path.Replace("\\", "/");
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(path));
    }
}

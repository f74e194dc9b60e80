/*
 * Encodes bytes, or text as UTF-8, as standard Base64 or as URL-safe Base64 with '-' and '_' and
 * no '=' padding; for example, bytes FB FF become "-_8".
 */
using System.Text;

namespace Harmony.Grounds;

public static class Base64
{
    public static string Encode(byte[] bytes)
    {
        return System.Convert.ToBase64String(bytes);
    }

    public static string Encode(string input)
    {
        return Encode(Encoding.UTF8.GetBytes(input));
    }

    public static string EncodeURL(byte[] bytes)
    {
        return Encode(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    public static string EncodeURL(string input)
    {
        return EncodeURL(Encoding.UTF8.GetBytes(input));
    }
}

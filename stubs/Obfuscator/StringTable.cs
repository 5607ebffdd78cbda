// Stand-in for the obfuscator's string table that the built product carries. It holds none of the
// product's strings and decodes nothing: every id gets a placeholder of its own, and the four ids
// that SecurePassword's cipher reads get values of the form that cipher needs, chosen here.
namespace MZ81hTjVtkrSv8gpH1
{
    internal static class TK0vAXbIJPkcP1MGpZ
    {
        internal static string K4QLMFOiCo(int id)
        {
            switch (id)
            {
                case 21448: return "stand-in pass phrase";   // pass phrase
                case 21464: return "standin-salt";           // salt
                case 21480: return "SHA256";                 // hash algorithm name
                case 21492: return "0123456789abcdef";       // 16-character vector
                default: return "s" + id;
            }
        }
    }
}

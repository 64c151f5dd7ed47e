// Framework calls that net48 (and Mono) lack and the Polyfill package does not supply.
// Global namespace, so Database.cs and ApplicationConfiguration.cs both see them.
using System.Security.Cryptography;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    public enum HighDpiMode { SystemAware }
}

internal static class FrameworkShims
{
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return pbkdf2.GetBytes(outputLength);
        }
    }

    extension(Application)
    {
        /// <summary>Mono's Windows Forms has no DPI-awareness mode: nothing is set.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}

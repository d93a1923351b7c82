using System.IO;

namespace BelneLia.AspenUFS
{
    /// <summary>
    /// Build step: encrypts the helper assembly (args[0]) into args[1] with the project's own
    /// AesEncryption, under the key and IV that AspenUFSWrapper decrypts with.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            byte[] encrypted = new AesEncryption().Encrypt(File.ReadAllBytes(args[0]), new byte[32], new byte[16]);
            File.WriteAllBytes(args[1], encrypted);
        }
    }
}

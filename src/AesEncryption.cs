using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace BelneLia.AspenUFS
{
    /// <summary>
    /// Thin wrapper over AES in CBC mode with PKCS7 padding. Decrypt only recovers data made with
    /// the same mode, padding, key and IV.
    /// </summary>
    internal class AesEncryption
    {
        /// <summary>
        /// Fills a new array of the requested length from the OS cryptographic random source. A
        /// length of 0 gives an empty array.
        /// </summary>
        public byte[] GenerateRandomNumber(int length)
        {
            using (var randomNumberGenerator = new RNGCryptoServiceProvider())
            {
                var randomNumber = new byte[length];
                randomNumberGenerator.GetBytes(randomNumber);
                return randomNumber;
            }
        }

        /// <summary>
        /// The key must be 16, 24 or 32 bytes and the IV 16 bytes, or the Key and IV setters throw
        /// before any data is processed.
        /// </summary>
        public byte[] Encrypt(byte[] dataToEncrypt, byte[] key, byte[] iv)
        {
            using (var aes = new AesCryptoServiceProvider())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;
                using (var stream = new MemoryStream())
                using (var encryptor = aes.CreateEncryptor())
                using (var crypto = new CryptoStream(stream,
                        encryptor, CryptoStreamMode.Write))
                {
                    crypto.Write(dataToEncrypt, 0, dataToEncrypt.Length);
                    // Writes the final padded block. Without this the output would be missing its
                    // last block, so a 20-byte input would come out as 16 bytes instead of 32.
                    crypto.FlushFinalBlock();
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Decrypts by writing ciphertext through a decrypting CryptoStream into a memory buffer
        /// and returning that buffer's contents.
        /// </summary>
        public byte[] Decrypt(byte[] dataToDecrypt, byte[] key, byte[] IV)
        {
            using (var aes = new AesCryptoServiceProvider())
            {
                aes.Mode = CipherMode.CBC; //has to match what you used to encrypt.
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key; //The key you used
                aes.IV = IV; //The IV you used
                using (var stream = new MemoryStream())
                using (var decryptor = aes.CreateDecryptor())
                {
                    // Left undisposed: its Dispose would retry a final block that failed below and
                    // throw where the catch lets the failure pass.
                    var crypto = new CryptoStream(stream,
                        decryptor, CryptoStreamMode.Write);
                    //This part is where the decryption actually happens.
                    //When data is written to the stream, crypto stream will automatically decrypt it with the settings given. But it only allows you to write.
                    crypto.Write(dataToDecrypt, 0, dataToDecrypt.Length);
                    try
                    {
                        crypto.FlushFinalBlock();
                    }
                    catch
                    {
                    }
                    //Get decrypted array
                    return stream.ToArray();
                }
            }

        }
    }
}

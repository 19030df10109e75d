// Stand-in for the BelrelinCrypto library (AES.decrypt), which decrypts .ENC firmware images.
// The maker's container is not available; this stand-in reads a plain container of its own:
// a 16-byte IV followed by the AES-CBC (PKCS7) ciphertext. The key is the hex text given as
// `key`, or, when that is null, the hex text of the environment variable BELRELIN_AES_KEY
// (16, 24 or 32 bytes). Without a key, or when decryption fails, it returns false.
using System;
using System.IO;
using System.Security.Cryptography;

namespace BelrelinCrypto
{
    public static class AES
    {
        public static bool decrypt(string src_file, bool rd_usage, string key, string dst_file)
        {
            try
            {
                string hex = key ?? Environment.GetEnvironmentVariable("BELRELIN_AES_KEY");
                if (string.IsNullOrEmpty(hex))
                {
                    return false;
                }
                byte[] key_bytes = new byte[hex.Length / 2];
                for (int i = 0; i < key_bytes.Length; i++)
                {
                    key_bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                }
                byte[] data = File.ReadAllBytes(src_file);
                byte[] iv = new byte[16];
                Array.Copy(data, iv, 16);
                using (Aes aes = Aes.Create())
                using (ICryptoTransform dec = aes.CreateDecryptor(key_bytes, iv))
                {
                    File.WriteAllBytes(dst_file, dec.TransformFinalBlock(data, 16, data.Length - 16));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

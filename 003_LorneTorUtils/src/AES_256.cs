using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

/// <summary>
/// AES 256 bit Encrypt/Decrypt
/// </summary>
namespace LorneTor.Utils
{
    /// <summary>
    /// Encrypt and Decrypt must agree on key shaping, mode, padding and IV, or decryption fails.
    /// Ciphertext travels as Base64 text.
    /// </summary>
    public static class AES_256
    {
        /// <summary>
        /// make key(32 chars) with any chars
        /// </summary>
        /// <param name="key">key string</param>
        /// <returns>32 chars key</returns>
        private static string CnvKey(string key)
        {
            // Keys are cut or padded to exactly 32 characters. For ASCII keys this gives the 32
            // UTF-8 bytes a 256-bit key needs. For example, "abc" becomes "abc" followed by 29
            // '*'.
            int nLen = 32;

            if (key.Length > nLen) key = key.Substring(0, nLen);
            else if (key.Length < nLen) key = key.PadRight(nLen, '*');

            return key;
        }

        /// <summary>
        /// Make Key From Strings
        /// </summary>
        /// <param name="seeds">Seeds</param>
        /// <returns>Key String</returns>
        public static string MakeKey(string[] seeds)
        {
            if (seeds == null || seeds.Length == 0) return null;

            string str = "";
            // Seeds are joined in reverse order, so {"a","b"} gives "ba". That string then serves
            // as both the plaintext and the key.
            for (int i = seeds.Length - 1; i >= 0; i--) str += seeds[i];

            string key = Encrypt(str, str);
            // PKCS7 always produces whole 16-byte blocks. Input under 16 bytes gives 16 bytes,
            // which is 24 Base64 characters and is returned as is. Input of 16 to 31 bytes gives
            // 44 characters, which are cut to 32.
            if (key.Length > 32) return key.Substring(0, 32);
            else return key;
        }

        /// <summary>
        /// Encrypt as AES_256
        /// </summary>
        /// <param name="Input"> Source Text</param>
        /// <param name="key">  Encrypt Key(32 chars)</param>
        /// <returns> Encrypted Strings</returns>
        public static string Encrypt(string Input, string key)
        {
            if (key == null || Input == null) return null;

            var AES = new RijndaelManaged();
            //32*8 : 256bits
            AES.KeySize = 256;
            AES.BlockSize = 128;
            AES.Mode = CipherMode.CBC;
            AES.Padding = PaddingMode.PKCS7;
            AES.Key = Encoding.UTF8.GetBytes(CnvKey(key));
            // The IV is fixed and not stored with the output, so Decrypt must use the same value.
            // The same input and key always give the same output.
            AES.IV = new byte[16];
            var encryptor = AES.CreateEncryptor(AES.Key, AES.IV);

            byte[] xBuff = null;
            using (var ms = new MemoryStream())
            {
                // The CryptoStream must be disposed before ms.ToArray(), so the final padded block
                // is written into ms.
                using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    byte[] xInput = Encoding.UTF8.GetBytes(Input);
                    cs.Write(xInput, 0, xInput.Length);
                }

                xBuff = ms.ToArray();
            }

            string Output = Convert.ToBase64String(xBuff);
            return Output;
        }//end of func

        /// <summary>
        /// Decrypt from AES_256
        /// </summary>
        /// <param name="Input"> Encrypted String</param>
        /// <param name="key"> Encrypt key(32 chars)</param>
        /// <returns> Source Text</returns>
        public static string Decrypt(string Input, string key)
        {
            if (key == null || Input == null) return null;

            var AES = new RijndaelManaged();
            //32*8 : 256bits
            AES.KeySize = 256;
            AES.BlockSize = 128;
            AES.Mode = CipherMode.CBC;
            AES.Padding = PaddingMode.PKCS7;
            AES.Key = Encoding.UTF8.GetBytes(CnvKey(key));
            AES.IV = new byte[16];
            var decryptor = AES.CreateDecryptor();

            byte[] xBuff = null;
            using (var ms = new MemoryStream())
            {
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                {
                    // Input that is not Base64 throws FormatException. A wrong key or altered data
                    // usually fails the padding check and throws.
                    byte[] xInput = Convert.FromBase64String(Input);
                    cs.Write(xInput, 0, xInput.Length);
                }

                xBuff = ms.ToArray();
            }

            string Output = Encoding.UTF8.GetString(xBuff);
            return Output;
        }//end of func
    }//end of class
}//end of namespace

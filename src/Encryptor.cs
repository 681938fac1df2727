/*
 * Encrypts text with AES under a key derived once in the static constructor, then seals the output
 * with HMAC-SHA256 so that Decrypt can reject altered or foreign input. The sealed layout is
 * base64 of the IV, the ciphertext, and then a 32-byte MAC over the IV and ciphertext. Decrypt
 * checks the MAC before decrypting, and it returns null on any mismatch or failure instead of
 * throwing.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace NortaTo
{
    /// <summary>
    /// Reversible encryption of text: AES with a random IV, sealed with an HMAC, as base64.
    /// </summary>
    public static class Encryptor
    {
        static readonly byte[] key;
        static readonly byte[] macKey;

        static Encryptor()
        {
            // Both keys come from one PBKDF2 stream with fixed inputs, so every run gets the same
            // keys. Key and macKey are consecutive 32-byte slices of that stream, so the order of
            // the two calls matters.
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes("NortaTo client", Encoding.UTF8.GetBytes("NortaTo.Encryptor"), 1000))
            {
                key = derive.GetBytes(32);
                macKey = derive.GetBytes(32);
            }
        }

        public static string Encrypt(string text)
        {
            using (Aes aes = Aes.Create())
            using (HMACSHA256 hmac = new HMACSHA256(macKey))
            {
                aes.Key = key;
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] body;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    // The IV is random for each call and is stored in front of the ciphertext.
                    body = aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                }
                return Convert.ToBase64String(body.Concat(hmac.ComputeHash(body)).ToArray());
            }
        }

        /// <summary>
        /// Gives null for text that Encrypt did not make.
        /// </summary>
        public static string Decrypt(string text)
        {
            try
            {
                byte[] sealedBody = Convert.FromBase64String(text);
                byte[] body = sealedBody.Take(sealedBody.Length - 32).ToArray();
                using (Aes aes = Aes.Create())
                using (HMACSHA256 hmac = new HMACSHA256(macKey))
                {
                    // The body must hold at least the 16-byte IV plus one 16-byte block. For
                    // example, a 40-byte input leaves an 8-byte body and is refused before any
                    // decryption.
                    if (body.Length < 32 || !hmac.ComputeHash(body).SequenceEqual(sealedBody.Skip(body.Length)))
                    {
                        return null;
                    }
                    aes.Key = key;
                    aes.IV = body.Take(16).ToArray();
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(body, 16, body.Length - 16));
                    }
                }
            }
            catch
            {
                return null;
            }
        }
    }
}

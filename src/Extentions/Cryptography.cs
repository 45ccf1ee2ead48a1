/*
 * Computes an HMAC-SHA1 of UTF-8 text under a UTF-8 key and returns the digest as lowercase hex.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Extentions {
    public static class Cryptography {
        public static string GetHMACSHA1(string plaintext, string keytext) {
            byte[] dataToHash = Encoding.UTF8.GetBytes(plaintext);
            using var hasher = new HMACSHA1(Encoding.UTF8.GetBytes(keytext));

            // BitConverter gives "AB-0F"; dropping dashes and lowering gives "ab0f", so the
            // 20-byte digest becomes 40 characters.
            return BitConverter.ToString(hasher.ComputeHash(dataToHash)).Replace("-", "").ToLower();
        }
    }
}

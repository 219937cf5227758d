/*
 * Wraps Windows DPAPI for the current user: Protect turns a string into Base64 ciphertext and
 * Unprotect turns that Base64 back into the string. Neither method throws; null or empty input, or
 * any failure, gives an empty string and writes the error to the console. Callers such as the
 * settings key reader must therefore treat an empty result as "no usable value".
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PIVPN.WindowsManager.Utils
{
    /// <summary>
    /// Helper semplici per cifrare/decifrare stringhe con DPAPI (CurrentUser).
    /// - Protect(plainUtf8) → Base64 DPAPI
    /// - Unprotect(b64) → plainUtf8
    /// In caso di errore ritorna stringa vuota (non vogliamo bloccare il flusso).
    /// </summary>
    public static class Dpapi
    {
        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return string.Empty;
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(plain);
                // CurrentUser scope with no extra entropy means only the same Windows account can
                // unprotect the result.
                byte[] cipher = ProtectedData.Protect(
                    userData: data,
                    optionalEntropy: null,
                    scope: DataProtectionScope.CurrentUser
                );
                return Convert.ToBase64String(cipher);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[DPAPI Protect] Errore: {ex.Message}");
                return string.Empty;
            }
        }

        public static string Unprotect(string b64)
        {
            if (string.IsNullOrEmpty(b64)) return string.Empty;
            try
            {
                // Malformed Base64 throws here and ends in the catch below, so it returns an empty
                // string.
                byte[] cipher = Convert.FromBase64String(b64);
                byte[] plain = ProtectedData.Unprotect(
                    encryptedData: cipher,
                    optionalEntropy: null,
                    scope: DataProtectionScope.CurrentUser
                );
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[DPAPI Unprotect] Errore: {ex.Message}");
                return string.Empty;
            }
        }
    }
}

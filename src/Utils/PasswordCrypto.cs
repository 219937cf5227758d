/*
 * Encrypts strings with a password into a Base64 blob laid out as a version byte, a 16-byte random
 * salt, a 16-byte IV, then AES-256-CBC ciphertext. Decrypt reads the same layout back and derives
 * the key again with PBKDF2 from the stored salt. Both methods rely on the same constants, so
 * changing one breaks every existing blob.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PIVPN.WindowsManager.Utils
{
    public static class PasswordCrypto
    {
        private const int SaltSize = 16;   // 128-bit
        private const int IvSize = 16;   // 128-bit IV per AES
        private const int KeySize = 32;   // 256-bit key
        /// <summary>
        /// PBKDF2 round count used on both sides; a different value derives a different key from
        /// the same password and salt.
        /// </summary>
        private const int Iterations = 100_000;
        /// <summary>
        /// Decrypt rejects any blob whose first byte differs from this.
        /// </summary>
        private const byte FormatVersion = 1;

        /// <summary>
        /// Cifra 'plainText' usando AES-256-CBC con chiave derivata da 'password' tramite PBKDF2.
        /// Output = Base64 di: [1 byte versione][16 byte salt][16 byte iv][N byte ciphertext]
        /// </summary>
        public static string Encrypt(string plainText, string password)
        {
            if (plainText == null) throw new ArgumentNullException(nameof(plainText));
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password vuota.", nameof(password));

            // 1) Salt
            var salt = new byte[SaltSize];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);

            // 2) Derive key
            byte[] key;
            // This constructor derives with PBKDF2; only the salt is random, so the same password
            // yields a new key for each call.
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations))
                key = pbkdf2.GetBytes(KeySize); // 256-bit key per AES

            // 3) AES
            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                // The random IV is stored in the clear in the header, because Decrypt needs it.
                aes.GenerateIV();
                byte[] iv = aes.IV;

                using (var ms = new MemoryStream())
                {
                    ms.WriteByte(FormatVersion);
                    ms.Write(salt, 0, salt.Length);
                    ms.Write(iv, 0, iv.Length);

                    using (var crypto = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var plainBytes = Encoding.UTF8.GetBytes(plainText);
                        crypto.Write(plainBytes, 0, plainBytes.Length);
                        // Writes the final PKCS7-padded block before ToArray; without it the last
                        // block would be missing.
                        crypto.FlushFinalBlock();
                    }

                    // Example: 5 plaintext bytes pad to one 16-byte block, giving 1+16+16+16 = 49
                    // bytes and 68 Base64 characters.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Decifra 'cipherBase64' prodotto da Encrypt con la stessa 'password'.
        /// </summary>
        public static string Decrypt(string cipherBase64, string password)
        {
            if (cipherBase64 == null) throw new ArgumentNullException(nameof(cipherBase64));
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password vuota.", nameof(password));

            byte[] all = Convert.FromBase64String(cipherBase64);
            using (var ms = new MemoryStream(all))
            {
                // An empty array gives -1 here, which also fails the version check.
                int version = ms.ReadByte();
                if (version != FormatVersion) throw new InvalidOperationException("Formato file non supportato.");

                var salt = new byte[SaltSize];
                var iv = new byte[IvSize];

                ReadExactly(ms, salt);
                ReadExactly(ms, iv);

                // Whatever follows the 33-byte header is ciphertext: 49 - 1 - 16 - 16 = 16 bytes
                // in the example above.
                int cipherLen = all.Length - 1 - SaltSize - IvSize;
                var cipherBytes = new byte[cipherLen];
                ReadExactly(ms, cipherBytes);

                byte[] key;
                using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations))
                    key = pbkdf2.GetBytes(KeySize);

                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = key;
                    aes.IV = iv;

                    // A wrong password usually fails here with a padding CryptographicException,
                    // and may otherwise yield garbled text.
                    using (var msOut = new MemoryStream(cipherBytes))
                    using (var crypto = new CryptoStream(msOut, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    using (var sr = new StreamReader(crypto, Encoding.UTF8))
                        return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked for. A zero return means the
        /// data ended early, so it throws instead of leaving the buffer partly filled.
        /// </summary>
        private static void ReadExactly(Stream s, byte[] buffer)
        {
            int totalRead = 0;
            while (totalRead < buffer.Length)
            {
                int read = s.Read(buffer, totalRead, buffer.Length - totalRead);
                if (read <= 0) throw new EndOfStreamException("Dati incompleti nel file cifrato.");
                totalRead += read;
            }
        }
    }
}

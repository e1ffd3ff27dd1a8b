// Stand-in for the maker's SPICryptoLib, not in this repository: only the members MftDbLib calls.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using LandaRia;

namespace SPICryptoLib
{
    /// <summary>Text encodings for symmetric translation; the value is the key selector used (encodeAscii: the password key, 2).</summary>
    public enum EncodeTypes
    {
        encodeAscii = 2
    }

    public class SPICrypto
    {
        private readonly SPIBase m_cls;

        public SPICrypto(bool b)
        {
        }

        public SPICrypto(SPIBase cls)
        {
            m_cls = cls;
        }

        /// <summary>Text and its Base64 form, as handed to and returned by the ciphers.</summary>
        public class Data
        {
            public string Base64 { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// AES-256-CBC with a key derived per selector; the result is Base64 of the random IV
        /// followed by the ciphertext. Null and empty strings translate to themselves.
        /// </summary>
        public static class Symmetric
        {
            private static readonly byte[] Salt = Encoding.ASCII.GetBytes("SPICrypto.Symmetric.v1");

            public static string TranslateTo(string s, int keySelector)
            {
                return Encrypt(s, keySelector, Encoding.UTF8);
            }

            public static string TranslateTo(string s, EncodeTypes t)
            {
                return Encrypt(s, (int)t, Encoding.ASCII);
            }

            public static string TranslateFrom(string s, int keySelector)
            {
                return Decrypt(s, keySelector, Encoding.UTF8);
            }

            public static string TranslateFrom(string s, EncodeTypes t)
            {
                return Decrypt(s, (int)t, Encoding.ASCII);
            }

            private static Aes CreateAes(int keySelector)
            {
                Aes aes = Aes.Create();
                using (var kdf = new Rfc2898DeriveBytes("SPICrypto key " + keySelector, Salt, 10000))
                {
                    aes.Key = kdf.GetBytes(32);
                }
                return aes;
            }

            private static string Encrypt(string s, int keySelector, Encoding enc)
            {
                if (string.IsNullOrEmpty(s))
                {
                    return s;
                }
                using (Aes aes = CreateAes(keySelector))
                using (var ms = new MemoryStream())
                {
                    aes.GenerateIV();
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] plain = enc.GetBytes(s);
                        cs.Write(plain, 0, plain.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }

            private static string Decrypt(string s, int keySelector, Encoding enc)
            {
                if (string.IsNullOrEmpty(s))
                {
                    return s;
                }
                byte[] data = Convert.FromBase64String(s);
                using (Aes aes = CreateAes(keySelector))
                {
                    byte[] iv = new byte[aes.BlockSize / 8];
                    Array.Copy(data, iv, iv.Length);
                    aes.IV = iv;
                    using (ICryptoTransform dec = aes.CreateDecryptor())
                    {
                        return enc.GetString(dec.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                    }
                }
            }
        }

        /// <summary>RSA with OAEP padding; text as UTF-8.</summary>
        public class Asymmetric : IDisposable
        {
            private RSACryptoServiceProvider m_Rsa;

            /// <summary>Decrypts data.Base64 with the private key (RSA key XML) into the result's Text.</summary>
            public Data Decrypt(Data data, string privateKeyXml)
            {
                m_Rsa?.Dispose();
                m_Rsa = new RSACryptoServiceProvider();
                m_Rsa.FromXmlString(privateKeyXml);
                byte[] plain = m_Rsa.Decrypt(Convert.FromBase64String(data.Base64), true);
                return new Data { Base64 = data.Base64, Text = Encoding.UTF8.GetString(plain) };
            }

            public void Dispose()
            {
                m_Rsa?.Dispose();
                m_Rsa = null;
            }
        }
    }

    public static class CertificateCreator
    {
        /// <summary>The first certificate in the store's My folder that matches; null if none or no such store.</summary>
        public static X509Certificate2 FindCert(StoreLocation store, string matchValue, X509FindType findType)
        {
            using (var certStore = new X509Store(StoreName.My, store))
            {
                try
                {
                    certStore.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                }
                catch (CryptographicException)
                {
                    return null;
                }
                X509Certificate2Collection found = certStore.Certificates.Find(findType, matchValue, false);
                return found.Count > 0 ? found[0] : null;
            }
        }
    }
}

using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace LanlaTor.AppShared.Classes
{
    /// <summary>
    /// AES with key and IV derived from a password and salt; serves both ends of the web API and
    /// the settings file.
    /// </summary>
    public class Encryption
    {
        private readonly byte[] m_Key;
        private readonly byte[] m_IV;

        public Encryption(string password, byte[] salt)
        {
            using (var derive = new Rfc2898DeriveBytes(password, salt, 1000))
            {
                m_Key = derive.GetBytes(32);
                m_IV = derive.GetBytes(16);
            }
        }

        public byte[] Encrypt(string text)
        {
            return Transform(Encoding.UTF8.GetBytes(text), true);
        }

        public byte[] Decrypt(byte[] data)
        {
            return Transform(data, false);
        }

        public byte[] EncryptObj(object obj)
        {
            return Encrypt(JsonConvert.SerializeObject(obj));
        }

        /// <summary>
        /// Fills an object made without running its constructor, as a serializer restores a
        /// [Serializable] class.
        /// </summary>
        public T DecryptTo<T>(byte[] data)
        {
            var obj = (T)FormatterServices.GetUninitializedObject(typeof(T));
            JsonConvert.PopulateObject(Encoding.UTF8.GetString(Decrypt(data)), obj);
            return obj;
        }

        private byte[] Transform(byte[] data, bool encrypt)
        {
            using (var aes = Aes.Create())
            using (var transform = encrypt ? aes.CreateEncryptor(m_Key, m_IV) : aes.CreateDecryptor(m_Key, m_IV))
            using (var ms = new MemoryStream())
            {
                using (var cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                    cs.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }
    }
}

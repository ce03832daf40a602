using System;
using System.Security.Cryptography;
using System.Text;

namespace Utils
{
    /// <summary>
    /// MD5 of a text's UTF-8 bytes.
    /// </summary>
    public class MD5CryptoProvider
    {
        private byte[] m_Hash;

        /// <summary>
        /// Must run before Value, which throws while no hash exists.
        /// </summary>
        public void Create(string input)
        {
            m_Hash = MD5.HashData(Encoding.UTF8.GetBytes(input));
        }

        public string Value()
        {
            // Uppercase hex; GlobalConfiguration.MD5 lowers it.
            return Convert.ToHexString(m_Hash);
        }
    }
}

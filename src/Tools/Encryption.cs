/*
 * Both directions build the same DES object from the key text. Bytes 0 to 7 of the MD5 hash become
 * the key and bytes 8 to 15 the IV, so encryption and decryption with one text always agree.
 * Transform then writes the data through a CryptoStream into memory and returns the bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ax.Tools
{
    /// <summary>
    /// DES 加密解密，密钥和向量由密钥文本的 MD5 得出
    /// </summary>
    public static class Encryption
    {
        //加密失败返回 null
        public static byte[] DESEncrypt(byte[] data, string key)
        {
            try
            {
                // The default DES settings apply (CBC mode, PKCS7 padding), so the output is the
                // input length rounded up to the next multiple of 8: 5 bytes give 8, and 8 bytes
                // give 16.
                using (DES des = CreateDES(key))
                    return Transform(des.CreateEncryptor(), data);
            }
            catch
            {
                // A null key or null data throws inside the try, so those cases also return null.
                return null;
            }
        }

        //无法用此密钥解密时返回空数组
        public static byte[] DESDecrypt(byte[] data, string key)
        {
            try
            {
                using (DES des = CreateDES(key))
                    return Transform(des.CreateDecryptor(), data);
            }
            catch
            {
                return new byte[0];
            }
        }

        private static DES CreateDES(string key)
        {
            byte[] hash;
            using (MD5 md5 = MD5.Create())
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
            DES des = DES.Create();
            byte[] desKey = new byte[8];
            byte[] iv = new byte[8];
            Array.Copy(hash, 0, desKey, 0, 8);
            Array.Copy(hash, 8, iv, 0, 8);
            des.Key = desKey;
            des.IV = iv;
            return des;
        }

        private static byte[] Transform(ICryptoTransform transform, byte[] data)
        {
            using (transform)
            using (MemoryStream ms = new MemoryStream())
            {
                // Disposing the CryptoStream before ToArray writes the final padded block; reading
                // the MemoryStream inside this using would miss it.
                using (CryptoStream cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                    cs.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }
    }
}

/*
 * Groups symmetric encryption helpers, an RC4 byte scrambler and hashing helpers. EncDec derives a
 * DES key and IV from a string key, wraps streams in CryptoStreams, and builds string, file and
 * Base64 text-file encryption on those wrappers. Rc4 builds its permutation once from an MD5 hash
 * of the key, or from the raw key, and XORs data with a keystream that restarts on every call.
 * Hash returns MD5 bytes and a lowercase hex SHA-1 of text.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BookFramework.Security.Cryptography
{
    public static class EncDec
    {
        /// <summary>
        ///     文字列の暗号化
        /// </summary>
        public static string EncryptString(string str, string key)
        {
            // The encrypting stream is disposed before ms.ToArray runs; disposing flushes the
            // final padded block, which the array would otherwise lack.
            using (var ms = new MemoryStream())
            {
                using (var encrypt = CreateDesEncryptor(ms, key))
                {
                    var buf = Encoding.UTF8.GetBytes(str);
                    encrypt.Write(buf, 0, buf.Length);
                }

                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        ///     文字列の復号化
        /// </summary>
        /// <param name="str"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string DecryptString(string str, string key)
        {
            // Reverses EncryptString: Base64 to bytes, then DES decryption, then UTF-8 text;
            // malformed Base64 or a wrong key surfaces as an exception to the caller.
            using (var target = new MemoryStream(Convert.FromBase64String(str)))
            using (var decryptor = CreateDesDecryptor(target, key))
            using (var sr = new StreamReader(decryptor, Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        ///     ファイルの暗号化
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="key"></param>
        public static void EncryptFile(string fileName, string key)
        {
            // Writes the ciphertext beside the source as its name plus .enc, overwriting any
            // existing file; the source is read whole into memory.
            using (var dest = new FileStream(fileName + ".enc", FileMode.Create, FileAccess.Write))
            using (var encrypt = CreateDesEncryptor(dest, key))
            {
                var buf = File.ReadAllBytes(fileName);
                encrypt.Write(buf, 0, buf.Length);
            }
        }

        /// <summary>
        ///     ファイルの復号化
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="key"></param>
        public static void DecryptFile(string fileName, string key)
        {
            using (var target = File.OpenRead(fileName))
            using (var decryptor = CreateDesDecryptor(target, key))
            {
                string decFileName;
                // A .enc suffix, matched regardless of case, is stripped, so a.txt.enc becomes
                // a.txt; any other name gets .dec appended.
                if (fileName.ToLower().EndsWith(".enc"))
                {
                    decFileName = fileName.Substring(0, fileName.Length - 4);
                }
                else
                {
                    decFileName = fileName + ".dec";
                }
                using (var dest = new FileStream(decFileName, FileMode.Create, FileAccess.Write))
                {
                    // Plaintext is streamed out in 256-byte chunks until Read returns 0.
                    var data = new byte[256];
                    int readSize;
                    while ((readSize = decryptor.Read(data, 0, data.Length)) > 0)
                    {
                        dest.Write(data, 0, readSize);
                    }
                }
            }
        }

        /// <summary>
        /// Key and IV are both folded from the same UTF-8 bytes of the key string, each sized to
        /// the length the provider's defaults report, which for DES is 8 bytes.
        /// </summary>
        private static SymmetricAlgorithm CreateProvider<T>(string key) where T : SymmetricAlgorithm, new()
        {
            var allBytes = Encoding.UTF8.GetBytes(key);
            var provider = new T();
            provider.Key = ResizeBytesArray(allBytes, provider.Key.Length);
            provider.IV = ResizeBytesArray(allBytes, provider.IV.Length);
            return provider;
        }


        private static ICryptoTransform CreateDesDecryptor(string key)
        {
            return CreateProvider<DESCryptoServiceProvider>(key).CreateDecryptor();
        }

        private static ICryptoTransform CreateDesEncryptor(string key)
        {
            return CreateProvider<DESCryptoServiceProvider>(key).CreateEncryptor();
        }

        public static Stream CreateDesEncryptor(Stream stream, string key)
        {
            return new CryptoStream(stream, CreateDesEncryptor(key), CryptoStreamMode.Write);
        }

        public static Stream CreateDesDecryptor(Stream stream, string key)
        {
            return new CryptoStream(stream, CreateDesDecryptor(key), CryptoStreamMode.Read);
        }

        /// <summary>
        ///     バイト配列のリサイズ処理
        /// </summary>
        /// <param name="bytes">リサイズ対象</param>
        /// <param name="newSize">リサイズ先のバイトサイズ</param>
        /// <returns>リサイズ後のバイト配列</returns>
        private static byte[] ResizeBytesArray(byte[] bytes, int newSize)
        {
            var newBytes = new byte[newSize];

            // A short key is copied to the start and zero-padded; a longer one is XOR-folded, so
            // with 10 bytes into 8, bytes 8 and 9 are XORed onto positions 0 and 1.
            if (bytes.Length <= newSize)
            {
                Array.Copy(bytes, newBytes, bytes.Length);
            }
            else
            {
                var pos = 0; // 元のバイト配列の位置
                var newBytesPos = 0; // 新しいバイト配列の位置
                for (; pos < bytes.Length; pos++)
                {
                    newBytes[newBytesPos++] ^= bytes[pos];
                    if (newBytesPos >= newBytes.Length)
                        newBytesPos = 0;
                }
            }

            return newBytes;
        }

        #region MORDIV.EBIB

        /// <summary>
        /// Decodes Base64 and reads the bytes as UTF-16 by default; any failure, such as invalid
        /// Base64, yields an empty string rather than an exception.
        /// </summary>
        public static string Base64StringToString(string base64String, Encoding encode = null)
        {
            try
            {
                byte[] b = Convert.FromBase64String(base64String);
                return (encode ?? Encoding.Unicode).GetString(b);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        // ------------------------------------------------------------------------
        // 文字列からBase64文字列へ変換
        // 引　数：text   string 変換対象文字列
        // 　　：encode Encodingクラス 文字コードの変換用 省略時Unicode
        // 戻り値：string Base64文字列
        // ------------------------------------------------------------------------
        public static string StringToBase64String(string text, Encoding encode = null)
        {
            // Null text or a failing encoding also yields an empty string.
            try
            {
                byte[] data = (encode ?? Encoding.Unicode).GetBytes(text);
                return Convert.ToBase64String(data, 0, data.Length);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>MORDIV.EBIBファイルの読み込み処理</summary>
        /// <param name="inFile">読込ファイル名</param>
        /// <param name="key"></param>
        /// <returns>
        ///     BASE64でデコードし、CryptographyXXXでDecryptした文字列
        ///     エラー時はnull
        /// </returns>
        /// <remarks>MORDIV.EBIBは、ファイルをBASE64でエンコードし、CryptographyXXXでEncryptした文字列で保存されている。</remarks>
        public static string DecryptFileBase64(string inFile, string key)
        {
            // Returns null for a missing file, empty content, an empty result or any exception;
            // the file's text is expected to be Base64 output from EncryptString.
            if (!File.Exists(inFile))
                return null;
            try
            {
                var sRead = File.ReadAllText(inFile, Encoding.UTF8);
                if (string.IsNullOrEmpty(sRead))
                    return null;
                var sText = DecryptString(sRead, key);
                return !string.IsNullOrEmpty(sText) ? sText : null;
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>MORDIV.EBIBファイルの書き込み処理</summary>
        /// <param name="inFile">入力ファイル名</param>
        /// <param name="outFile">出力ファイル名</param>
        /// <param name="key"></param>
        /// <returns>成功：true、失敗：false</returns>
        /// <remarks>MORDIV.EBIBは、ファイルをBASE64でエンコードし、CryptographyXXXでEncryptした文字列で保存する。</remarks>
        public static bool EncryptFileBase64(string inFile, string outFile, string key)
        {
            // The file's UTF-8 text goes through EncryptString, and the resulting Base64 text is
            // written to outFile; returns false for a missing or empty input or any exception.
            if (!File.Exists(inFile))
                return false;
            try
            {
                var sText = File.ReadAllText(inFile, Encoding.UTF8);
                if (string.IsNullOrEmpty(sText))
                    return false;
                var sWrite = EncryptString(sText, key);
                if (string.IsNullOrEmpty(sWrite))
                    return false;
                File.WriteAllText(outFile, sWrite, Encoding.UTF8);
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        #endregion
    }

    public class Rc4
    {
        private readonly byte[] _sbox;

        public Rc4(byte[] keyData, bool isRawKeyData = false)
        {
            // Unless marked raw, the key is first hashed with MD5, so a key of any length becomes
            // a 16-byte schedule key.
            _sbox = CreateSBox(isRawKeyData ? keyData : Hash.MakeMD5(keyData));
        }

        public uint Scramble(byte[] data, uint offset, uint length)
        {
            // A null array or an offset past the end processes nothing. Otherwise length is
            // clamped to what remains, so with 10 bytes, offset 4 and length 100, only 6 bytes
            // change.
            if (null == data || offset >= data.Length)
                return 0;
            length = Math.Min((uint) data.Length - offset, length);

            // Working on a copy keeps the stored permutation intact, so every call restarts the
            // keystream; scrambling the same bytes twice with one instance restores them.
            var sbox = new byte[_sbox.Length];
            _sbox.CopyTo(sbox, 0);

            var i = 0;
            var j = 0;

            for (uint k = 0; k < length; ++k)
            {
                i = (i + 1) & 0xff;
                j = (j + sbox[i]) & 0xff;
                var temp = sbox[i];

                sbox[i] = sbox[j];
                sbox[j] = temp;

                var t = (sbox[i] + sbox[j]) & 0xff;
                data[offset + k] ^= sbox[t];
            }
            // Returns the number of bytes actually XORed in place.
            return length;
        }

        private static byte[] CreateSBox(System.Collections.Generic.IList<byte> key)
        {
            // Starts from the identity permutation 0 to 255 and swaps entries driven by the key
            // bytes, cycling through the key with i % key.Count.
            var s = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 256), c => (byte) c));
            var j = 0;

            for (var i = 0; i < s.Length; ++i)
            {
                j = (j + s[i] + key[i % key.Count]) & 0xff;
                var temp = s[i];
                s[i] = s[j];
                s[j] = temp;
            }

            return s;
        }
    }

    public static class Hash
    {
        public static byte[] MakeMD5(byte[] data)
        {
            using (var hashProvider = new MD5CryptoServiceProvider())
            {
                return hashProvider.ComputeHash(data);
            }
        }

        /// <summary>
        /// Lowercases the text, encodes it with code page 932, and returns the SHA-1 digest as 40
        /// lowercase hex digits with BitConverter's dashes removed.
        /// </summary>
        public static string MakeSHA1(string text)
        {
            var sTextLower = text.ToLower();

            var arrData = Encoding.GetEncoding(932).GetBytes(sTextLower);

            using (var sha = new SHA1Managed())
            {
                var arrHash = sha.ComputeHash(arrData);

                return BitConverter.ToString(arrHash).ToLower().Replace("-", string.Empty);
            }
        }
    }
}

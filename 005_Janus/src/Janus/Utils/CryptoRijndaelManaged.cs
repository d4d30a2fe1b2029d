using System;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Crestron.SimplSharp.Cryptography;

namespace Janus.Utils
{
    /// <summary>
    /// Static helpers that encrypt a string to bytes and back with RijndaelManaged using a
    /// caller-supplied key and IV, plus a console round-trip demo.
    /// </summary>
    public class CryptoRijndaelManaged
    {
        /// <summary>
        /// encrypt string to byte array
        /// </summary>
        /// <param name="plainText"></param>
        /// <param name="Key"></param>
        /// <param name="IV"></param>
        /// <returns></returns>
        public static byte[] EncryptStringToBytes(string plainText, byte[] Key, byte[] IV)
        {
            // An empty string is rejected the same way as null, so there is no ciphertext for the
            // empty text.
            if (plainText == null || plainText.Length <= 0)
            {
                throw new ArgumentNullException("plainText");
            }
            // The key length must be one RijndaelManaged accepts (16, 24 or 32 bytes); setting Key
            // throws otherwise.
            if (Key == null || Key.Length == 0)
            {
                throw new ArgumentNullException("Key");
            }
            if (IV == null || IV.Length == 0)
            {
                throw new ArgumentNullException("IV");
            }

            byte[] encrypted;

            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                //Settings
                rijAlg.Key = Key;
                // The IV must match the block size, 16 bytes by default.
                rijAlg.IV = IV;

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the writer flushes its buffered text into the crypto stream.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                        // Disposing the writer closes the crypto stream, which writes the final
                        // block; it is flushed here only if it has not been, as a second flush throws.
                        if (!csEncrypt.HasFlushedFinalBlock) csEncrypt.FlushFinalBlock();
                        // ToArray is taken before the crypto stream is disposed and still works on
                        // a closed MemoryStream.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }
            // Return the encrypted bytes from the memory stream
            return encrypted;
        }


        /// <summary>
        /// decrypt byte array to string
        /// </summary>
        /// <param name="cipherText"></param>
        /// <param name="Key"></param>
        /// <param name="IV"></param>
        /// <returns></returns>
        public static string DecryptStringFromBytes(byte[] cipherText, byte[] Key, byte[] IV)
        {
            // Decryption needs the same key and IV that were used to encrypt; a wrong key or
            // corrupt data usually surfaces as a padding exception.
            if (cipherText == null || cipherText.Length == 0)
            {
                throw new ArgumentNullException("cipherText");
            }
            if (Key == null || Key.Length == 0)
            {
                throw new ArgumentNullException("Key");
            }
            if (IV == null || IV.Length == 0)
            {
                throw new ArgumentNullException("IV");
            }

            // Declare the RijndaelManaged object
            // used to decrypt the data.
            // Declare the string used to hold
            // the decrypted text.
            string plaintext = null;

            // Create an RijndaelManaged object
            // with the specified key and IV.
            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                rijAlg.Key = Key;
                rijAlg.IV = IV;

                // Create a decrytor to perform the stream transform.
                ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        // StreamReader detects the encoding, and StreamWriter wrote UTF-8, so text
                        // round-trips unchanged.
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // Read the decrypted bytes from the decrypting stream and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }

                    }
                }

            }

            return plaintext;
        }

        public CryptoRijndaelManaged()
            : base()
        {
        }

        public void Test()
        {
            ConsoleTest();
        }

        public static void PrintLog(string msg)
        {
            CrestronConsole.PrintLine(msg);
        }


        /// <summary>
        /// Generates a random key and IV, encrypts a fixed text and prints the round trip; errors
        /// are printed, not thrown.
        /// </summary>
        public static void ConsoleTest()
        {
            try
            {

                const string plainText = "Here is some data to encrypt!";
                PrintLog("original length " + plainText.Length);

                using (RijndaelManaged rijAlg = new RijndaelManaged())

                {
                    rijAlg.GenerateKey();
                    PrintLog("key length " + rijAlg.Key.Length);


                    // A 32-byte key prints as 44 Base64 characters.
                    string strKey = Convert.ToBase64String(rijAlg.Key);

                    PrintLog("key  " + strKey);
                    PrintLog("key length  " + strKey.Length);


                    rijAlg.GenerateIV();
                    // A 16-byte IV prints as 24 Base64 characters.
                    string strIV = Convert.ToBase64String(rijAlg.IV);
                    PrintLog("IV  " + strIV);
                    PrintLog("IV length  " + strIV.Length);

                    byte[] encrypted = EncryptStringToBytes(plainText, rijAlg.Key, rijAlg.IV);

                    PrintLog("encrypted...");

                    // Declare the string used to hold
                    // the decrypted text.
                    string roundtrip = DecryptStringFromBytes(encrypted, rijAlg.Key, rijAlg.IV);


                    // Display the original data and the decrypted data.


                    PrintLog("Original:    " + plainText);
                    // Ciphertext is binary, so this line shows unreadable characters and is only
                    // for display.
                    PrintLog("Encrypted:    " + System.Text.Encoding.Default.GetString(encrypted, 0, encrypted.Length));
                    PrintLog("Round Trip:  " + roundtrip);
                    PrintLog("Round Trip length:  " + roundtrip.Length);




                }

            }
            catch (Exception e)
            {
                PrintLog("Error:  " + e.Message);
            }
        }

        /// <summary>
        /// Returns a fresh random IV of the default block size, 16 bytes.
        /// </summary>
        public static Byte[] GenerateIV()
        {
            byte[] IV; 
            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                rijAlg.GenerateIV();
                IV = rijAlg.IV;
            }

            return IV;
        }
    }
}

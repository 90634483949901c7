/*
 * Wraps password-based AES encryption of byte arrays and files, certificate-based hybrid file
 * encryption, XML signing and verification, certificate chain checking, and zip packing in one
 * class. Most methods report failures through the cbMessage callback and then rethrow, so a caller
 * gets both a log entry and the original exception. By default that callback appends to an
 * in-memory list that stMessage reads back. GetAlgorithm feeds every password-based routine, so
 * one password always yields one key and IV, and output from EncryptFile can be read back by
 * DecryptFile or DecryptByte. EncryptFileWithCert and DecryptFileWithCert share a 48-byte
 * key-plus-IV layout, and both VerifyXml methods call VerifyPublicCert before checking the
 * signature.
 */
using System;
using System.Collections.Generic;
using System.Deployment.Internal.CodeSigning;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace cryptography
{
    /// <summary>
    /// Holds no key material between calls. The only per-instance state is the message sink and the
    /// canonicalization URI, so each crypto call builds and disposes its own algorithm objects.
    /// </summary>
    public class Cryptography
    {
        /// <summary>
        /// Exclusive XML canonicalization URI, read by all four signing methods as the SignedInfo
        /// canonicalization method. Changing it alters every signature produced, and verifiers must
        /// accept the new value.
        /// </summary>
        public string CanonicalizationString = "http://www.w3.org/2001/10/xml-exc-c14n#";

        /// <summary>
        /// Receives every error and diagnostic line. It is never null after construction, because
        /// SetMessageCallBack falls back to LogMessage.
        /// </summary>
        private Action<string> cbMessage;

        /// <summary>
        /// Created lazily on the first logged message. It stays null until then, and only grows
        /// while the callback is LogMessage.
        /// </summary>
        private List<string> _lstMessage;

        /// <summary>
        /// Message.
        /// </summary>
        public string stMessage
        {
            // Returns an empty string when nothing has been logged. Otherwise it returns all
            // messages joined with a bare "\n", although the messages themselves contain "\r\n"
            // line breaks.
            get { return null == _lstMessage ? string.Empty : string.Join("\n", _lstMessage.ToArray()); }
        }

        /// <summary>
        /// Cryptography.
        /// </summary>
        public Cryptography()
        {
            init();
        }

        /// <summary>
        /// Initialization.
        /// </summary>
        private void init()
        {
            // Routes messages into the internal list until a caller installs its own callback.
            SetMessageCallBack(LogMessage);
        }

        /// <summary>
        /// Log message.
        /// </summary>
        /// <param name="Msg"></param>
        private void LogMessage(string Msg)
        {
            // The first call creates the list, so stMessage can tell "never logged" (null) apart
            // from a populated list.
            if (_lstMessage == null)
            {
                _lstMessage = new List<string>();
            }

            _lstMessage.Add(Msg);
        }

        /// <summary>
        /// Set message callback.
        /// </summary>
        /// <param name="cb"></param>
        public void SetMessageCallBack(Action<string> cb)
        {
            // Passing null restores the internal list logger instead of storing null, so cbMessage
            // calls elsewhere never dereference null. A custom callback replaces the list, and
            // stMessage then reports only what was logged before the switch.
            if (null != cb)
            {
                cbMessage = cb;
            }
            else
            {
                cbMessage = LogMessage;
            }
        }

        /// <summary>
        /// Read All Bytes
        /// </summary>
        /// <param name="infileName"></param>
        /// <returns></returns>
        public byte[] File2Byte(string infileName)
        {
            byte[] fileByte = null;

            try
            {
                // Reads the whole file into memory. Any I/O failure is logged and rethrown, so the
                // method returns a non-null array whenever it returns at all.
                fileByte = File.ReadAllBytes(infileName);
            }
            catch (Exception e)
            {
                fileByte = null;
                cbMessage("[Error] File2Byte has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                throw;
            }

            return fileByte;
        }

        /// <summary>
        /// Write All Bytes
        /// </summary>
        /// <param name="inputByte"></param>
        /// <param name="outFilename"></param>
        /// <returns></returns>
        public bool Byte2File(byte[] inputByte, string outFilename)
        {
            bool blReturnvalue = false;

            try
            {
                // Creates or overwrites the file. The method returns true whenever it returns,
                // because every failure is rethrown after logging.
                File.WriteAllBytes(outFilename, inputByte);
                blReturnvalue = true;
            }
            catch (Exception e)
            {
                blReturnvalue = false;
                cbMessage("[Error] Byte2File has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                throw;
            }

            return blReturnvalue;
        }

        /// <summary>
        /// Derives the AES key and IV from the password with PBKDF2 (Rfc2898DeriveBytes) over a
        /// constant salt, so the same password always produces the same key and IV. The caller owns
        /// the returned instance and disposes it through the using blocks in the encrypt and
        /// decrypt methods.
        /// </summary>
        public SymmetricAlgorithm GetAlgorithm(string password)
        {
            Aes algorithm = null;

            try
            {
                algorithm = Aes.Create();
                // The salt is a fixed UTF-8 string shared by all calls, which keeps encryption and
                // decryption of the same password in step.
                using (Rfc2898DeriveBytes rdb = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes("SALT_PLACEHOLDER")))
                {
                    algorithm.Padding = PaddingMode.ISO10126;
                    // KeySize must be set before Key. Setting KeySize resets the key, so reversing
                    // the order would discard the derived key.
                    algorithm.KeySize = 256;
                    algorithm.Mode = CipherMode.CBC;

                    // The first 32 derived bytes become the 256-bit key.
                    algorithm.Key = rdb.GetBytes(32);
                    // The next 16 bytes continue the same derivation stream, so the IV is distinct
                    // from the key yet fixed per password.
                    algorithm.IV = rdb.GetBytes(16);
                }
            }
            catch (Exception e)
            {
                cbMessage("[Error] GetAlgorithm has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                throw;
            }

            return algorithm;
        }

        /// <summary>
        /// Byte数组方式加密
        /// </summary>
        /// <param name="plaintext"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public byte[] EncryptByte(byte[] plaintext, string key)
        {

            byte[] outByteBuffer = null;

            try
            {
                // A null plaintext skips all work and returns null. An empty array still yields
                // one 16-byte padding block.
                if (null != plaintext)
                {
                    // ISO10126 padding always adds 1 to 16 bytes. For example, 20 plaintext bytes
                    // become 32 ciphertext bytes, and 32 bytes become 48.
                    using (SymmetricAlgorithm algorithm = GetAlgorithm(key))
                    {
                        using (ICryptoTransform transform = algorithm.CreateEncryptor())
                        {
                            MemoryStream ms = new MemoryStream();

                            using (CryptoStream stream =
                                new CryptoStream(ms, transform, CryptoStreamMode.Write))
                            {
                                stream.Write(plaintext, 0, plaintext.Length);
                                // Forces the final padded block into ms before it is read. Without
                                // this, the last partial block would be missing from the output.
                                stream.FlushFinalBlock();
                                // ToArray is taken inside the CryptoStream using, after the final
                                // block is flushed and before the stream is disposed.
                                outByteBuffer = ms.ToArray();
                            }
                        }
                    }
                }
            }
            catch (CryptographicException CryptographicExceptionErr)
            {
                cbMessage("[Error] EncryptByte has an CryptographicException.\r\n" + CryptographicExceptionErr.Message + "\r\n" + CryptographicExceptionErr.StackTrace);
                // The result is cleared only for consistency, because the exception is rethrown
                // and the caller never sees the value.
                outByteBuffer = null;
                throw;
            }
            catch (Exception e)
            {
                cbMessage("[Error] EncryptByte has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                outByteBuffer = null;
                throw;
            }

            return outByteBuffer;
        }

        /// <summary>
        /// Byte数组方式解密
        /// </summary>
        /// <param name="ciphertext"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public byte[] DecryptByte(byte[] ciphertext, string key)
        {
            byte[] outByteBuffer = null;


            try
            {
                // A null ciphertext returns null without deriving a key.
                if (null != ciphertext)
                {
                    using (SymmetricAlgorithm algorithm = GetAlgorithm(key))
                    {
                        using (ICryptoTransform transform = algorithm.CreateDecryptor())
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // Decrypts by reading the ciphertext through a read-mode
                                // CryptoStream. Padding is removed when the stream reaches the
                                // end.
                                using (CryptoStream stream =
                                    new CryptoStream(new MemoryStream(ciphertext), transform, CryptoStreamMode.Read))
                                {
                                    // CopyTo drains the whole decrypted stream. A bad final block
                                    // surfaces here as a CryptographicException, which is logged
                                    // and rethrown.
                                    stream.CopyTo(ms);
                                    outByteBuffer = ms.ToArray();
                                }
                            }
                        }
                    }
                }
            }
            catch (CryptographicException CryptographicExceptionErr)
            {
                cbMessage("[Error] DecryptByte has an CryptographicException.\r\n" + CryptographicExceptionErr.Message + "\r\n" + CryptographicExceptionErr.StackTrace);
                outByteBuffer = null;
                throw;
            }
            catch (Exception e)
            {
                cbMessage("[Error] DecryptByte has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                outByteBuffer = null;
                throw;
            }

            return outByteBuffer;
        }

        /// <summary>
        /// 文件方式加密
        /// 返回:
        ///     true/false
        ///     true: 成功
        ///     false: 失败
        /// description:
        ///使用一个密码匙加密
        ///1）将明文读到FileStream中
        ///2）将AES加密算法装入CryptoStream
        ///3）将密文通过FileStream写入
        /// </summary>
        /// <param name="inDatafileName"></param>
        /// <param name="outDatafileName"></param>
        public bool EncryptFile(string inDatafileName, string outDatafileName, string stKey)
        {
            // Uses the same password-derived key, IV and ISO10126 padding as EncryptByte. The
            // output file is therefore raw ciphertext with no header.
            bool isEncrypted = false;

            try
            {
                using (SymmetricAlgorithm algorithm = GetAlgorithm(stKey))
                {
                    ICryptoTransform transform = algorithm.CreateEncryptor();

                    // The output file is created, truncating any existing content, before the
                    // input is opened. A missing input file therefore still leaves an output file
                    // behind.
                    using (CryptoStream encStream=new CryptoStream(new FileStream(outDatafileName, FileMode.Create, FileAccess.Write), transform, CryptoStreamMode.Write))
                    {
                        using (FileStream fin = new FileStream(inDatafileName, FileMode.Open, FileAccess.Read))
                        {
                            // The whole input is buffered in memory at its file length, so memory
                            // use grows with file size.
                            byte[] buffer=new byte[fin.Length];
                            fin.Read(buffer, 0, buffer.Length);
                            encStream.Write(buffer,0,buffer.Length);

                            // The final block is flushed when the CryptoStream is disposed on
                            // leaving the outer using, which also closes the output FileStream.
                            isEncrypted = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                cbMessage("[Error] EncryptFile has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                isEncrypted = false;
                throw;
            }

            return isEncrypted;
        }


        /// <summary>
        ///  Function: DecryptFile(String, String, String)
        ///  Description:
        ///1）读取密匙
        ///2）从Crypto数据流读取解码byte，把他们写进解密文件
        ///(1)使用一个密匙解密
        ///如：DecryptFile(@"C:\encrypt.txt",@"c:\decrypt.txt", key)
        /// </summary>
        /// <param name="inDataFile"></param>
        /// <param name="outDataFile"></param>
        public bool DecryptFile(string inDataFile, string outDataFile, string stKey)
        {
            // Mirror of EncryptFile. It derives the same key and IV from stKey and streams the
            // input through a decryptor, so the whole file is never loaded.
            bool reVal = false;

            try
            {
                using (SymmetricAlgorithm algorithm = GetAlgorithm(stKey))
                {
                    using (FileStream fin = new FileStream(inDataFile, FileMode.Open, FileAccess.Read))
                    {
                        using (FileStream fout = new FileStream(outDataFile, FileMode.Create, FileAccess.Write))
                        {
                                using (ICryptoTransform transform = algorithm.CreateDecryptor())
                                {   
                                    // The read-mode CryptoStream wraps fin, and disposing it also
                                    // disposes fin.
                                    using (CryptoStream decStream = new CryptoStream(fin, transform, CryptoStreamMode.Read))
                                    {
                                        // Copies in chunks until end of stream and strips the
                                        // padding at the end. Failures leave a partial or empty
                                        // output file, because it was already created.
                                        decStream.CopyTo(fout);
                                        reVal = true;
                                    }
                                }
                            
                        }
                    }
                }
            }
            catch (Exception e)
            {
                cbMessage("[Error] DecryptFile has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                reVal = false;
                throw;
            }

            return reVal;
        }

        /// <summary>
        /// 使用证书方式加密文件,rsa+AES
        /// </summary>
        /// <param name="inDatafileName"></param>
        /// <param name="outDatafileName"></param>
        /// <param name="certPublicKey"></param>
        public bool EncryptFileWithCert(string inDatafileName, string outDatafileName, string outKeyFileName, X509Certificate2 certPublicKey)
        {
            // Returns true or throws. The data file holds AES-256-CBC/PKCS7 ciphertext, and the
            // key file holds the RSA-encrypted 48-byte key-plus-IV block.
            bool reVal = false;
            FileStream fin = null;

            try
            {
                // Layout shared with DecryptFileWithCert: bytes 0 to 31 hold the AES key and bytes
                // 32 to 47 hold the IV.
                byte[] aesKey = new byte[48];

                byte[] encryptedKey;
                // AesManaged generates a random key and IV. Setting KeySize to 256 below replaces
                // the key with a fresh random 256-bit one, so every call uses a new key.
                using (AesManaged algorithm = new AesManaged())
                {
                    algorithm.Mode = CipherMode.CBC;
                    algorithm.KeySize = 256;
                    algorithm.Padding = PaddingMode.PKCS7;

                    ICryptoTransform encryptor = algorithm.CreateEncryptor();

                    // Encrypts the whole input, buffered in memory, into the data file. The using
                    // block completes the final block before Key and IV are copied out.
                    using (CryptoStream cryptoStream = new CryptoStream(new FileStream(outDatafileName, FileMode.Create, FileAccess.Write), encryptor, CryptoStreamMode.Write))
                    {
                        using (fin = new FileStream(inDatafileName, FileMode.Open, FileAccess.Read))
                        {
                            byte[] buffer = new byte[fin.Length];
                            fin.Read(buffer, 0, buffer.Length);
                            cryptoStream.Write(buffer, 0, buffer.Length);
                        }
                    }

                    // The key is copied after encryption, but it is the same key that the
                    // encryptor captured when it was created.
                    algorithm.Key.CopyTo(aesKey, 0);
                    // The IV lands at offset 32, directly after the 32-byte key, to fill the
                    // 48-byte block.
                    algorithm.IV.CopyTo(aesKey, 32);
                }

                // Encrypt the AESkey with X509,PublicKey
                encryptedKey = ((RSACryptoServiceProvider)(certPublicKey.PublicKey.Key)).Encrypt(aesKey, false);

                // Writes the RSA-encrypted key block, which the previous statement produced with
                // PKCS#1 v1.5 padding (fOAEP false). The cast to RSACryptoServiceProvider throws
                // if the certificate's key is another RSA implementation.
                using (FileStream enKeyStream = new FileStream(outKeyFileName, FileMode.Create, FileAccess.Write))
                {
                    enKeyStream.Write(encryptedKey, 0, encryptedKey.Length);
                    enKeyStream.Flush();
                    reVal = true;
                }
            }
            catch (Exception e)
            {
                cbMessage("[Error] EncryptFileWithCert has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                reVal = false;
                throw;
            }

            return reVal;
        }

        /// <summary>
        /// 使用证书方式解密文件，rsa+AES
        /// </summary>
        /// <param name="inDataFile"></param>
        /// <param name="inKeyFile"></param>
        /// <param name="outDataFile"></param>
        /// <param name="certPrivateKey"></param>
        public bool DecryptFileWithCert(string inDataFile, string inKeyFile, string outDataFile, X509Certificate2 certPrivateKey)
        {
            bool reVal = false;

            FileStream fin = null;

            try
            {
                byte[] encryptedAesKey = null;
                byte[] aesKey = null;
                // read Key file
                using (fin = new FileStream(inKeyFile, FileMode.Open, FileAccess.Read))
                {
                    // Reads the whole key file. It must be exactly the RSA ciphertext written by
                    // EncryptFileWithCert for the private key to decrypt it.
                    encryptedAesKey = new byte[fin.Length];
                    fin.Read(encryptedAesKey, 0, encryptedAesKey.Length);

                    // Decrypt
                    aesKey = ((RSACryptoServiceProvider)certPrivateKey.PrivateKey).Decrypt(encryptedAesKey, false);
                }

                // A wrong-length block is not thrown. It is logged, and the method returns false
                // without creating the output file.
                if (48 == aesKey.Length)
                {
                    //Split AES Key
                    byte[] AesKey = new byte[32];
                    // The split mirrors the packing in EncryptFileWithCert: bytes 0 to 31 become
                    // the key and bytes 32 to 47 become the IV.
                    byte[] AesIV = new byte[16];
                    Buffer.BlockCopy(aesKey, 0, AesKey, 0, 32);
                    Buffer.BlockCopy(aesKey, 32, AesIV, 0, 16);

                    // decrypt file with aesKey
                    using (AesManaged aesAlg = new AesManaged())
                    {
                        // A 32-byte key selects AES-256. AesManaged defaults to CBC and PKCS7,
                        // which match the settings used when encrypting.
                        aesAlg.Key = AesKey;
                        aesAlg.IV = AesIV;

                        using (fin = new FileStream(inDataFile, FileMode.Open, FileAccess.Read)) //方式降低内存压力
                        {
                            using (FileStream fout = new FileStream(outDataFile, FileMode.Create, FileAccess.Write))
                            {
                                // Key and IV are passed explicitly, but they are the same values
                                // just assigned.
                                using (ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV))
                                {
                                    using (CryptoStream decStream = new CryptoStream(fin, decryptor, CryptoStreamMode.Read))
                                    {
                                        // Streams the decrypted data to the output file, so large
                                        // files are not held in memory.
                                        decStream.CopyTo(fout);
                                        reVal = true;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    cbMessage("[Error] DecryptFileWithCert aesKey Length is not equal to 48.");
                    reVal = false;
                }
            }
            catch (Exception e)
            {
                cbMessage("[Error] DecryptFileWithCert has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                reVal = false;
                throw;
            }

            return reVal;
        }

        /// <summary>
        /// XML签名功能
        /// 输入：xmlFilePath, signingCertificate
        /// 附言：通过XMLFILE把XML数据传入进来。
        /// 先尝试 rsa-sha1 签名，失败时使用 rsa-sha256 签名
        /// 返回：字符串，xml签名后的数据
        /// </summary>
        /// <param name="xmlFilePath">The path of the xml file to be signed</param>
        /// <param name="signingCertificate">Certificate that will be used to sign xml document</param>
        /// <returns>A string representation of a signed xml document</returns>
        public string SignDocument_file(string xmlFilePath, X509Certificate2 signingCertificate)
        {
            // Tries SignDocument1_file (RSA-SHA1 signature, SHA-256 digest) first and falls back
            // to SignDocument256_file only if the first yields nothing. The result is the
            // Signature element's XML.
            string signedXml = string.Empty;
            Exception exceDoc256_file = null;

            try
            {
                if (string.IsNullOrEmpty(signedXml))
                {
                    // Any exception is captured rather than thrown, so the SHA-256 attempt still
                    // runs.
                    signedXml = SignDocument1_file(xmlFilePath, signingCertificate);
                }
            }
            catch (Exception e)
            {
                exceDoc256_file = e;
            }
            
            try
            {
                if (string.IsNullOrEmpty(signedXml))
                {
                    // Runs only when the SHA1 attempt produced an empty result, which in practice
                    // means it threw.
                    signedXml = SignDocument256_file(xmlFilePath, signingCertificate);
                }
            }
            catch (Exception e)
            {
                // Overwrites the earlier exception, so when both attempts fail the caller sees the
                // SHA-256 failure.
                exceDoc256_file = e;
            }
            
            if (string.IsNullOrEmpty(signedXml))
            {
                // Reached only when neither attempt produced output. The stored exception is
                // rethrown to the caller.
                throw exceDoc256_file;
            }

            return signedXml;
        }

        /// <summary>
        /// XML签名功能
        /// 输入：xmlContent, signingCertificate
        /// XMLstring的引数在使用前应进行编码转换，向utf-8转换
        /// 先尝试 rsa-sha1 签名，失败时使用 rsa-sha256 签名
        /// 返回：字符串，xml签名后的数据
        /// </summary>
        /// <param name="xmlContent">String variable that contains the xml to be signed</param>
        /// <param name="signingCertificate">Certificate that will be used to sign xml document</param>
        /// <returns>A string representation of a signed xml document</returns>
        public string SignDocument(string xmlContent, X509Certificate2 signingCertificate)
        {
            // Same SHA1-then-SHA256 fallback as SignDocument_file, but it takes the XML as a
            // string.
            string signedXml = string.Empty;
            Exception exceDoc256 = null;

            try
            {
                if (string.IsNullOrEmpty(signedXml))
                {
                    signedXml = SignDocument1(xmlContent, signingCertificate);
                }
            }
            catch (Exception e)
            {
                exceDoc256 = e;
            }
            
            try
            {
                if (string.IsNullOrEmpty(signedXml))
                {
                    signedXml = SignDocument256(xmlContent, signingCertificate);
                }
            }
            catch (Exception e)
            {
                exceDoc256 = e;
            }
            
            if (string.IsNullOrEmpty(signedXml))
            {
                throw exceDoc256;
            }

            return signedXml;
        }

        /// <summary>
        /// XML签名功能 (SHA1)
        /// 输入：xmlFilePath, signingCertificate
        /// 附言：通过XMLFILE把XML数据传入进来。
        /// digest算法 sha256
        /// 签名算法  SHA1--rsa-sha1
        /// 签名用的私钥
        /// 返回：字符串，xml签名后的数据
        /// </summary>
        /// <param name="xmlFilePath">String variable that contains the xml.xml file to be signed</param>
        /// <param name="signingCertificate">Certificate that will be used to sign xml document</param>
        /// <returns>A string representation of a signed xml document</returns>
        public string SignDocument1_file(string xmlFilePath, X509Certificate2 signingCertificate)
        {
            // Produces an enveloping signature. The loaded document's root is wrapped in an Object
            // with Id "message", and the returned string is the whole Signature element with the
            // data embedded.
            string SignedXml = String.Empty;
            String cm = CanonicalizationString;
            // SignedInfo declares an RSA-SHA1 signature, while the reference digest below is
            // SHA-256.
            String sm = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
            String dm = "http://www.w3.org/2001/04/xmlenc#sha256";
            // Points the reference at the Object created below by its Id "message".
            String uri = "#message";

            try
            {
                XmlDocument x = new XmlDocument();
                // Whitespace is kept so that the canonicalized bytes, and thus the digest, match
                // what a verifier loading the same text computes.
                x.PreserveWhitespace = true;
                x.Load(xmlFilePath);

                // 生成一个带签名的XML对象
                SignedXml signedXml = new SignedXml(x);
                //配置需要对XML进行签名用的Private key (证书的)
                signedXml.SigningKey = signingCertificate.PrivateKey;
                // Embeds the certificate in KeyInfo, so the signature carries the signer's
                // certificate.
                signedXml.KeyInfo = new KeyInfo();
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(signingCertificate));

                signedXml.SignedInfo.CanonicalizationMethod = cm;
                signedXml.SignedInfo.SignatureMethod = sm;

                // The exclusive canonicalization transform is applied to the referenced Object
                // first.
                XmlDsigExcC14NTransform t = new XmlDsigExcC14NTransform();
                // Wraps the document element as the signed Object. It is embedded inside the
                // Signature rather than signed in place.
                DataObject dataObject = new DataObject("message", "", "", x.DocumentElement);
                signedXml.AddObject(dataObject);

                Reference reference = new Reference();
                reference.Uri = uri;
                reference.AddTransform(t);
                // An inclusive canonicalization transform follows the exclusive one, and verifiers
                // replay both in this order.
                reference.AddTransform(new XmlDsigC14NTransform());
                reference.DigestMethod = dm;
                signedXml.AddReference(reference);
                // Computes the digest of the "#message" Object and then the RSA signature over
                // SignedInfo. It throws if the certificate has no usable private key.
                signedXml.ComputeSignature();

                // Returns only the Signature element, which contains the Object with the original
                // content.
                SignedXml = signedXml.GetXml().OuterXml;
            }
            catch (Exception e)
            {
                cbMessage("[Error] SignDocument has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                SignedXml = string.Empty;
                throw;
            }

            return SignedXml;
        }

        /// <summary>
        /// XML签名功能 (SHA1)
        /// 输入：xmlContent, signingCertificate
        /// XMLstring的引数在使用前应进行编码转换，向utf-8转换
        /// digest算法 sha256
        /// 签名算法  SHA1--rsa-sha1
        /// 签名用的私钥
        /// 返回：字符串，xml签名后的数据
        /// </summary>
        /// <param name="xmlContent">String variable that contains the xml.xml  to be signed</param>
        /// <param name="signingCertificate">Certificate that will be used to sign xml document</param>
        /// <returns>A string representation of a signed xml document</returns>
        public string SignDocument1(string xmlContent, X509Certificate2 signingCertificate)
        {
            // Identical to SignDocument1_file except that the XML comes from a string through
            // LoadXml.
            string SignedXml = String.Empty;
            String cm = CanonicalizationString;
            String sm = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
            String dm = "http://www.w3.org/2001/04/xmlenc#sha256";
            String uri = "#message";

            try
            {
                XmlDocument x = new XmlDocument();
                x.PreserveWhitespace = true;
                x.LoadXml(xmlContent);

                // 生成一个带签名的XML对象
                SignedXml signedXml = new SignedXml(x);
                //配置需要对XML进行签名用的Private key (证书的)
                signedXml.SigningKey = signingCertificate.PrivateKey;
                signedXml.KeyInfo = new KeyInfo();
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(signingCertificate));

                signedXml.SignedInfo.CanonicalizationMethod = cm;
                signedXml.SignedInfo.SignatureMethod = sm;

                XmlDsigExcC14NTransform t = new XmlDsigExcC14NTransform();
                DataObject dataObject = new DataObject("message", "", "", x.DocumentElement);
                signedXml.AddObject(dataObject);

                Reference reference = new Reference();
                reference.Uri = uri;
                reference.AddTransform(t);
                reference.AddTransform(new XmlDsigC14NTransform());
                reference.DigestMethod = dm;
                signedXml.AddReference(reference);
                signedXml.ComputeSignature();

                SignedXml = signedXml.GetXml().OuterXml;
            }
            catch (Exception e)
            {
                cbMessage("[Error] SignDocument has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                SignedXml = string.Empty;
                throw;
            }

            return SignedXml;
        }

        /// <summary>
        /// 签名功能(SHA256) (推荐使用)
        /// </summary>
        /// <param name="xmlFilePath">String variable that contains the xml.xml file to be signed</param>
        /// <param name="cert">Certificate that will be used to sign xml document</param>
        /// <returns>A string representation of a signed xml document</returns>
        public string SignDocument256_file(string xmlFilePath, X509Certificate2 cert)
        {
            // Same enveloping layout as the SHA1 variant, but SignedInfo declares RSA-SHA256.
            string SignedXml = String.Empty;
            String cm = CanonicalizationString;
            String sm = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            String dm = "http://www.w3.org/2001/04/xmlenc#sha256";
            String uri = "#message";

            try
            {
                // Registers the signature description under the RSA-SHA256 URI, so SignedXml can
                // resolve that SignatureMethod. It runs on every call.
                CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription),
                                            "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");

                XmlDocument x = new XmlDocument();
                x.PreserveWhitespace = true;


                // Loads through an XmlReader with default settings rather than directly from the
                // path.
                using (XmlReader srXml = XmlReader.Create(xmlFilePath))
                {
                    x.Load(srXml);
                }

                SignedXml signedXml = new SignedXml(x);

                // Copies the certificate's private key into a new RSACryptoServiceProvider created
                // with CspParameters(24), and that copy signs. ToXmlString(true) exports private
                // parameters, so the key must be exportable.
                RSACryptoServiceProvider key = new RSACryptoServiceProvider(new CspParameters(24));

                //Import the key from the certificate
                key.FromXmlString(cert.PrivateKey.ToXmlString(true));

                //use the private key to sign the document      
                signedXml.SigningKey = key;
                // The certificate added to KeyInfo is the original one, while the signing key is
                // the copied provider.
                signedXml.KeyInfo = new KeyInfo();
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert));

                signedXml.SignedInfo.CanonicalizationMethod = cm;
                signedXml.SignedInfo.SignatureMethod = sm;

                XmlDsigExcC14NTransform t = new XmlDsigExcC14NTransform();
                DataObject dataObject = new DataObject("message", "", "", x.DocumentElement);
                signedXml.AddObject(dataObject);

                Reference reference = new Reference();
                reference.Uri = uri;
                reference.AddTransform(t);
                reference.AddTransform(new XmlDsigC14NTransform());
                reference.DigestMethod = dm;

                signedXml.AddReference(reference);
                signedXml.ComputeSignature();

                SignedXml = signedXml.GetXml().OuterXml;
            }
            catch (Exception e)
            {
                cbMessage("[Error] SignDocument has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                SignedXml = string.Empty;
                throw;
            }

            return SignedXml;
        }

        /// <summary>
        /// 符合安全标准的签名功能(SHA256)
        /// </summary>
        /// <param name="xmlContent">String variable that contains the xml.xml  to be signed</param>
        /// <param name="cert">Certificate that will be used to sign xml document</param>
        /// <returns>A string representation of a signed xml document</returns>
        public string SignDocument256(string xmlContent, X509Certificate2 cert)
        {
            // String-input twin of SignDocument256_file, with the same key copy and enveloping
            // Object.
            string SignedXml = String.Empty;
            String cm = CanonicalizationString;
            String sm = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            String dm = "http://www.w3.org/2001/04/xmlenc#sha256";
            String uri = "#message";

            try
            {
                CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription),
                                            "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");

                XmlDocument x = new XmlDocument();

                x.PreserveWhitespace = true;
                x.LoadXml(xmlContent);

                SignedXml signedXml = new SignedXml(x);

                // Get the RSA key from the certificate
                RSACryptoServiceProvider key = new RSACryptoServiceProvider(new CspParameters(24));

                //Import the key from the certificate
                key.FromXmlString(cert.PrivateKey.ToXmlString(true));

                //use the private key to sign the document      
                signedXml.SigningKey = key;
                signedXml.KeyInfo = new KeyInfo();
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert));

                signedXml.SignedInfo.CanonicalizationMethod = cm;
                signedXml.SignedInfo.SignatureMethod = sm;

                XmlDsigExcC14NTransform t = new XmlDsigExcC14NTransform();
                DataObject dataObject = new DataObject("message", "", "", x.DocumentElement);
                signedXml.AddObject(dataObject);

                Reference reference = new Reference();
                reference.Uri = uri;
                reference.AddTransform(t);
                reference.AddTransform(new XmlDsigC14NTransform());
                reference.DigestMethod = dm;

                signedXml.AddReference(reference);
                signedXml.ComputeSignature();

                SignedXml = signedXml.GetXml().OuterXml;
            }
            catch (Exception e)
            {
                cbMessage("[Error] SignDocument has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                SignedXml = string.Empty;
                throw;
            }

            return SignedXml;
        }



        /// <summary>
        /// 验签操作
        /// 输入：
        ///  xml signature
        ///  cert (public)
        /// </summary>
        /// <param name="xmlFilePath">The path of signed xml file</param>
        /// <param name="cert">Certificate that will be used to verify signed xml document</param>
        /// <returns>bool</returns>
        public bool VerifyXmlFile(String xmlFilePath, X509Certificate2 cert)
        {
            // Verifies a document holding exactly one Signature element, after checking the
            // certificate with VerifyPublicCert. It returns the CheckSignature result, and every
            // error is logged and rethrown.
            bool reVal = false;

            try
            {
                XmlDocument xmlDoc = new XmlDocument();

                xmlDoc.PreserveWhitespace = true;

                xmlDoc.Load(xmlFilePath);
                // Registers the RSA-SHA256 description so that signatures made by the
                // SignDocument256 methods can be checked.
                CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");

                SignedXml signedXml = new SignedXml(xmlDoc);


                // Matches by qualified name, so only elements named exactly "Signature" with no
                // prefix are counted.
                XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Signature");

                // Zero signatures throw immediately.
                if (0 >= nodeList.Count)
                {
                    throw new CryptographicException("Verification failed: No Signature was found in the document.");
                }

                // Two or more signatures also throw, so the signature checked is always the only
                // one.
                if (2 <= nodeList.Count)
                {
                    throw new CryptographicException("Verification failed: More that one signature was found for the document.");
                }

                // Chain validation can take several attempts, each with a one-minute URL retrieval
                // timeout, before the signature itself is checked.
                VerifyPublicCertType verifyPublic = this.VerifyPublicCert(cert);

                // TimeOut means the chain retries were exhausted. It is only logged here, so the
                // fallback result from cert.Verify decides whether verification continues.
                if (VerifyPublicCertType.TimeOut == (verifyPublic & VerifyPublicCertType.TimeOut))
                {
                    cbMessage("[Error] VerifyXml timeout.");
                }

                // Any Failure bit throws before the signature is checked. For example, a result of
                // 6 (TimeOut|Failure) throws, while 5 (TimeOut|Success) continues.
                if (VerifyPublicCertType.Failure == (verifyPublic & VerifyPublicCertType.Failure))
                {
                    throw new CryptographicException("Cert expired.");
                }

                // load signature
                signedXml.LoadXml((XmlElement)nodeList[0]);

                // Check the signature and return the result.
                reVal = signedXml.CheckSignature(cert.PublicKey.Key);
            }
            catch (Exception e)
            {
                // A false CheckSignature result is returned normally. Only exceptions reach this
                // block.
                cbMessage("[Error] VerifyXml has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                reVal = false;
                throw;
            }

            return reVal;
        }

        /// <summary>
        /// 验签操作
        /// 输入：
        ///  xml signature
        ///  cert (public)
        /// </summary>
        /// <param name="xmlContent">String variable that contains the signed xml</param>
        /// <param name="cert">Certificate that will be used to verify signed xml document</param>
        /// <returns>bool</returns>
        public bool VerifyXml(String xmlContent, X509Certificate2 cert)
        {
            bool reVal = false;

            try
            {
                // Same checks as VerifyXmlFile, but the signed XML comes from a string.
                XmlDocument xmlDoc = new XmlDocument();

                xmlDoc.PreserveWhitespace = true;

                xmlDoc.LoadXml(xmlContent);
                CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");

                SignedXml signedXml = new SignedXml(xmlDoc);


                XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Signature");

                if (0 >= nodeList.Count)
                {
                    throw new CryptographicException("Verification failed: No Signature was found in the document.");
                }

                if (2 <= nodeList.Count)
                {
                    throw new CryptographicException("Verification failed: More that one signature was found for the document.");
                }

                VerifyPublicCertType verifyPublic = this.VerifyPublicCert(cert);

                if (VerifyPublicCertType.TimeOut == (verifyPublic & VerifyPublicCertType.TimeOut))
                {
                    cbMessage("[Error] VerifyXml timeout.");
                }

                if (VerifyPublicCertType.Failure == (verifyPublic & VerifyPublicCertType.Failure))
                {
                    throw new CryptographicException("Cert expired.");
                }

                // load signature
                signedXml.LoadXml((XmlElement)nodeList[0]);

                // Check the signature and return the result.
                reVal = signedXml.CheckSignature(cert.PublicKey.Key);
            }
            catch (Exception e)
            {
                cbMessage("[Error] VerifyXml has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                reVal = false;
                throw;
            }

            return reVal;
        }

        /// <summary>
        /// 公钥证书有效性验证
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public VerifyPublicCertType VerifyPublicCert(X509Certificate2 cert, int iRetryTimes = 3)
        {
            // Builds the certificate chain with online revocation checking of every element,
            // retrying on failure, and never throws. The result is a flag combination of Success
            // or Failure, plus TimeOut when the retries ran out.
            VerifyPublicCertType verifyPublic = VerifyPublicCertType.None;
            bool reVal = false;

            // A negative count becomes 3. Zero is left as is, which skips chain building and goes
            // straight to the cert.Verify fallback.
            if (0 > iRetryTimes)
            {
                iRetryTimes = 3;
            }

            // One chain object is reused across attempts, with its policy reset at the start of
            // each attempt.
            X509Chain chain = new X509Chain();

            while (0 < iRetryTimes)
            {
                try
                {
                    // Revocation is checked for the whole chain, including the root.
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    // Each online fetch of revocation data may wait up to one minute.
                    chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0);
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

                    // Success ends the loop with the retry count still positive, so no TimeOut
                    // flag is set.
                    reVal = chain.Build(cert);
                    if (!reVal)
                    {
                        //输出证书链
                        foreach (X509ChainElement element in chain.ChainElements)
                        {
                            foreach (X509ChainStatus status in element.ChainElementStatus)
                            {
                                cbMessage("Verify Signature Cert Error: " + status.StatusInformation);
                            }
                        }

                        // Each failed build logs every status of every chain element and uses up
                        // one attempt.
                        iRetryTimes--;
                    }
                    else
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    cbMessage("Exception: " + ex.Message + "\r\n" + ex.StackTrace);
                    // Exceptions also use up an attempt rather than escaping.
                    iRetryTimes--;
                }
            }

            // Three failed attempts bring the count from 3 to 0. The method then marks TimeOut and
            // replaces the result with cert.Verify().
            if (0 == iRetryTimes)
            {
                verifyPublic |= VerifyPublicCertType.TimeOut;
                reVal = cert.Verify();
            }

            // Exactly one of Success or Failure is always set, in addition to any TimeOut bit.
            if (reVal)
            {
                verifyPublic |= VerifyPublicCertType.Success;
            }
            else
            {
                verifyPublic |= VerifyPublicCertType.Failure;
            }

            return verifyPublic;
        }

        /// <summary>
        /// 多文件打包压缩
        /// </summary>
        /// <param name="outZipFile">out Zip file</param>
        /// <param name="fileNames">file paths</param>
        /// <returns>bool</returns>
        public bool ZipFiles(string outZipFile, params string[] fileNames)
        {
            // Returns true or throws. With no file names it writes an empty archive and still
            // returns true.
            bool reVal = false;

            try
            {
                // The output FileStream is owned by the archive and closed when the archive is
                // disposed, which also writes the zip directory.
                using (var archive = new ZipArchive(new FileStream(outZipFile, FileMode.Create), ZipArchiveMode.Create))
                {
                    foreach (var fileToCompress in fileNames)
                    {
                        // Entries are named by file name only, with directories dropped, so the
                        // archive is flat.
                        archive.CreateEntryFromFile(fileToCompress, Path.GetFileName(fileToCompress));
                    }
                    reVal = true;
                }
            }
            catch (Exception e)
            {
                cbMessage("[Error] ZipFiles has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                reVal = false;
                throw;
            }

            return reVal;
        }

        /// <summary>
        /// 文件解压
        /// </summary>
        /// <param name="zipFile">Zip file</param>
        /// <param name="extractPath">extract path</param>
        /// <returns></returns>
        public bool ExtraZip(string zipFile, string extractPath)
        {
            // Extracts every entry under extractPath, or the current directory when it is empty.
            // It returns true only if the archive had at least one entry, so an empty archive
            // returns false.
            bool reVal = false;

            try
            {
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(extractPath) ? Directory.GetCurrentDirectory() : extractPath);
                // The trailing separator makes the prefix test below match whole directory names.
                // For a base of C:\out, C:\out2\a.txt does not start with C:\out\, so it is
                // rejected.
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    basePath += Path.DirectorySeparatorChar;
                }

                using (ZipArchive archive = ZipFile.OpenRead(zipFile))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Resolves ".." and similar segments, so the check below tests the final
                        // location.
                        string destinationPath = Path.GetFullPath(Path.Combine(basePath, entry.FullName));
                        // Any entry resolving outside the base path aborts the whole extraction
                        // with an IOException. Files already extracted remain.
                        if (!destinationPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException("Zip entry is outside the extract path: " + entry.FullName);
                        }

                        // Creates the entry's parent folders, which also covers directory entries.
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                        // An empty Name marks a directory entry, which needs no file to be
                        // written.
                        if (!string.IsNullOrEmpty(entry.Name))
                        {
                            // Does not overwrite, so an existing file at the destination makes
                            // this throw.
                            entry.ExtractToFile(destinationPath);
                        }

                        reVal = true;
                    }
                }

            }
            catch (Exception e)
            {
                cbMessage("[Error] ExtraZip has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                reVal = false;
                throw;
            }

            return reVal;
        }

        /// <summary>
        /// Get Cert From pfx Byte[] by password
        /// </summary>
        /// <param name="pfx">Byte[]</param>
        /// <param name="password">string</param>
        /// <returns>X509Certificate2</returns>
        public X509Certificate2 PfxByte2Cert(byte[] pfx, string password)
        {
            // Returns null when pfx is null or the password is null or empty, so a PFX without a
            // password cannot be loaded here.
            X509Certificate2 x509cert = null;

            try
            {
                if ((null != pfx) && (!string.IsNullOrEmpty(password)))
                {
                    x509cert = new X509Certificate2(pfx, password);
                }
            }
            catch (Exception e)
            {
                cbMessage("[Error] PfxByte2Cert has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                x509cert = null;
                throw;
            }

            return x509cert;
        }

        /// <summary>
        /// Get Cert From cer Byte[]
        /// </summary>
        /// <param name="cer"></param>
        /// <returns>X509Certificate2</returns>
        public X509Certificate2 CerByte2Cert(byte[] cer)
        {
            // Returns null for a null array. Malformed data throws after being logged.
            X509Certificate2 x509cert = null;

            try
            {
                if (null != cer)
                {
                    x509cert = new X509Certificate2(cer);
                }
            }
            catch (Exception e)
            {
                cbMessage("[Error] CerByte2Cert has an Exception.\r\n" + e.Message + "\r\n" + e.StackTrace);
                x509cert = null;
                throw;
            }

            return x509cert;
        }


        /// <summary>
        /// VerifyPublicCertType
        /// </summary>
        public enum VerifyPublicCertType
        {
            /// <summary>
            /// None is only the starting value. VerifyPublicCert always returns at least Success or
            /// Failure.
            /// </summary>
            None = 0,
            /// <summary>
            /// The values are powers of two so that they combine with |. For example,
            /// TimeOut|Success is 5.
            /// </summary>
            Success = 1,
            Failure = 2,
            TimeOut = 4,
        }
    }
}

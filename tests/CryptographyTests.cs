/*
 * Checks Cryptography through xUnit facts, each on a new instance of this class. The constructor
 * makes a unique temp folder and adds signer.cer to the current user's Root store; Dispose takes
 * the certificate out again and deletes the folder. Tests write their inputs under that folder
 * through Write and In, read fixtures through DataPath, and check both return values and the text
 * left in stMessage after a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Xunit;

namespace cryptography.Tests
{
    /// <summary>
    /// The jobs of Cryptography, as a calling program uses them. signer.cer is trusted while a test runs; untrusted.cer never is.
    /// </summary>
    public class CryptographyTests : IDisposable
    {
        /// <summary>
        /// Sample document: AssertSigned expects its inner XML inside the signature's message
        /// object, and the tamper test swaps "tea" for "gin".
        /// </summary>
        private const string Xml = "<order><id>42</id><item>tea</item></order>";
        /// <summary>
        /// Password of the data/signer.pfx fixture, used both when opening it directly and through
        /// PfxByte2Cert.
        /// </summary>
        private const string PfxPassword = "signer-pass";
        /// <summary>
        /// SignatureMethod Algorithm URIs that AssertSigned compares with: RSA-SHA1 for the plain
        /// and 1 signing forms, RSA-SHA256 for the 256 forms.
        /// </summary>
        private const string Sha1 = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        private const string Sha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

        private readonly Cryptography crypto = new Cryptography();
        /// <summary>
        /// Scratch folder for this instance; the GUID in "N" format (32 hex digits, no dashes)
        /// gives each instance its own folder name.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "cryptography-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// signerPfx carries the private key and signerCer is the same certificate without it;
        /// untrustedCer is never added to any store.
        /// </summary>
        private readonly X509Certificate2 signerPfx = new X509Certificate2(DataPath("signer.pfx"), PfxPassword);
        private readonly X509Certificate2 signerCer = new X509Certificate2(DataPath("signer.cer"));
        private readonly X509Certificate2 untrustedCer = new X509Certificate2(DataPath("untrusted.cer"));
        /// <summary>
        /// Current user's trusted root store, opened read-write in the constructor so signerCer can
        /// be added before a test and removed after it.
        /// </summary>
        private readonly X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);

        public CryptographyTests()
        {
            Directory.CreateDirectory(dir);
            root.Open(OpenFlags.ReadWrite);
            // Trusting signerCer as a root is what the tests rely on for VerifyPublicCert to
            // report Success; untrustedCer stays out and supplies the failure cases.
            root.Add(signerCer);
        }

        public void Dispose()
        {
            // Removes the trust first; the recursive delete then clears every file and subfolder a
            // test wrote, zip output folders included.
            root.Remove(signerCer);
            root.Close();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void EncryptByte_RoundTrips_NullGivesNull()
        {
            byte[] plain = Encoding.UTF8.GetBytes(Xml);
            byte[] cipher = crypto.EncryptByte(plain, "password");

            // Cipher bytes must differ from the input and decrypt back to it exactly with the same
            // password; null in either direction gives null, not an exception.
            Assert.NotEqual(plain, cipher);
            Assert.Equal(plain, crypto.DecryptByte(cipher, "password"));
            Assert.Null(crypto.EncryptByte(null, "password"));
            Assert.Null(crypto.DecryptByte(null, "password"));
        }

        [Fact]
        public void DecryptByte_WrongPassword_ThrowsAndLogs()
        {
            // 15 bytes take one byte of ISO 10126 padding and no random ones: the same cipher text every run.
            byte[] cipher = crypto.EncryptByte(Encoding.UTF8.GetBytes("fifteen bytes.."), "password");

            // Any CryptographicException subtype is accepted, but DecryptByte must have logged it
            // to stMessage before it propagates.
            Assert.ThrowsAny<CryptographicException>(() => crypto.DecryptByte(cipher, "wrong password"));
            Assert.StartsWith("[Error] DecryptByte", crypto.stMessage);
        }

        [Fact]
        public void EncryptFile_RoundTrips_MissingInputThrowsAndLogs()
        {
            Assert.True(crypto.EncryptFile(Write("plain.xml", Xml), In("plain.enc"), "password"));
            Assert.NotEqual(Xml, File.ReadAllText(In("plain.enc")));
            Assert.True(crypto.DecryptFile(In("plain.enc"), In("plain.dec"), "password"));
            Assert.Equal(Xml, File.ReadAllText(In("plain.dec")));

            // A missing input surfaces as FileNotFoundException after EncryptFile logs it.
            Assert.Throws<FileNotFoundException>(() => crypto.EncryptFile(In("missing.xml"), In("missing.enc"), "password"));
            Assert.StartsWith("[Error] EncryptFile", crypto.stMessage);
        }

        [Fact]
        public void DecryptFileWithCert_OneCertificateTwice_GivesBothFilesBack()
        {
            // Encryption below uses only the public signerCer, so decryption works only if
            // PfxByte2Cert yields a certificate holding the matching private key.
            X509Certificate2 holder = crypto.PfxByte2Cert(File.ReadAllBytes(DataPath("signer.pfx")), PfxPassword);

            // Both files are encrypted, each with its own data and key file, before either is
            // decrypted, and both decryptions reuse the same holder certificate.
            for (int i = 0; i < 2; i++)
            {
                Assert.True(crypto.EncryptFileWithCert(Write("plain" + i, Xml + i), In("data" + i), In("key" + i), signerCer));
            }

            for (int i = 0; i < 2; i++)
            {
                Assert.True(crypto.DecryptFileWithCert(In("data" + i), In("key" + i), In("out" + i), holder));
                Assert.Equal(Xml + i, File.ReadAllText(In("out" + i)));
            }
        }

        [Fact]
        public void DecryptFileWithCert_KeyNot48Bytes_GivesFalseAndLogs()
        {
            Write("data", Xml);
            // Writes a key file holding an RSA PKCS#1 v1.5 encryption (the false argument) of a
            // 32-byte buffer with signerCer's public key. signerPfx can decrypt it, but it yields
            // 32 bytes where DecryptFileWithCert needs 48, so the call returns false instead of
            // throwing.
            File.WriteAllBytes(In("key"), ((RSACryptoServiceProvider)signerCer.PublicKey.Key).Encrypt(new byte[32], false));

            Assert.False(crypto.DecryptFileWithCert(In("data"), In("key"), In("out"), signerPfx));
            Assert.EndsWith("aesKey Length is not equal to 48.", crypto.stMessage);
        }

        [Fact]
        public void SignDocument_EveryForm_EnvelopsTheDocumentWithItsSignatureMethod()
        {
            // Every string and file overload signs the same document; the _file forms read doc.xml
            // and must give the same shape as the string forms.
            string file = Write("doc.xml", Xml);

            AssertSigned(crypto.SignDocument(Xml, signerPfx), Sha1);
            AssertSigned(crypto.SignDocument_file(file, signerPfx), Sha1);
            AssertSigned(crypto.SignDocument1(Xml, signerPfx), Sha1);
            AssertSigned(crypto.SignDocument1_file(file, signerPfx), Sha1);
            AssertSigned(crypto.SignDocument256(Xml, signerPfx), Sha256);
            AssertSigned(crypto.SignDocument256_file(file, signerPfx), Sha256);
        }

        [Fact]
        public void SignDocument_CertificateWithoutPrivateKey_Throws()
        {
            // signerCer has no private key, so signing with it must throw; any exception type
            // passes, but SignDocument must have logged it.
            Assert.ThrowsAny<Exception>(() => crypto.SignDocument(Xml, signerCer));
            Assert.StartsWith("[Error] SignDocument", crypto.stMessage);
        }

        [Fact]
        public void VerifyXml_Sha256Signature_TrueUntouched_FalseWhenChanged()
        {
            string signed = crypto.SignDocument256(Xml, signerPfx);

            // The signature covers the enveloped order element, so changing "tea" to "gin" after
            // signing must make VerifyXml return false, not throw.
            Assert.True(crypto.VerifyXml(signed, signerCer));
            Assert.False(crypto.VerifyXml(signed.Replace("tea", "gin"), signerCer));
        }

        [Fact]
        public void VerifyXmlFile_FileFromSignDocument_file_Verifies()
        {
            // Writes the string that SignDocument_file returns to disk, as the example program
            // does, then verifies by file path.
            string signed = Write("signed.xml", crypto.SignDocument_file(Write("doc.xml", Xml), signerPfx));

            Assert.True(crypto.VerifyXmlFile(signed, signerCer));
        }

        [Fact]
        public void VerifyXml_NoOrTwoSignaturesOrUntrustedCertificate_Throws()
        {
            string signed = crypto.SignDocument(Xml, signerPfx);

            // Each bad input must throw CryptographicException: no Signature element, two
            // Signature elements (the same signed text twice under one root), and a certificate
            // outside the trusted root store, whose message is matched exactly.
            Assert.Contains("No Signature", Assert.Throws<CryptographicException>(() => crypto.VerifyXml(Xml, signerCer)).Message);
            Assert.Contains("More that one", Assert.Throws<CryptographicException>(() => crypto.VerifyXml("<two>" + signed + signed + "</two>", signerCer)).Message);
            Assert.Equal("Cert expired.", Assert.Throws<CryptographicException>(() => crypto.VerifyXml(signed, untrustedCer)).Message);
        }

        [Fact]
        public void VerifyPublicCert_TrustedSucceeds_UntrustedFailsAfterRetriesAndLogs()
        {
            Assert.Equal(Cryptography.VerifyPublicCertType.Success, crypto.VerifyPublicCert(signerCer));
            // The expected result for an untrusted certificate combines Failure and TimeOut with
            // |, and the call must leave a message starting "Verify Signature Cert Error: ".
            Assert.Equal(Cryptography.VerifyPublicCertType.Failure | Cryptography.VerifyPublicCertType.TimeOut, crypto.VerifyPublicCert(untrustedCer));
            Assert.StartsWith("Verify Signature Cert Error: ", crypto.stMessage);
        }

        [Fact]
        public void ZipFiles_ExtraZip_RoundTrip_FoldersToo()
        {
            // ZipFiles takes the archive path, then the input files; extraction puts each file at
            // the top of outDir under its own name.
            Assert.True(crypto.ZipFiles(In("files.zip"), Write("a.txt", "alpha"), Write("b.xml", Xml)));
            string outDir = Directory.CreateDirectory(In("out")).FullName;

            Assert.True(crypto.ExtraZip(In("files.zip"), outDir));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(outDir, "a.txt")));
            Assert.Equal(Xml, File.ReadAllText(Path.Combine(outDir, "b.xml")));

            // Builds an archive directly with ZipArchive to get a directory entry (a name ending
            // in "/") and a nested path, which ExtraZip must turn into folders.
            using (ZipArchive archive = new ZipArchive(File.Create(In("folders.zip")), ZipArchiveMode.Create))
            {
                archive.CreateEntry("empty/");
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry("sub/deeper/c.txt").Open()))
                {
                    writer.Write("gamma");
                }
            }

            // Extracts into the outDir that already holds a.txt and b.xml, so ExtraZip must accept
            // an existing target folder.
            Assert.True(crypto.ExtraZip(In("folders.zip"), outDir));
            Assert.True(Directory.Exists(Path.Combine(outDir, "empty")));
            Assert.Equal("gamma", File.ReadAllText(Path.Combine(outDir, "sub", "deeper", "c.txt")));
        }

        [Fact]
        public void ExtraZip_EntryOutsideTheFolder_ThrowsIOException()
        {
            using (ZipArchive archive = new ZipArchive(File.Create(In("evil.zip")), ZipArchiveMode.Create))
            {
                // "../evil.txt" resolves from dir/out to dir itself; ExtraZip must refuse it with
                // IOException, and the next assert confirms nothing landed there.
                archive.CreateEntry("../evil.txt");
            }

            Assert.Throws<IOException>(() => crypto.ExtraZip(In("evil.zip"), Directory.CreateDirectory(In("out")).FullName));
            Assert.False(File.Exists(In("evil.txt")));
        }

        [Fact]
        public void PfxByte2Cert_CerByte2Cert_LoadTheCertificate()
        {
            X509Certificate2 pfx = crypto.PfxByte2Cert(File.ReadAllBytes(DataPath("signer.pfx")), PfxPassword);
            X509Certificate2 cer = crypto.CerByte2Cert(File.ReadAllBytes(DataPath("signer.cer")));

            Assert.True(pfx.HasPrivateKey);
            Assert.False(cer.HasPrivateKey);
            // The pfx and cer fixtures hold one certificate: only the pfx has the private key, and
            // the thumbprints match.
            Assert.Equal(pfx.Thumbprint, cer.Thumbprint);
        }

        [Fact]
        public void PfxByte2Cert_CerByte2Cert_NullOrNoPasswordGiveNull_BadBytesThrowAndLog()
        {
            byte[] bad = { 1, 2, 3 };

            // Null bytes and an empty password give null without throwing, while unreadable bytes
            // throw and are logged. StartsWith for the first error and Contains for the second
            // show that log lines accumulate in stMessage instead of replacing each other.
            Assert.Null(crypto.PfxByte2Cert(null, PfxPassword));
            Assert.Null(crypto.PfxByte2Cert(File.ReadAllBytes(DataPath("signer.pfx")), ""));
            Assert.Null(crypto.CerByte2Cert(null));
            Assert.ThrowsAny<CryptographicException>(() => crypto.PfxByte2Cert(bad, PfxPassword));
            Assert.ThrowsAny<CryptographicException>(() => crypto.CerByte2Cert(bad));
            Assert.StartsWith("[Error] PfxByte2Cert", crypto.stMessage);
            Assert.Contains("[Error] CerByte2Cert", crypto.stMessage);
        }

        [Fact]
        public void Byte2File_File2Byte_RoundTrip()
        {
            // Includes 0 and 255 so the round trip covers both byte extremes.
            byte[] bytes = { 0, 1, 2, 255 };

            Assert.True(crypto.Byte2File(bytes, In("bytes.bin")));
            Assert.Equal(bytes, crypto.File2Byte(In("bytes.bin")));
        }

        [Fact]
        public void stMessage_EmptyUntilLogged_SetMessageCallBackRedirectsUntilNull()
        {
            List<string> received = new List<string>();

            // stMessage starts empty. While a callback is set, a failing File2Byte sends its
            // message to the callback and stMessage stays empty.
            Assert.Equal(string.Empty, crypto.stMessage);
            crypto.SetMessageCallBack(received.Add);
            Assert.Throws<FileNotFoundException>(() => crypto.File2Byte(In("missing.bin")));
            Assert.Single(received);
            Assert.Equal(string.Empty, crypto.stMessage);

            // Null removes the callback, so the next failure lands in stMessage again and received
            // keeps its single entry.
            crypto.SetMessageCallBack(null);
            Assert.Throws<FileNotFoundException>(() => crypto.File2Byte(In("missing.bin")));
            Assert.Single(received);
            Assert.StartsWith("[Error] File2Byte has an Exception.", crypto.stMessage);
        }

        /// <summary>
        /// Parses the output and checks by XPath in the XML-DSig namespace for an enveloping
        /// signature: the root is ds:Signature, its SignatureMethod matches, and a ds:Object with
        /// Id "message" holds the original order element.
        /// </summary>
        private static void AssertSigned(string signed, string signatureMethod)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(signed);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);

            Assert.Equal(signatureMethod, doc.SelectSingleNode("/ds:Signature/ds:SignedInfo/ds:SignatureMethod/@Algorithm", ns).Value);
            Assert.Equal("<id>42</id><item>tea</item>", doc.SelectSingleNode("/ds:Signature/ds:Object[@Id='message']/order", ns).InnerXml);
        }

        private static string DataPath(string name)
        {
            // Fixtures come from a data folder under the test assembly's base directory, not from
            // the scratch folder.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        private string In(string name)
        {
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// Returns the full path it wrote to, so calls can be nested as arguments to the methods
        /// under test.
        /// </summary>
        private string Write(string name, string text)
        {
            File.WriteAllText(In(name), text);
            return In(name);
        }
    }
}

/*
 * Runs the Cryptography jobs once on one XML file. It encrypts the file with the password to .enc
 * and decrypts that to .dec. It then loads the signer from the pfx and its password, loads a
 * public certificate from the cer, writes the enveloped signature to .signed.xml and prints
 * whether that file verifies. The exit code is 2 for a wrong argument count, 1 when any step
 * throws, else 0.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace cryptography.Example
{
    /// <summary>
    /// Encrypts and decrypts an XML file with a password, signs it with a .pfx and verifies the signed file with a .cer.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (5 != args.Length)
            {
                Console.WriteLine("usage: mono Example.exe file.xml password signer.pfx pfx-password signer.cer");
                return 2;
            }

            string xmlFile = args[0];
            Cryptography crypto = new Cryptography();

            try
            {
                Console.WriteLine("EncryptFile: " + crypto.EncryptFile(xmlFile, xmlFile + ".enc", args[1]));
                Console.WriteLine("DecryptFile: " + crypto.DecryptFile(xmlFile + ".enc", xmlFile + ".dec", args[1]));

                X509Certificate2 signer = crypto.PfxByte2Cert(crypto.File2Byte(args[2]), args[3]);
                X509Certificate2 publicCert = crypto.CerByte2Cert(crypto.File2Byte(args[4]));

                string signedFile = xmlFile + ".signed.xml";
                System.IO.File.WriteAllText(signedFile, crypto.SignDocument_file(xmlFile, signer));
                Console.WriteLine("SignDocument_file: " + signedFile);
                Console.WriteLine("VerifyXmlFile: " + crypto.VerifyXmlFile(signedFile, publicCert));
                return 0;
            }
            catch (Exception)
            {
                // Prints what Cryptography logged before the exception reached here; that text
                // collects in stMessage only while no message callback is set.
                Console.WriteLine(crypto.stMessage);
                return 1;
            }
        }
    }
}

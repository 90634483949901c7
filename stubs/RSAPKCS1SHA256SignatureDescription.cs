// Stand-in for System.Deployment.Internal.CodeSigning.RSAPKCS1SHA256SignatureDescription, a class of the
// .NET Framework's System.Deployment that Mono's System.Deployment lacks, so code built against it fails under Mono.
// src/Cryptography.cs registers it with CryptoConfig for "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
// it gives SignedXml what it asks of a SignatureDescription: the digest, the formatter and the deformatter.
using System.Security.Cryptography;

namespace System.Deployment.Internal.CodeSigning
{
    /// <summary>
    /// RSA PKCS#1 v1.5 signatures over SHA-256.
    /// </summary>
    public sealed class RSAPKCS1SHA256SignatureDescription : SignatureDescription
    {
        /// <summary>
        /// The SHA-256 hash that is signed.
        /// </summary>
        public override HashAlgorithm CreateDigest()
        {
            return SHA256.Create();
        }

        /// <summary>
        /// Signs a SHA-256 hash with the RSA key.
        /// </summary>
        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(key);
            formatter.SetHashAlgorithm("SHA256");
            return formatter;
        }

        /// <summary>
        /// Verifies a signature of a SHA-256 hash with the RSA key.
        /// </summary>
        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            RSAPKCS1SignatureDeformatter deformatter = new RSAPKCS1SignatureDeformatter(key);
            deformatter.SetHashAlgorithm("SHA256");
            return deformatter;
        }
    }
}

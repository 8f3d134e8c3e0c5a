using System.Security.Cryptography;

namespace Ksef.Auth
{
    /// <summary>
    /// Lets SignedXml sign with an ECDsa key under http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256:
    /// SHA-256 digest, signature in the r||s form that XML-DSig wants.
    /// </summary>
    public class EcdsaSha256SignatureDescription : SignatureDescription
    {
        public override HashAlgorithm CreateDigest()
        {
            return SHA256.Create();
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            var formatter = new EcdsaSignatureFormatter();
            formatter.SetKey(key);
            return formatter;
        }

        private class EcdsaSignatureFormatter : AsymmetricSignatureFormatter
        {
            private ECDsa _key;

            public override void SetKey(AsymmetricAlgorithm key)
            {
                _key = (ECDsa)key;
            }

            public override void SetHashAlgorithm(string strName)
            {
            }

            public override byte[] CreateSignature(byte[] rgbHash)
            {
                return _key.SignHash(rgbHash);
            }
        }
    }
}

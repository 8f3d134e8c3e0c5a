/*
 * Produces an enveloped XAdES-style ECDSA-SHA256 signature over an XML document and returns the
 * signed document as a string. The public overloads load a PEM certificate and an EC private key,
 * given either as DER bytes or as PEM text with an optional password. They convert the key into a
 * .NET ECDsa and pass both to SignInternal. SignInternal lets SignedXml compute a signature with
 * two references, one to the whole document and one to a SignedProperties block built by
 * CreateSignedProperties. It then rebuilds the ds:Signature element by hand and appends it to the
 * root.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Ksef.Auth
{
    public static class XadesSigner
    {
        static XadesSigner()
        {
            // Maps the ECDSA-SHA256 signature method identifier to EcdsaSha256SignatureDescription
            // in CryptoConfig, where SignedXml looks up the SignatureMethod set in SignInternal. A
            // static constructor runs before either public method, so the mapping is in place
            // before any signature is computed.
            CryptoConfig.AddAlgorithm(typeof(EcdsaSha256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256");
        }

        public static string SignEcdsaSha256(string xmlString, string pemCertificate, byte[] privateKeyBytes)
        {
            // The certificate and the converted key are both disposed when this method returns,
            // after the signed string has been built.
            using var cert = LoadCertificateFromPem(pemCertificate);
            using var ecdsaPrivateKey = LoadEcdsaPrivateKeyFromBinary(privateKeyBytes);

            return SignInternal(
                xmlString,
                cert,
                ecdsaPrivateKey,
                signatureMethodUrl: "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256",
                digestMethodUrl: "http://www.w3.org/2001/04/xmlenc#sha256");
        }

        public static string SignEcdsaSha256(string xmlString, string pemCertificate, string encryptedPemEcdsaPrivateKey, string privateKeyPassword = null)
        {
            using var cert = LoadCertificateFromPem(pemCertificate);
            // With a null or empty password the PEM is read without a password finder, so only an
            // unencrypted key can be read.
            using var ecdsaPrivateKey = LoadEcdsaPrivateKeyFromPem(encryptedPemEcdsaPrivateKey, privateKeyPassword);

            return SignInternal(
                xmlString,
                cert,
                ecdsaPrivateKey,
                signatureMethodUrl: "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256",
                digestMethodUrl: "http://www.w3.org/2001/04/xmlenc#sha256");
        }

        private static string SignInternal(
            string xmlString,
            X509Certificate2 signingCertificate,
            AsymmetricAlgorithm privateKey,
            string signatureMethodUrl,
            string digestMethodUrl)
        {
            if (privateKey == null) throw new ArgumentNullException(nameof(privateKey));

            // Whitespace is preserved so the digest is computed over the document's original
            // formatting, and the returned string keeps that formatting too.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xmlString);

            var signedXml = new XadesSignedXml(document)
            {
                SigningKey = privateKey,
                SignedInfo = { CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl, SignatureMethod = signatureMethodUrl }
            };

            // Created up front because the Signature element receives this Id only after signing,
            // while QualifyingProperties/Target below must already point at it.
            var signatureId = "Signature-" + Guid.NewGuid();

            // Referencja do dokumentu
            var documentReference = new Reference { Uri = "" };
            // The empty URI covers the whole document. The enveloped transform removes the
            // Signature element from that digest, which matters at verification time because the
            // signature is appended inside the same root.
            documentReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            documentReference.AddTransform(new XmlDsigExcC14NTransform());
            documentReference.DigestMethod = digestMethodUrl;
            signedXml.AddReference(documentReference);

            // Creates the SignedProperties element in this document with a random Id, which the
            // second reference points at.
            var signedProperties = CreateSignedProperties(document, signingCertificate, "SignedProperties-", digestMethodUrl);

            var targetId = signedProperties.Attributes["Id"].Value;

            // Embedded in ds:Object (DataObject)
            var dataObject = new DataObject();
            var tempElement = document.CreateElement("temp");
            tempElement.AppendChild(signedProperties);

            // AppendChild moved SignedProperties under the temporary element, so its ChildNodes
            // hold only SignedProperties. The ds:Object therefore contains it directly, which lets
            // SignedXml resolve the "#Id" reference while computing the signature.
            dataObject.Data = tempElement.ChildNodes; // embed without redundant wrapper
            signedXml.AddObject(dataObject);

            // This reference covers only the SignedProperties element, canonicalized exclusively.
            // Its Type marks it as XAdES signed properties for verifiers.
            var xadesReference = new Reference
            {
                Uri = "#" + targetId,
                Type = "http://uri.etsi.org/01903#SignedProperties"
            };
            xadesReference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(xadesReference);

            // KeyInfo
            var keyInfo = new KeyInfo();
            // Embeds the signing certificate so a verifier can take the public key from the
            // signature itself.
            keyInfo.AddClause(new KeyInfoX509Data(signingCertificate));
            signedXml.KeyInfo = keyInfo;

            // Compute and get XML
            signedXml.ComputeSignature();
            var signatureElement = signedXml.GetXml();

            // Create new `ds:Signature` element manually
            var nsMgr = new XmlNamespaceManager(document.NameTable);
            nsMgr.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            nsMgr.AddNamespace("xades", "http://uri.etsi.org/01903/v1.3.2#");

            // Only SignedInfo, SignatureValue and KeyInfo are copied from the generated signature.
            // Its ds:Object is dropped and replaced below by one that wraps SignedProperties in
            // QualifyingProperties. Neither the wrapper nor the Signature Id is the target of a
            // reference in SignedInfo.
            var signedInfoNode = signatureElement.SelectSingleNode("ds:SignedInfo", nsMgr);
            var signatureValueNode = signatureElement.SelectSingleNode("ds:SignatureValue", nsMgr);
            var keyInfoNode = signatureElement.SelectSingleNode("ds:KeyInfo", nsMgr);

            if (signedInfoNode == null || signatureValueNode == null)
            {
                throw new CryptographicException("Nie udało się wygenerować lub odnaleźć kluczowych elementów podpisu (SignedInfo, SignatureValue).");
            }

            var newSignatureElement = document.CreateElement("ds", "Signature", "http://www.w3.org/2000/09/xmldsig#");
            newSignatureElement.SetAttribute("Id", signatureId);
            // ImportNode with deep set clones each node. For signedProperties this copies the
            // element out of the temporary wrapper, which is then left unused.
            newSignatureElement.AppendChild(document.ImportNode(signedInfoNode, true));
            newSignatureElement.AppendChild(document.ImportNode(signatureValueNode, true));
            if (keyInfoNode != null)
            {
                newSignatureElement.AppendChild(document.ImportNode(keyInfoNode, true));
            }

            // Create xades wrapper
            var objectElement = document.CreateElement("ds", "Object", "http://www.w3.org/2000/09/xmldsig#");
            var qualifyingProperties = document.CreateElement("xades", "QualifyingProperties", "http://uri.etsi.org/01903/v1.3.2#");
            qualifyingProperties.SetAttribute("xmlns:xades", "http://uri.etsi.org/01903/v1.3.2#"); // Wymuszenie namespace'u na elemencie

            // Target musi wskazywać na Signature ID
            qualifyingProperties.SetAttribute("Target", "#" + signatureId);
            qualifyingProperties.AppendChild(document.ImportNode(signedProperties, true));

            objectElement.AppendChild(qualifyingProperties);
            newSignatureElement.AppendChild(objectElement);

            // The signature goes in as the last child of the root element, inside the document
            // that the enveloped reference covers.
            document.DocumentElement.AppendChild(newSignatureElement);

            return document.OuterXml;
        }

        private static void PrefixAllElements(XmlElement element, string prefix)
        {
            element.Prefix = prefix;
            foreach (var child in element.ChildNodes)
            {
                if (child is XmlElement childElement)
                {
                    PrefixAllElements(childElement, prefix);
                }
            }
        }

        /// <summary>
        /// Empty input is reported as ArgumentNullException, the same as null. The
        /// NotSupportedException for a non-EC key is thrown inside the try, so callers receive it
        /// wrapped in the same InvalidOperationException as a parse failure.
        /// </summary>
        private static ECDsa LoadEcdsaPrivateKeyFromBinary(byte[] keyBytes)
        {
            if (keyBytes == null || keyBytes.Length == 0)
            {
                throw new ArgumentNullException(nameof(keyBytes));
            }

            Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters privateKeyParams = null;

            try
            {
                var obj = PrivateKeyFactory.CreateKey(keyBytes);
                if (obj is ECPrivateKeyParameters ep)
                {
                    privateKeyParams = ep;
                }
                else
                {
                    throw new System.NotSupportedException($"Wczytany klucz jest typu {obj.GetType().Name}, a oczekiwano ECPrivateKeyParameters.");
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Błąd podczas parsowania binarnego klucza prywatnego. Upewnij się, że to poprawny format DER (np. PKCS#8).", ex);
            }

            return ToDotNetEcdsa(privateKeyParams);
        }

        private static ECDsa LoadEcdsaPrivateKeyFromPem(string pem, string password)
        {
            object pemObject;
            using (var reader = new StringReader(pem))
            {
                PemReader pr;
                if (string.IsNullOrEmpty(password))
                {
                    pr = new PemReader(reader);
                }
                else
                {
                    pr = new PemReader(reader, new PasswordFinder(password.ToCharArray()));
                }

                try
                {
                    pemObject = pr.ReadObject();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Nie udało się odczytać obiektu PEM. Sprawdź poprawność klucza lub hasła.", ex);
                }
            }

            if (pemObject == null)
            {
                throw new InvalidOperationException("Nie odnaleziono żadnego obiektu w strumieniu PEM.");
            }

            Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters privateKeyParams = null;

            // Two PEM results are accepted: a key pair, such as from a traditional EC private key
            // block, and a bare private key parameter object. A key pair whose private half isn't
            // EC leaves privateKeyParams null and falls through to the NotSupportedException
            // below.
            if (pemObject is Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair ackp)
            {
                if (ackp.Private is Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters ep)
                {
                    privateKeyParams = ep;
                }
            }
            else if (pemObject is Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters ep)
            {
                privateKeyParams = ep;
            }

            if (privateKeyParams == null)
            {
                throw new NotSupportedException($"Odczytany obiekt PEM jest typu '{pemObject.GetType().FullName}', a oczekiwano klucza prywatnego ECDSA.");
            }

            // Only named curves work, because the curve is rebuilt in .NET from its OID. A key
            // with explicit curve parameters has no OID and is rejected here.
            string oidVal = privateKeyParams.PublicKeyParamSet?.Id;
            if (oidVal == null)
            {
                throw new NotSupportedException("Klucz prywatny nie zawiera identyfikatora OID krzywej (Named Curve).");
            }

            var curve = ECCurve.CreateFromOid(new System.Security.Cryptography.Oid(oidVal));
            // This is the field size in bytes, taken from the bit length of the group order and
            // rounded up. For example, 256 bits gives 32 bytes and 521 bits gives (521 + 7) / 8 =
            // 66.
            int keySize = (privateKeyParams.Parameters.N.BitLength + 7) / 8;

            byte[] dBytes = privateKeyParams.D.ToByteArrayUnsigned();
            // The public point Q is recomputed as G times D so that the ECParameters carry a
            // complete key pair. Normalize makes the affine X and Y coordinates available.
            var pubPoint = privateKeyParams.Parameters.G.Multiply(privateKeyParams.D).Normalize();
            byte[] xBytes = pubPoint.AffineXCoord.ToBigInteger().ToByteArrayUnsigned();
            byte[] yBytes = pubPoint.AffineYCoord.ToBigInteger().ToByteArrayUnsigned();

            // ToByteArrayUnsigned drops leading zero bytes, so D, X and Y are each left-padded to
            // keySize. For example, a 31-byte D on a 32-byte curve gets one zero byte in front.
            var ecParams = new ECParameters
            {
                Curve = curve,
                D = PadToSize(dBytes, keySize),
                Q = new System.Security.Cryptography.ECPoint
                {
                    X = PadToSize(xBytes, keySize),
                    Y = PadToSize(yBytes, keySize)
                }
            };

            return ECDsa.Create(ecParams);
        }

        /// <summary>
        /// Performs the same conversion as the PEM path: the curve comes from its OID, the public
        /// point is recomputed, and D, X and Y are padded to the order's byte length. Here an empty
        /// OID string is rejected as well as a null one.
        /// </summary>
        private static ECDsa ToDotNetEcdsa(Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters privateKeyParams)
        {
            string oidValue = privateKeyParams.PublicKeyParamSet?.Id;
            if (string.IsNullOrEmpty(oidValue))
            {
                throw new NotSupportedException("Klucz prywatny nie posiada identyfikatora OID krzywej (Named Curve). KSeF wymaga standardowych krzywych (np. secp256k1).");
            }

            var curve = ECCurve.CreateFromOid(new System.Security.Cryptography.Oid(oidValue));
            int keySize = (privateKeyParams.Parameters.N.BitLength + 7) / 8;

            byte[] dBytes = privateKeyParams.D.ToByteArrayUnsigned();
            var pubPoint = privateKeyParams.Parameters.G.Multiply(privateKeyParams.D).Normalize();
            byte[] xBytes = pubPoint.AffineXCoord.ToBigInteger().ToByteArrayUnsigned();
            byte[] yBytes = pubPoint.AffineYCoord.ToBigInteger().ToByteArrayUnsigned();

            var ecParams = new ECParameters
            {
                Curve = curve,
                D = PadToSize(dBytes, keySize),
                Q = new System.Security.Cryptography.ECPoint
                {
                    X = PadToSize(xBytes, keySize),
                    Y = PadToSize(yBytes, keySize)
                }
            };

            return ECDsa.Create(ecParams);
        }

        /// <summary>
        /// Left-pads big-endian bytes with zeros up to size. Arrays already at or above size are
        /// returned as they are, not truncated.
        /// </summary>
        private static byte[] PadToSize(byte[] data, int size)
        {
            if (data.Length >= size) return data;
            var padded = new byte[size];
            Buffer.BlockCopy(data, 0, padded, size - data.Length, data.Length);
            return padded;
        }

        private static X509Certificate2 LoadCertificateFromPem(string pem)
        {
            // Strips the BEGIN and END markers and the line breaks, then decodes the remaining
            // Base64 text as one DER certificate.
            var bytes = Convert.FromBase64String(pem.Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "").Replace("\n", "").Replace("\r", ""));
            return new X509Certificate2(bytes);
        }

        /// <summary>
        /// Gives BouncyCastle the same password array on every request, for decrypting an encrypted
        /// PEM key.
        /// </summary>
        private class PasswordFinder : IPasswordFinder
        {
            private readonly char[] _password;

            public PasswordFinder(char[] password)
            {
                _password = password;
            }

            public char[] GetPassword()
            {
                return _password;
            }
        }

        /// <summary>
        /// Builds xades:SignedProperties containing the signing time and a certificate reference
        /// made of a digest, the issuer and the serial number. The element is created in xmlDoc but
        /// not attached to it; the caller decides where it goes.
        /// </summary>
        private static XmlElement CreateSignedProperties(XmlDocument xmlDoc, X509Certificate2 certificate, string prefix, string digestMethodUrl)
        {
            var idBase = prefix + Guid.NewGuid();
            var signedProperties = xmlDoc.CreateElement("xades", "SignedProperties", "http://uri.etsi.org/01903/v1.3.2#");
            // The Id is the prefix plus a new GUID, and SignInternal reads it back as the
            // reference target.
            signedProperties.SetAttribute("Id", idBase);

            // Ważne: Nadpisanie namespace elementu 
            signedProperties.SetAttribute("xmlns:ds", "http://www.w3.org/2000/09/xmldsig#");
            // Declaring both namespaces on the element itself keeps them there whether the element
            // sits in the temporary wrapper during signing or inside QualifyingProperties in the
            // output.
            signedProperties.SetAttribute("xmlns:xades", "http://uri.etsi.org/01903/v1.3.2#");

            var signedSigProps = xmlDoc.CreateElement("xades", "SignedSignatureProperties", "http://uri.etsi.org/01903/v1.3.2#");

            var signingTime = xmlDoc.CreateElement("xades", "SigningTime", "http://uri.etsi.org/01903/v1.3.2#");
            // The time is UTC to whole seconds, with a literal T and a trailing Z. The invariant
            // culture keeps the separators independent of the machine's locale.
            signingTime.InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            signedSigProps.AppendChild(signingTime);

            var signingCert = xmlDoc.CreateElement("xades", "SigningCertificate", "http://uri.etsi.org/01903/v1.3.2#");
            var cert = xmlDoc.CreateElement("xades", "Cert", "http://uri.etsi.org/01903/v1.3.2#");

            var certDigest = xmlDoc.CreateElement("xades", "CertDigest", "http://uri.etsi.org/01903/v1.3.2#");
            var digestMethod = xmlDoc.CreateElement("ds", "DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
            digestMethod.SetAttribute("Algorithm", digestMethodUrl);

            var digestValue = xmlDoc.CreateElement("ds", "DigestValue", "http://www.w3.org/2000/09/xmldsig#");
            // CryptoConfig resolves the digest URI to a hash algorithm; an unregistered URI yields
            // null and a NotSupportedException. The hash is taken over the certificate's raw DER
            // bytes.
            using (var hash = (System.Security.Cryptography.HashAlgorithm)CryptoConfig.CreateFromName(digestMethodUrl))
            {
                if (hash == null) throw new NotSupportedException($"Algorytm skrótu '{digestMethodUrl}' nie jest obsługiwany.");
                var certHash = hash.ComputeHash(certificate.RawData);
                digestValue.InnerText = Convert.ToBase64String(certHash);
            }

            certDigest.AppendChild(digestMethod);
            certDigest.AppendChild(digestValue);
            cert.AppendChild(certDigest);

            var issuerSerial = xmlDoc.CreateElement("xades", "IssuerSerial", "http://uri.etsi.org/01903/v1.3.2#");
            var issuerName = xmlDoc.CreateElement("ds", "X509IssuerName", "http://www.w3.org/2000/09/xmldsig#");

            issuerName.InnerText = certificate.IssuerName.Name; // .NET True Format (CN=XYZ)

            var serialNumber = xmlDoc.CreateElement("ds", "X509SerialNumber", "http://www.w3.org/2000/09/xmldsig#");

            // Konwersja ze zapisu Hexadecimal w .NET na Decimal (Integer) w przypadku XAdES SigningCertificate
            var serialInt = System.Numerics.BigInteger.Parse(certificate.SerialNumber, System.Globalization.NumberStyles.HexNumber);
            // Example: a .NET serial number of "01F4" parses to 500 and is written as "500".
            serialNumber.InnerText = serialInt.ToString(); // np. 6661... 

            issuerSerial.AppendChild(issuerName);
            issuerSerial.AppendChild(serialNumber);
            cert.AppendChild(issuerSerial);

            signingCert.AppendChild(cert);
            signedSigProps.AppendChild(signingCert);
            signedProperties.AppendChild(signedSigProps);

            return signedProperties;
        }
    }
}

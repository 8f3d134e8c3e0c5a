using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Microsoft.IdentityModel.Tokens;

namespace KSeF.Client.Api.Services
{


    /// <summary>
    /// Opcje konfiguracyjne dla klienta KSeF API.
    /// </summary>
    public class KSeFClientOptions
    {
        /// <summary>
        /// Strona bazowa adresu URL API KSeF.
        /// </summary>
        public string BaseUrl { get; set; } = "";

        /// <summary>
        /// Niestandardowy proxy do przekierowywania żądań HTTP.
        /// </summary>
        public IWebProxy? WebProxy { get; set; }

        /// <summary>
        /// Niestandardowe nagłówki, które mogą być dodane do wszystkich żądań HTTP.
        /// </summary>
        public Dictionary<string, string> CustomHeaders { get; set; } = null!;

        /// <summary>
        /// Tryb wstępnego rozruchu klienta KSeF API przed pierwszym żądaniem.
        /// </summary>
        public WarmupMode WarmupOnStart { get; set; } = WarmupMode.Blocking;
    }


    /// <summary>
    /// Tworzy URL-e do weryfikacji faktur i certyfikatów KSeF 2.0.
    /// </summary>
    public class VerificationLinkService 
    {
        private readonly string BaseUrl;

        public VerificationLinkService(KSeFClientOptions options)
        {
            // A null BaseUrl becomes an empty string, which gives relative paths in the generated
            // URLs.
            BaseUrl = options.BaseUrl ?? "";
        }

        /// <summary>
        /// https://{QR_HOST}/invoice/{sprzedawca_NIP}/{data_wytworzenia_faktury_DD-MM-RRRR}/{skrót_SHA256_faktury_Base64UrlSafe}
        /// </summary>
        public string BuildInvoiceVerificationUrl(string nip, string issueDate, string invoiceHash)
        {
            // invoiceHash must be standard Base64; it is re-encoded as Base64Url with no padding
            // so it is safe inside a URL path.
            string base64Url = Base64UrlEncoder.Encode(Convert.FromBase64String(invoiceHash));
            return $"{BaseUrl}/invoice/{nip}/{issueDate}/{base64Url}";
        }


        /// <summary>
        /// Generuje URL dla certyfikatu.
        /// </summary>
        /// <param name="sellerNip">NIP sprzedawcy.</param>
        /// <param name="contextIdentifierType">Typ identyfikatora kontekstu (Nip, InternalId, NipVatUe).</param>
        /// <param name="contextIdentifierValue">Wartość identyfikatora kontekstu.</param>
        /// <param name="certificateSerial">Numer seryjny certyfikatu.</param>
        /// <param name="invoiceHash">Skrót faktury (Base64).</param>
        /// <param name="signingCertificate">Certyfikat pfx używany do podpisu (X509Certificate2).</param>
        /// <param name="rsaPrivateKey">Klucz prywatny RSA z certyfikatu pfx.</param>
        /// <param name="privateKey">Ścieżka do klucza .rsa, .key lub .ecd albo klucz w Base64 wczytywany do podpisu.</param>
        public string BuildCertificateVerificationUrl(
            string sellerNip,
            ContextIdentifierType contextIdentifierType,
            string contextIdentifierValue,
            string certificateSerial,
            string invoiceHash,
            X509Certificate2 signingCertificate,
            RSA? rsaPrivateKey,
            string privateKey = "")
        {


            string invoiceHashBase64Url = Base64UrlEncoder.Encode(Convert.FromBase64String(invoiceHash));

            string urlToSign = $"{BaseUrl}/certificate/{contextIdentifierType}/{contextIdentifierValue}/{sellerNip}/{certificateSerial}/{invoiceHashBase64Url}"
                               .Replace("https://", "");
             

            byte[] signature;
            string signatureBase64;


            // A non-empty privateKey takes priority over rsaPrivateKey. .rsa files are converted
            // into an RSA key and fall through to the PSS branch; any other value is signed with
            // ECDSA and returns early.
            if (privateKey != "")
            {
                string extension = Path.GetExtension(privateKey);


                if (extension.Equals(".rsa", StringComparison.OrdinalIgnoreCase))
                {
                    // .rsa files must hold DER-encoded (not PEM) PKCS#8 or PKCS#1 RSA private key
                    // bytes.
                    var privateKeyInfo = PrivateKeyFactory.CreateKey(File.ReadAllBytes(privateKey));

                    if (!(privateKeyInfo is RsaPrivateCrtKeyParameters))
                    {
                        throw new CryptographicException("Błąd: Podany plik DER nie zawiera klucza prywatnego RSA.");
                    }

                    var privateKeyParams = (RsaPrivateCrtKeyParameters)privateKeyInfo;

                    RSAParameters rsaParams = new RSAParameters
                    {
                        Modulus = privateKeyParams.Modulus.ToByteArrayUnsigned(),
                        Exponent = privateKeyParams.PublicExponent.ToByteArrayUnsigned(),
                        D = privateKeyParams.Exponent.ToByteArrayUnsigned(),
                        P = privateKeyParams.P.ToByteArrayUnsigned(),
                        Q = privateKeyParams.Q.ToByteArrayUnsigned(),
                        DP = privateKeyParams.DP.ToByteArrayUnsigned(),
                        DQ = privateKeyParams.DQ.ToByteArrayUnsigned(),
                        InverseQ = privateKeyParams.QInv.ToByteArrayUnsigned()
                    };


                    // Utworzenie obiektu RSA (np. RSACng)
                    rsaPrivateKey = RSA.Create();
                    rsaPrivateKey.ImportParameters(rsaParams);

                }
                else
                {
                    AsymmetricKeyParameter privateKeyParams;

                    if (extension.Equals(".key", StringComparison.OrdinalIgnoreCase) ||
                        extension.Equals(".ecd", StringComparison.OrdinalIgnoreCase))
                    {
                        if (extension.Equals(".key", StringComparison.OrdinalIgnoreCase))
                        {
                            // .key files are read as encrypted PEM with the KeyFilePassword setting (App.config).
                            privateKeyParams = PrivateKeyDecoder.DecryptPrivateKeyFromFile(privateKey, ksef.Properties.Settings.Default.KeyFilePassword);
                        }
                        else
                        {

                            // Parsowanie klucza ECDSA

                            privateKeyParams = PrivateKeyFactory.CreateKey(File.ReadAllBytes(privateKey));
                        }
                    }
                    else
                    {
                        // Klucz przekazany bezpośrednio jako Base64
                        privateKeyParams = PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKey));
                    }


                    byte[] messageBytes = Encoding.UTF8.GetBytes(urlToSign);

                    // Ręczne skrócenie danych do formatu 32-bajtowego SHA-256                    
                    byte[] shortenedUrlBytes;
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    {
                        shortenedUrlBytes = sha.ComputeHash(messageBytes);
                    }


                    // Podpisanie skrótu kluczem ECDSA w silniku Bouncy Castle
                    var signer = new Org.BouncyCastle.Crypto.Signers.ECDsaSigner();
                    // ECDsaSigner signs the given bytes without hashing them, so the SHA-256
                    // digest is computed above.
                    signer.Init(true, privateKeyParams);
                    BigInteger[] bSignature = signer.GenerateSignature(shortenedUrlBytes);


                    // --- KLUCZOWY MOMENT: Konwersja do formatu IEEE P1363 (r || s) ---
                    BigInteger r = bSignature[0];
                    BigInteger s = bSignature[1];


                    // Długość składowej w bajtach wyliczona dynamicznie z krzywej (dla P-256: 32)
                    int fieldSize = ((ECPrivateKeyParameters)privateKeyParams).Parameters.Curve.FieldSize;
                    int componentSize = (fieldSize + 7) / 8;

                    byte[] rBytesArray = r.ToByteArrayUnsigned();
                    byte[] sBytesArray = s.ToByteArrayUnsigned();

                    // Zgodna z P1363 inicjalizacja zerami
                    signature = new byte[componentSize * 2];

                    // Wyrównanie do prawej (uzupełnienie zerami z lewej)
                    int rOffset = componentSize - rBytesArray.Length;
                    Buffer.BlockCopy(rBytesArray, 0, signature, rOffset, rBytesArray.Length);

                    int sOffset = (componentSize * 2) - sBytesArray.Length;
                    Buffer.BlockCopy(sBytesArray, 0, signature, sOffset, sBytesArray.Length);

                    signatureBase64 = Convert.ToBase64String(signature);

                    signatureBase64 = ConvertBase64ToBase64Url(signatureBase64);

                    return $"{BaseUrl}/certificate/{contextIdentifierType}/{contextIdentifierValue}/{sellerNip}/{certificateSerial}/{invoiceHashBase64Url}/{signatureBase64}";

                }
            }

            if (rsaPrivateKey == null)
            {
                throw new CryptographicException("Błąd: Klucz prywatny w certyfikacie nie jest kluczem RSA.");
            }

            // Weryfikacja długości klucza RSA (wymagane min. 2048 bitów -> 256 bajtów)
            if (rsaPrivateKey.KeySize < 2048)
            {
                Console.WriteLine($"Błąd: Długość klucza RSA wynosi {rsaPrivateKey.KeySize} bitów, wymagane minimum 2048 bitów.");
            }

            // Utworzenie skrótu SHA-256 z ciągu tekstowego URL
            byte[] dataToSign;
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                dataToSign = sha256.ComputeHash(Encoding.UTF8.GetBytes(urlToSign));
            }

            // Wygenerowanie podpisu RSASSA-PSS
            // SignHash expects a precomputed SHA-256 digest, which matches what ECDSA signs, and
            // PSS padding is used.
            signature = rsaPrivateKey.SignHash(dataToSign, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            // Only the key read from a .rsa file belongs to this method; a passed-in key stays with its caller.
            if (privateKey != "") rsaPrivateKey.Dispose();

            // Konwersja podpisu binarnego na string Base64
            signatureBase64 = Convert.ToBase64String(signature);

            // ---------------------------------------------------------
            // Wypisanie podpisu
            // ---------------------------------------------------------
            Console.WriteLine("\n---------------------------------------------------");
            Console.WriteLine("Podpis cyfrowy (RSASSA-PSS, Base64):");
            Console.WriteLine(signatureBase64);
            Console.WriteLine("---------------------------------------------------");

            signatureBase64 = ConvertBase64ToBase64Url(signatureBase64);

            return $"{BaseUrl}/certificate/{contextIdentifierType}/{contextIdentifierValue}/{sellerNip}/{certificateSerial}/{invoiceHashBase64Url}/{signatureBase64}";
        }


        /// <summary>
        /// Example: "ab+/cd==" becomes "ab-_cd". Null and empty strings are returned unchanged.
        /// </summary>
        public static string ConvertBase64ToBase64Url(string base64)
        {
            if (string.IsNullOrEmpty(base64))
                return base64;

            // Base64URL: + -> -, / -> _, usuń padding =
            return base64
                .Replace('+', '-')
                .Replace('/', '_')
                .TrimEnd('=');
        }

    }
}

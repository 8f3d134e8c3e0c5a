/*
 * Console entry point that runs one operation per invocation, chosen by args[0]. The operations
 * send e-mail, sign XML, decrypt a PEM private key to DER, and build QR code PNGs for free text or
 * for KSeF verification links (online, or offline with a certificate signature). They can also
 * encrypt a file with RSA-OAEP under a certificate's public key, or generate a CSR. Each case
 * reads its own positional arguments from args[1] onward, and KsefEnviromentsUris turns an
 * environment name into the base URL given to VerificationLinkService. Some cases print their
 * errors; others let exceptions end the process.
 */
using CSR;
using EmailSenderApp;
using KSeF.Client.Api.Services;
using System;
using static System.Convert;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Ksef.Auth;
using szyfruj2;

namespace RSACryptoConsoleApp
{
    class Program
    {
        static void Main(string[] args)
        {
            // Registers code-page encodings so that Encoding.GetEncoding(1250), used for the
            // e-mail password, subject, body and error file, is available on .NET Core and later.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // With no arguments the program exits silently; an operation name that matches no case
            // below also does nothing.
            if (args.Length == 0)
            {
                return;
            }

            switch (args[0])
            {
                // Arguments: args[1] server, args[2] sender, args[3] recipients, args[4] reply-to,
                // args[5] Base64 password, args[6] Base64 subject, args[7] HTML body file, args[8]
                // attachment-list file, args[9] optional error-output file, and args[10] passed
                // through to SendMail.WyslijEmail. The password and subject are decoded as code
                // page 1250.
                case "email":

                    // args[1] is taken as "host:port"; host starts as the whole string and is
                    // replaced by the host part only when a colon is present.
                    string SmtpServer = args[1];
                    string host = args[1];
                    int port = 587;

                    if (SmtpServer.IndexOf(":") != -1)
                    {
                        var splitPort = SmtpServer.Split(':');
                        if(splitPort.Length >1) { 
                            host = splitPort[0];
                            // For host:465 the port becomes 465. If the part after the colon is
                            // not a number, TryParse sets port to 0; with more than one colon only
                            // the first two parts are used.
                            int.TryParse(splitPort[1], out port);
                        }
                    }

                    string sender = args[2];
                    Encoding Enc = Encoding.GetEncoding(1250);
                    // args[5] is decoded before the try block, so invalid Base64 or a missing
                    // argument here ends the program with an unhandled exception rather than the
                    // message below.
                    string pass = Enc.GetString(FromBase64String(args[5]));
                    string recipients = args[3];
         
                    try
                    {
                        string bodyHtml = File.ReadAllText(args[7], Enc);
                        // path zwykły tekst
                        string attachmentList = "";
                        // args[8] must still be present even when empty; an empty string means
                        // there are no attachments.
                        if (args[8].Length>0 && File.Exists(args[8]))
                        {
                            attachmentList = File.ReadAllText(args[8], Enc);
                        }
                        string subject = Enc.GetString(FromBase64String(args[6]));
                        string replyTo = args[4]; // Opcjonalny adres do odpowiedzi
                        // The host part from args[1] is passed as the host argument; args[10] is
                        // required as well, so this operation needs at least 11 arguments.
                        SendMail.WyslijEmail(host, port, sender, pass, recipients, subject, bodyHtml, replyTo, attachmentList, args[10]);
                        Console.WriteLine("E-mail został wysłany pomyślnie.");
                    }
                    catch (Exception ex)
                    {
                        // When the exception wraps another, only the inner message is shown and
                        // saved.
                        string errorMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;

                        Console.WriteLine("Wystąpił błąd podczas wysyłania e-maila: " + errorMessage);
                        if (args.Length > 9 && !string.IsNullOrEmpty(args[9]))
                        {
                            File.WriteAllText(args[9], errorMessage, Enc);
                        }

                    }


                    break;

                // Arguments: args[1] XML file, args[2] output file, args[3] Base64 private key,
                // args[4] certificate file. Both input files are read before the try block, so a
                // missing file is not caught here.
                case "sign":

                    // Wczytanie danych
                    string xmlContent = File.ReadAllText(args[1]);
                    string certContent = File.ReadAllText(args[4]);
                    try
                    {
                        // Podpisanie
                        byte[] privateKeyBytes = Convert.FromBase64String(args[3]);
                        string certificateSigning = XadesSigner.SignEcdsaSha256(xmlContent, certContent, privateKeyBytes);

                        // Zapisanie pliku
                        Console.WriteLine("Podpisano dokument XML");
                        File.WriteAllText(args[2], certificateSigning);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Wystąpił błąd podczas podpisywania: " + ex.ToString());
                    }
                    break;

                // Arguments: args[1] encrypted PEM key file, args[2] Base64 of the UTF-8 password,
                // args[3] DER output file. There is no try block, so the exceptions raised by
                // PrivateKeyDecoder for a wrong password, bad PEM or missing file end the process.
                case "pk_decode":

                    string password = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[2]));
                    var privateKey = PrivateKeyDecoder.DecryptPrivateKeyFromFile(args[1], password);
                    PrivateKeyDecoder.SaveRawPrivateKeyBytes(privateKey, args[3]);
                    return;


                // Works like pk_decode, except that args[1] holds the PEM text itself,
                // Base64-encoded over its UTF-8 bytes.
                case "pk_decode_base64":

                    string passwordUTF8 = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[2]));

                    var privateKeyFromBase64 = PrivateKeyDecoder.DecryptPrivateKeyFromString(
                                System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[1])),
                               passwordUTF8);

                    PrivateKeyDecoder.SaveRawPrivateKeyBytes(privateKeyFromBase64, args[3]);
                    return;


                // args[1] is a file whose UTF-8 content becomes the QR payload unchanged; the PNG
                // is written to args[2].
                case "qr_free":
                    var payload = File.ReadAllBytes(args[1]);
                    string payLoadUTF8= System.Text.Encoding.UTF8.GetString(payload);

                    QrCodeService qr_free = new QrCodeService();
                    var qrBytes = qr_free.GenerateQrCode(payLoadUTF8, 20, 300);
                    
                    File.WriteAllBytes(args[2], qrBytes);
                    return;


                // Arguments: args[1] environment name, args[2] seller NIP, args[3] issue date,
                // args[4] Base64 invoice hash, args[5] PNG output. The encoded text is the
                // environment's base URL followed by /invoice/{nip}/{date}/{hash}, with the hash
                // converted to Base64Url. An unknown environment throws ArgumentException, which
                // is not caught.
                case "qr_online":
                    var options = new KSeF.Client.Api.Services.KSeFClientOptions
                    {
                        BaseUrl = KsefEnviromentsUris(args[1])
                    };

                    KSeF.Client.Api.Services.VerificationLinkService vService = new KSeF.Client.Api.Services.VerificationLinkService(options);
                    string urlOnline = vService.BuildInvoiceVerificationUrl(args[2], args[3], args[4]);

                    QrCodeService qr_online = new QrCodeService();
                    var qrBytesOn = qr_online.GenerateQrCode(urlOnline, 20, 300);

                    File.WriteAllBytes(args[5], qrBytesOn);
                    return;


                case "qr_offline":

                    string keyPath = args[1];
                    // A missing file is only reported and execution continues. For extensions
                    // other than .pfx, .rsa, .key and .ecd, BuildCertificateVerificationUrl treats
                    // keyPath itself as Base64 key data.
                    if (!File.Exists(keyPath))
                    {
                        Console.WriteLine("Błąd: Plik klucza/certyfikatu nie istnieje pod ścieżką: " + keyPath);
                    }

                    RSA? rsaPrivateKey;

                    try
                    {
                        string pfxPassword = "123";

                        // PFX layout: args[2] environment, args[3] seller NIP, args[4] Base64
                        // invoice hash, args[5] PNG output, args[6] context NIP (an empty value
                        // means the seller NIP). The certificate's own serial number goes into the
                        // URL, and its RSA key signs the URL with PSS.
                        if (Path.GetExtension(keyPath).Equals(".pfx", StringComparison.OrdinalIgnoreCase)) { 

                            var flags = X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable;
                            var certificate = new X509Certificate2(keyPath, pfxPassword, flags);

                            if (!certificate.HasPrivateKey)
                            {
                                // A missing private key is only reported; GetRSAPrivateKey then
                                // returns null and the URL builder throws a
                                // CryptographicException, which is caught below.
                                Console.WriteLine("Błąd: Certyfikat PFX nie zawiera klucza prywatnego lub jest on niedostępny.");
                            }

                            string serialCertificate = certificate.SerialNumber;
                            // Returns null for a non-RSA certificate;
                            // BuildCertificateVerificationUrl throws CryptographicException for null.
                            rsaPrivateKey = certificate.GetRSAPrivateKey();

                            var optionsOff = new KSeF.Client.Api.Services.KSeFClientOptions
                            {
                                BaseUrl = KsefEnviromentsUris(args[2])
                            };

                            KSeF.Client.Api.Services.VerificationLinkService vServiceOff = new KSeF.Client.Api.Services.VerificationLinkService(optionsOff);
                            string urlOffline = vServiceOff.BuildCertificateVerificationUrl(
                                args[3],
                                KSeF.Client.Api.Services.ContextIdentifierType.Nip, 
                                args[6] == "" ? args[3] : args[6],
                                serialCertificate,
                                args[4],
                                certificate,
                                rsaPrivateKey,
                                ""
                            );

                            QrCodeService qrOffline = new QrCodeService();
                            var qrBytesOff = qrOffline.GenerateQrCode(urlOffline, 20, 300);

                            File.WriteAllBytes(args[5], qrBytesOff);

                        }
                        else
                        {
                            // Key-file layout shifts by one: args[2] environment, args[3]
                            // certificate serial, args[4] seller NIP, args[5] Base64 invoice hash,
                            // args[6] PNG output, args[7] context NIP. Passing keyPath makes the
                            // URL builder load the key itself: .rsa keys sign with RSA-PSS, while
                            // .key, .ecd and Base64 keys sign with ECDSA.
                            var optionsOff = new KSeF.Client.Api.Services.KSeFClientOptions
                            {
                                BaseUrl = KsefEnviromentsUris(args[2])
                            };

                            KSeF.Client.Api.Services.VerificationLinkService vServiceOff = new KSeF.Client.Api.Services.VerificationLinkService(optionsOff);
                            string urlOffline = vServiceOff.BuildCertificateVerificationUrl(
                                args[4],
                                KSeF.Client.Api.Services.ContextIdentifierType.Nip, 
                                args[7] == "" ? args[4] : args[7],
                                args[3],
                                args[5],
                                null,
                                null,
                                keyPath 
                            );

                            QrCodeService qrOffline = new QrCodeService();
                            var qrBytesOff = qrOffline.GenerateQrCode(urlOffline, 20, 300);

                            File.WriteAllBytes(args[6], qrBytesOff);

                        }
                    }
                    catch (CryptographicException cEx)
                    {
                        // Covers key and signing errors from BuildCertificateVerificationUrl and
                        // PrivateKeyDecoder, and the inner message is added when present. Nothing
                        // is rethrown, so the process ends normally.
                        Console.WriteLine($"Błąd kryptograficzny: {cEx.Message}");
                        
                        if (cEx.InnerException != null)
                        {
                            Console.WriteLine($"Szczegóły: {cEx.InnerException.Message}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Wystąpił nieoczekiwany błąd: {ex.Message}");
                    }


                    return;


                // Arguments: args[1] certificate file, args[2] input file, args[3] output file for
                // the Base64 ciphertext.
                case "rsa":
                    string wejscie = args[2];
                    string pubkey = args[1];

                    try
                    {
                        // 1. Odczyt danych do zaszyfrowania
                        byte[] plaintext = File.ReadAllBytes(wejscie);

                        // 2. Odczyt certyfikatu X.509 (.crt lub .cer)
                        // BouncyCastle wymaga załadowania surowych bajtów certyfikatu
                        byte[] certBytes = File.ReadAllBytes(pubkey);
                        var certParser = new Org.BouncyCastle.X509.X509CertificateParser();
                        var bouncyCert = certParser.ReadCertificate(certBytes);

                        // 3. Wyodrębnienie klucza publicznego RSA z załadowanego certyfikatu
                        Org.BouncyCastle.Crypto.AsymmetricKeyParameter publicKey = bouncyCert.GetPublicKey();

                        // 4. Konfiguracja szyfrowania RSA OAEP
                        var engine = new Org.BouncyCastle.Crypto.Engines.RsaEngine();
                        var digest = new Org.BouncyCastle.Crypto.Digests.Sha256Digest();
                        var oaep = new Org.BouncyCastle.Crypto.Encodings.OaepEncoding(engine, digest);

                        // 5. Inicjalizacja i wykonanie operacji szyfrowania
                        oaep.Init(true, publicKey);
                        // ProcessBlock encrypts a single OAEP block, so the whole input must fit
                        // in one. With SHA-256 and a 2048-bit key that limit is 256 - 2*32 - 2 =
                        // 190 bytes; longer input throws, and only the message is printed.
                        byte[] ciphertext = oaep.ProcessBlock(plaintext, 0, plaintext.Length);

                        // 6. Zapis wyniku w formacie Base64
                        string resultBase64 = System.Convert.ToBase64String(ciphertext);
                        File.WriteAllText(args[3], resultBase64);

                        Console.WriteLine($"Dane zostały zaszyfrowane i zapisane do pliku: {args[3]}");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"Wystąpił błąd: {e.Message}");
                    }
                    break;

                // csr
                case "csr":

                    // CsrGenerate reads args[1] as the JSON file, args[2] as the CSR output and
                    // args[3] as the key output, and it prints its own errors.
                    var csrGenerator = new CSR.CsrGenerate();
                    csrGenerator.Main(args);
                    break;
            }
        }

        /// <summary>
        /// Maps an environment name, compared case-sensitively, to a base URL: TEST, DEMO and PROD
        /// give the main hosts, and the names ending in 2 give the matching qr hosts. Any other
        /// name throws ArgumentException.
        /// </summary>
        public static string KsefEnviromentsUris(string pType)
        {
            switch (pType)
            {
                case "TEST":
                    return "https://ksef-test.mf.gov.pl";
                case "TEST2":
                    return "https://qr-test.ksef.mf.gov.pl";

                case "DEMO":
                    return "https://ksef-demo.mf.gov.pl";
                case "DEMO2":
                    return "https://qr-demo.ksef.mf.gov.pl";

                case "PROD":
                    return "https://ksef.mf.gov.pl";
                case "PROD2":
                    return "https://qr.ksef.mf.gov.pl";

                default:
                    throw new ArgumentException($"Nieznane środowisko KSeF: {pType}");
            }
        }

        
    }
}

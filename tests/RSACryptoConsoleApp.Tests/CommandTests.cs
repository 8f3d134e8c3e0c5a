using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Ksef.Auth;
using Microsoft.IdentityModel.Tokens;
using SkiaSharp;
using szyfruj2;
using Xunit;
using ZXing.Common;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RSACryptoConsoleApp.Tests
{
    public class CommandTests : IDisposable
    {
        private const string Hash = "XvN+prypnR/biayvM6jhG9G+t9PsTC7tyC7OHrq0KC4=";
        private const string HashUrl = "XvN-prypnR_biayvM6jhG9G-t9PsTC7tyC7OHrq0KC4";
        private readonly string _dir = Directory.CreateTempSubdirectory("cmd").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        private string P(string name) => Path.Combine(_dir, name);

        // Runs Program.Main as the program does and returns what it printed.
        private static string Run(params string[] args)
        {
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try
            {
                typeof(XadesSigner).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            finally
            {
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        // Samples the module grid: QRCoder's matrix has a 4-module quiet zone and QrCodeService stretches it
        // over the whole image, so the top-left finder pattern ends 11 modules in. ZXing's own detector
        // misses some of the dense, fractionally scaled codes.
        private static string ReadQr(byte[] image)
        {
            using var bitmap = SKBitmap.Decode(image);
            bool Dark(double x, double y) => bitmap.GetPixel((int)x, (int)y).Red < 128;
            int start = 0, finder = 0;
            while (!Dark(start, start)) start++;
            while (Dark(start + finder, start + 1)) finder++;
            int modules = (int)Math.Round((11.0 * bitmap.Width / (start + finder) - 25) / 4) * 4 + 25;
            double scale = (double)bitmap.Width / modules;
            var matrix = new BitMatrix(modules - 8);
            for (int y = 0; y < modules - 8; y++)
                for (int x = 0; x < modules - 8; x++)
                    matrix[x, y] = Dark((x + 4.5) * scale, (y + 4.5) * scale);
            return new ZXing.QrCode.Internal.Decoder().decode(matrix, null).Text;
        }

        private static X509Certificate2 SelfSigned(ECDsa key) =>
            new CertificateRequest("CN=Jan Testowy", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

        private static X509Certificate2 SelfSigned(RSA key) =>
            new CertificateRequest("CN=Sprzedawca", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

        private static byte[] C14n(XmlNode node)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.AppendChild(document.ImportNode(node is XmlDocument d ? d.DocumentElement : node, true));
            var transform = new XmlDsigExcC14NTransform();
            transform.LoadInput(document);
            return ((MemoryStream)transform.GetOutput()).ToArray();
        }

        private static void AssertSignatureVerifies(string xml, ECDsa publicKey)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            var ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            var signedInfo = document.SelectSingleNode("//ds:SignedInfo", ns);
            var signatureValue = Convert.FromBase64String(document.SelectSingleNode("//ds:SignatureValue", ns).InnerText);
            Assert.True(publicKey.VerifyData(C14n(signedInfo), signatureValue, HashAlgorithmName.SHA256));

            var references = signedInfo.SelectNodes("ds:Reference", ns).Cast<XmlElement>().ToList();
            Assert.Equal(2, references.Count);
            var unsigned = new XmlDocument { PreserveWhitespace = true };
            unsigned.LoadXml(xml);
            unsigned.DocumentElement.RemoveChild(unsigned.DocumentElement.LastChild);
            foreach (var reference in references)
            {
                string uri = reference.GetAttribute("URI");
                XmlNode target = uri == "" ? unsigned : document.SelectSingleNode($"//*[@Id='{uri.Substring(1)}']");
                Assert.Equal(reference.SelectSingleNode("ds:DigestValue", ns).InnerText, Convert.ToBase64String(SHA256.HashData(C14n(target))));
            }
        }

        [Fact]
        public void Sign_WritesXadesSignatureThatVerifiesWithTheCertificate()
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            string certificatePem = SelfSigned(key).ExportCertificatePem();
            const string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Faktura xmlns=\"http://example.test/fa\">\n  <Opis>Zażółć gęślą jaźń</Opis>\n</Faktura>";
            File.WriteAllText(P("in.xml"), xml);
            File.WriteAllText(P("cert.pem"), certificatePem);

            Run("sign", P("in.xml"), P("out.xml"), Convert.ToBase64String(key.ExportPkcs8PrivateKey()), P("cert.pem"));
            AssertSignatureVerifies(File.ReadAllText(P("out.xml")), key);

            var pbe = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000);
            string encryptedPem = key.ExportEncryptedPkcs8PrivateKeyPem("Haslo-123", pbe);
            AssertSignatureVerifies(XadesSigner.SignEcdsaSha256(xml, certificatePem, encryptedPem, "Haslo-123"), key);
        }

        [Fact]
        public void QrFree_EncodesTheFileTextAsUtf8()
        {
            const string text = "Zażółć gęślą jaźń – FV/1/2026";
            File.WriteAllText(P("free.txt"), text);
            Run("qr_free", P("free.txt"), P("free.jpg"));
            Assert.Equal(text, ReadQr(File.ReadAllBytes(P("free.jpg"))));
        }

        [Fact]
        public void QrOnline_EncodesTheInvoiceUrlAndRejectsAnUnknownEnvironment()
        {
            Run("qr_online", "TEST2", "5265877635", "14-12-2026", Hash, P("on.jpg"));
            Assert.Equal($"https://qr-test.ksef.mf.gov.pl/invoice/5265877635/14-12-2026/{HashUrl}", ReadQr(File.ReadAllBytes(P("on.jpg"))));

            Assert.Throws<ArgumentException>(() => Run("qr_online", "TEST3", "5265877635", "14-12-2026", Hash, P("x.jpg")));
        }

        // Splits a certificate URL into the signed part (without https://) and the decoded signature.
        private static (byte[] Data, byte[] Signature) SplitSigned(string url, string expectedPrefix)
        {
            Assert.StartsWith(expectedPrefix, url);
            int last = url.LastIndexOf('/');
            return (Encoding.UTF8.GetBytes(url.Substring(0, last).Replace("https://", "")), Base64UrlEncoder.DecodeBytes(url.Substring(last + 1)));
        }

        [Fact]
        public void QrOffline_Pfx_SignsTheUrlWithRsaPssAndFallsBackToTheNip()
        {
            using var key = RSA.Create(2048);
            using var certificate = SelfSigned(key);
            File.WriteAllBytes(P("c.pfx"), certificate.Export(X509ContentType.Pfx, "123"));

            Run("qr_offline", P("c.pfx"), "TEST2", "5265877635", Hash, P("off.jpg"), "");

            var (data, signature) = SplitSigned(ReadQr(File.ReadAllBytes(P("off.jpg"))),
                $"https://qr-test.ksef.mf.gov.pl/certificate/Nip/5265877635/5265877635/{certificate.SerialNumber}/{HashUrl}/");
            Assert.True(key.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        }

        [Fact]
        public void QrOffline_RsaKeyFile_SignsTheCertificateUrlWithRsaPss()
        {
            using var key = RSA.Create(2048);
            File.WriteAllBytes(P("k.rsa"), key.ExportPkcs8PrivateKey());

            Run("qr_offline", P("k.rsa"), "TEST2", "01F2", "5265877635", Hash, P("off.jpg"), "");

            var (data, signature) = SplitSigned(ReadQr(File.ReadAllBytes(P("off.jpg"))),
                $"https://qr-test.ksef.mf.gov.pl/certificate/Nip/5265877635/5265877635/01F2/{HashUrl}/");
            Assert.True(key.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        }

        [Theory]
        [InlineData("ecd")]
        [InlineData("key")]
        [InlineData("base64")]
        public void QrOffline_EcKey_SignsTheCertificateUrlWithEcdsa(string form)
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            string keyArgument = form == "base64" ? Convert.ToBase64String(key.ExportPkcs8PrivateKey()) : P("k." + form);
            if (form == "ecd") File.WriteAllBytes(keyArgument, key.ExportPkcs8PrivateKey());
            if (form == "key") File.WriteAllText(keyArgument, key.ExportEncryptedPkcs8PrivateKeyPem("1234567890!Abcd",
                new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000)));

            Run("qr_offline", keyArgument, "TEST2", "01F2", "5265877635", Hash, P("off.jpg"), "1111111111");

            var (data, signature) = SplitSigned(ReadQr(File.ReadAllBytes(P("off.jpg"))),
                $"https://qr-test.ksef.mf.gov.pl/certificate/Nip/1111111111/5265877635/01F2/{HashUrl}/");
            Assert.True(key.VerifyData(data, signature, HashAlgorithmName.SHA256));
        }

        [Fact]
        public void QrOffline_KeyFile_IsDecryptedWithThePasswordFromTheSettings()
        {
            var settings = (System.Configuration.ApplicationSettingsBase)typeof(XadesSigner).Assembly.GetType("ksef.Properties.Settings").GetProperty("Default").GetValue(null);
            object configured = settings["KeyFilePassword"];
            settings["KeyFilePassword"] = "Inne!Haslo-2";
            try
            {
                using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                File.WriteAllText(P("k.key"), key.ExportEncryptedPkcs8PrivateKeyPem("Inne!Haslo-2",
                    new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000)));
                Run("qr_offline", P("k.key"), "TEST2", "01F2", "5265877635", Hash, P("off.jpg"), "");
                Assert.True(File.Exists(P("off.jpg")));
            }
            finally
            {
                settings["KeyFilePassword"] = configured;
            }
        }

        [Fact]
        public void Rsa_EncryptsTheFileWithOaepSha256ForTheCertificate()
        {
            using var key = RSA.Create(2048);
            File.WriteAllText(P("cert.pem"), SelfSigned(key).ExportCertificatePem());
            byte[] plain = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(P("plain.bin"), plain);

            Run("rsa", P("cert.pem"), P("plain.bin"), P("enc.txt"));

            Assert.Equal(plain, key.Decrypt(Convert.FromBase64String(File.ReadAllText(P("enc.txt"))), RSAEncryptionPadding.OaepSHA256));
        }

        [Theory]
        [InlineData("pk_decode")]
        [InlineData("pk_decode_base64")]
        public void PkDecode_WritesTheDecryptedKeyAsDerAndRejectsAWrongPassword(string command)
        {
            // A fixed key: with a fresh salt, about one wrong password in 250 decrypts to valid CBC padding
            // and is then reported as malformed PEM. For this one "zle-haslo" always fails on padding.
            const string pem = "-----BEGIN ENCRYPTED PRIVATE KEY-----\n"
                + "MIHsMFcGCSqGSIb3DQEFDTBKMCkGCSqGSIb3DQEFDDAcBAhRCpiWHZNiVwICA+gw\n"
                + "DAYIKoZIhvcNAgkFADAdBglghkgBZQMEASoEEPbt5lKeCqcSdd32Z0xDzt0EgZAz\n"
                + "hDs+Z8VI5gb0d8PaeNzUOwwe10A/fvkkm+jfEYY/xbFZ/0bqVdeC8zVNgOySBHev\n"
                + "V82TLBQFwMzb2Z9pGi1MxbheZRlNtWUsfF9pnI9Csu4aWol4UnFKYLdFpV8y/19q\n"
                + "jLUepUx98uYo5xPgAu9zAckSv3Z2l2AtlJA7Y2UdCWvUQNev9qC2BjreAPBi1KI=\n"
                + "-----END ENCRYPTED PRIVATE KEY-----\n";
            using var key = ECDsa.Create();
            key.ImportFromEncryptedPem(pem, "Tajne!Haslo1");
            File.WriteAllText(P("enc.pem"), pem);
            string source = command == "pk_decode" ? P("enc.pem") : Convert.ToBase64String(Encoding.UTF8.GetBytes(pem));
            string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

            Run(command, source, B64("Tajne!Haslo1"), P("key.der"));

            using var decoded = ECDsa.Create();
            decoded.ImportPkcs8PrivateKey(File.ReadAllBytes(P("key.der")), out _);
            Assert.Equal(key.ExportParameters(true).D, decoded.ExportParameters(true).D);
            Assert.Throws<CryptographicException>(() => Run(command, source, B64("zle-haslo"), P("bad.der")));
        }

        [Fact]
        public void Csr_WritesAVerifiedRequestAndTheMatchingKey()
        {
            File.WriteAllText(P("in.json"), "{\"commonName\":\"Jan Kowalski\",\"countryName\":\"PL\",\"givenName\":\"Jan\",\"surname\":\"Kowalski\","
                + "\"serialNumber\":\"PNOPL-80010112345\",\"organizationIdentifier\":\"VATPL-5265877635\",\"organizationName\":\"Firma \\\"Alfa\\\", Sp. z o.o.\"}");

            Run("csr", P("in.json"), P("out.csr"), P("out.key"));

            string csr = File.ReadAllText(P("out.csr"));
            Assert.DoesNotContain("-----", csr);
            var request = CertificateRequest.LoadSigningRequest(Convert.FromBase64String(csr), HashAlgorithmName.SHA256);
            var subject = request.SubjectName.EnumerateRelativeDistinguishedNames()
                .ToDictionary(n => n.GetSingleElementType().Value, n => n.GetSingleElementValue());
            Assert.Equal("Jan Kowalski", subject["2.5.4.3"]);
            Assert.Equal("Jan", subject["2.5.4.42"]);
            Assert.Equal("VATPL-5265877635", subject["2.5.4.97"]);
            Assert.Equal("PNOPL-80010112345", subject["2.5.4.5"]);
            Assert.Equal("Firma \"Alfa\", Sp. z o.o.", subject["2.5.4.10"]);

            using var key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(File.ReadAllBytes(P("out.key")), out _);
            var requestPoint = request.PublicKey.GetECDsaPublicKey().ExportParameters(false).Q;
            var keyPoint = key.ExportParameters(false).Q;
            Assert.Equal(requestPoint.X.Concat(requestPoint.Y), keyPoint.X.Concat(keyPoint.Y));

            File.WriteAllText(P("null.json"), "null");
            Assert.Contains("Wystąpił błąd", Run("csr", P("null.json"), P("n.csr"), P("n.key")));
            Assert.False(File.Exists(P("n.csr")) || File.Exists(P("n.key")));
        }

        [Fact]
        public void QrCodeService_AddsALabelStripAndResizes()
        {
            var service = new QrCodeService();
            byte[] qr = service.GenerateQrCode("https://example.test/", 20, 300);

            using var labelled = SKBitmap.Decode(service.AddLabelToQrCode(qr, "FV/1/2026 KSeF", 14));
            Assert.Equal(300, labelled.Width);
            Assert.True(labelled.Height > 310);
            int dark = 0;
            for (int y = 300; y < labelled.Height; y++)
                for (int x = 0; x < labelled.Width; x++)
                    if (labelled.GetPixel(x, y).Red < 100) dark++;
            Assert.True(dark > 20);

            using var resized = SKBitmap.Decode(service.ResizePng(qr, 150, 120));
            Assert.Equal((150, 120), (resized.Width, resized.Height));
        }
    }
}

/*
 * Reads subject data from a JSON file, creates a new NIST P-256 ECDSA key pair, and writes a
 * SHA-256-signed certificate signing request plus the matching private key to disk. Main takes the
 * JSON path, CSR output path and key output path from args[1], args[2] and args[3]. It turns the
 * non-empty fields of CsrInputData into a quoted distinguished name and lets CertificateRequest
 * produce the DER request, which PemEncode turns into Base64 text. The private key goes through
 * ExportPrivateKeyBinary(ECDsa), which resolves the curve in Bouncy Castle via
 * MapNetNameToBouncyCastle and emits PKCS#8 DER.
 */
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CSR
{
    // Struktura pomocnicza do bezpiecznego odczytu pliku JSON
    public class CsrInputData
    {
        /// <summary>
        /// JSON keys are matched by the camelCase names in JsonProperty; a key that is absent
        /// leaves its property null, and Main then leaves that attribute out of the name.
        /// </summary>
        [JsonProperty("commonName")]
        public string CommonName { get; set; }

        [JsonProperty("countryName")]
        public string CountryName { get; set; }

        [JsonProperty("givenName")]
        public string GivenName { get; set; }

        [JsonProperty("surname")]
        public string Surname { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("uniqueIdentifier")]
        public string UniqueIdentifier { get; set; }

        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }

        [JsonProperty("organizationIdentifier")]
        public string OrganizationIdentifier { get; set; }
    }

    public class CsrGenerate
    {
        /// <summary>
        /// args[0] holds the operation name and is not read here; fewer than four entries throws
        /// IndexOutOfRangeException. The JSON file is read before the try block, so a missing or
        /// unreadable file propagates to the caller instead of being printed in red.
        /// </summary>
        public void Main(string[] args)
        {
            string jsonContent = System.IO.File.ReadAllText(args[1]);

            Console.WriteLine("Rozpoczynam generowanie CSR na podstawie danych JSON...");

            try
            {
                // 2. Dekodowanie danych JSON do obiektu C#
                CsrInputData? inputData = JsonConvert.DeserializeObject<CsrInputData>(jsonContent);

                // DeserializeObject returns null when the JSON text is the literal null; the
                // exception is caught below and shown as a console message.
                if (inputData == null)
                {
                    throw new InvalidOperationException("Nie udało się sparsować danych wejściowych JSON.");
                }

                Console.WriteLine($"Pomyślnie wczytano dane dla: {inputData.CommonName}");

                // 3. Generowanie pary kluczy ECDSA (krzywa NIST P-256)
                using (ECDsa ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                {
                    // 4. Budowanie Distinguished Name (DN)

                    List<string> partsDn = new List<string>();

                    // The DN order follows the order of the lines below; empty fields are skipped.
                    // Each value is quoted (QuoteDnValue), so a comma, "=" or quote in it stays part of the value.
                    if (!string.IsNullOrEmpty(inputData.CommonName)) partsDn.Add($"CN={QuoteDnValue(inputData.CommonName)}");
                    if (!string.IsNullOrEmpty(inputData.CountryName)) partsDn.Add($"C={QuoteDnValue(inputData.CountryName)}");
                    if (!string.IsNullOrEmpty(inputData.OrganizationName)) partsDn.Add($"O={QuoteDnValue(inputData.OrganizationName)}");
                    if (!string.IsNullOrEmpty(inputData.SerialNumber)) partsDn.Add($"SERIALNUMBER={QuoteDnValue(inputData.SerialNumber)}");
                    if (!string.IsNullOrEmpty(inputData.Surname)) partsDn.Add($"SN={QuoteDnValue(inputData.Surname)}");
                    if (!string.IsNullOrEmpty(inputData.UniqueIdentifier)) partsDn.Add($"UID={QuoteDnValue(inputData.UniqueIdentifier)}");
                    // givenName and organizationIdentifier are written as their dotted X.520
                    // attribute OIDs rather than as short names.
                    if (!string.IsNullOrEmpty(inputData.GivenName)) partsDn.Add($"2.5.4.42={QuoteDnValue(inputData.GivenName)}");
                    if (!string.IsNullOrEmpty(inputData.OrganizationIdentifier)) partsDn.Add($"2.5.4.97={QuoteDnValue(inputData.OrganizationIdentifier)}");

                    // Parts are joined with a comma and space: with CommonName Test, CountryName
                    // PL and every other field empty, the result is CN="Test", C="PL". If all
                    // fields are empty the name is the empty string.
                    string distinguishedName = string.Join(", ", partsDn);
                    Console.WriteLine($"Wygenerowany Distinguished Name: {distinguishedName}");

                    // 5. Tworzenie obiektu CertificateRequest
                    var certificateRequest = new CertificateRequest(
                        new X500DistinguishedName(distinguishedName),
                        ecdsa,
                        HashAlgorithmName.SHA256
                    );

                    // 6. Eksport CSR w Base64
                    byte[] csrDer = certificateRequest.CreateSigningRequest();
                    // PemEncode returns only the Base64 text of the DER request followed by a line
                    // break, with no BEGIN or END lines, so the CSR file holds a single Base64
                    // line.
                    string csrPem = PemEncode(csrDer, "CERTIFICATE REQUEST");

                    // 7. Eksport Klucza Prywatnego w formacie BINARNYM (DER)
                    byte[] privateKeyDer = ExportPrivateKeyBinary(ecdsa);

                    // 8. Zapis wyników do plików na dysku
                    string csrPath = args[2];
                    // The key file receives raw PKCS#8 DER bytes while the CSR file is text;
                    // existing files at either path are overwritten.
                    string keyPath = args[3];

                    System.IO.File.WriteAllText(csrPath, csrPem);
                    System.IO.File.WriteAllBytes(keyPath, privateKeyDer);


                    Console.WriteLine("\nPomyślnie wygenerowano CSR i klucz prywatny.");
                    Console.WriteLine($" -> Plik CSR: {Path.GetFullPath(csrPath)}");
                    Console.WriteLine($" -> Plik klucza prywatnego: {Path.GetFullPath(keyPath)}");

                }
            }
            catch (Exception ex)
            {
                
                // Any exception from parsing, key export, curve lookup or file writing ends here.
                // Only its message is printed, and Main returns normally, so the caller cannot
                // tell success from failure by an exception.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"\nWystąpił błąd: {ex.Message}");
                Console.ResetColor();
                
            }
        }


        /// <summary>
        /// Converts an RSA key's full private parameters into a Bouncy Castle CRT key and returns
        /// it as PKCS#8 PrivateKeyInfo DER. Each byte array is read as an unsigned big-endian
        /// magnitude (sign 1), so a leading byte of 0x80 or more is not taken as negative.
        /// </summary>
        private static byte[] ExportPrivateKeyBinary(RSA rsa)
        {
            RSAParameters rsaParams = rsa.ExportParameters(true);

            // Konwersja na obiekt wspierający strukturę ASN.1 w BouncyCastle
            var bcPrivateKey = new RsaPrivateCrtKeyParameters(
                new BigInteger(1, rsaParams.Modulus),
                new BigInteger(1, rsaParams.Exponent),
                new BigInteger(1, rsaParams.D),
                new BigInteger(1, rsaParams.P),
                new BigInteger(1, rsaParams.Q),
                new BigInteger(1, rsaParams.DP),
                new BigInteger(1, rsaParams.DQ),
                new BigInteger(1, rsaParams.InverseQ)
            );

            // Zwróć dane binarnie w czystej postaci
            return Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory
                .CreatePrivateKeyInfo(bcPrivateKey)
                .GetDerEncoded();
        }




        // Zamiana nazwy krzywej z 'nistP256' na obsługiwaną przez BouncyCastle 'secp256r1'
        private static string MapNetNameToBouncyCastle(string netCurveName)
        {
            // Unknown names are returned unchanged, so a name Bouncy Castle already knows still
            // works and any other name makes the table lookup in ExportPrivateKeyBinary return
            // null. Example: nistP384 and ECDSA_P384 both map to secp384r1.
            switch (netCurveName)
            {
                case "nistP256": return "secp256r1";
                case "nistP384": return "secp384r1";
                case "nistP521": return "secp521r1";
                case "ECDSA_P256": return "secp256r1";
                case "ECDSA_P384": return "secp384r1";
                case "ECDSA_P521": return "secp521r1";
                default: return netCurveName; 
            }
        }
        

        /// <summary>
        /// Exports D and the curve from the .NET key and resolves the curve by name in
        /// ECNamedCurveTable. It then wraps D with that curve's domain parameters (curve, generator
        /// G, order N, cofactor H, seed) before encoding PKCS#8 DER. A curve whose OID has no
        /// friendly name is rejected with NotSupportedException.
        /// </summary>
        private static byte[] ExportPrivateKeyBinary(ECDsa ecdsa)
        {
            ECParameters ecParams = ecdsa.ExportParameters(true);


            // Ekstrakcja nazwy krzywej eliptycznej z parametrów
            string incomingName = ecParams.Curve.Oid.FriendlyName;

            // Zawsze jawny string dla BC.NET
            if (string.IsNullOrEmpty(incomingName))
                throw new NotSupportedException("Nie można zidentyfikować nazwy krzywej eliptycznej.");

            // --- Tłumaczenie dla Bouncy Castle ---
            string bcCurveName = MapNetNameToBouncyCastle(incomingName);

            // Pobierz obiekt definicji krzywej po nazwie rozpoznawanej przez Bouncy Castle (np. secp256r1)
            var x9ecParameters = Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetByName(bcCurveName);

            if (x9ecParameters == null)
            {
                // A null lookup means the mapped name is not in Bouncy Castle's named-curve table;
                // the message shows both the mapped and the .NET name.
                throw new NotSupportedException($"Krzywa o nazwie '{bcCurveName}' (przetłumaczona z '{incomingName}') nie jest obsługiwana przez Bouncy Castle.");
            }


            var bcPrivateKey = new Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters(
                new Org.BouncyCastle.Math.BigInteger(1, ecParams.D),
                new Org.BouncyCastle.Crypto.Parameters.ECDomainParameters(
                    x9ecParameters.Curve,
                    x9ecParameters.G,
                    x9ecParameters.N,
                    x9ecParameters.H,
                    x9ecParameters.GetSeed()
                )
            );

            // Zwróć surowy blok ASN.1 (DER)

            return Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory
                .CreatePrivateKeyInfo(bcPrivateKey)
                .GetDerEncoded();
        }

        // Eksport do czystego formatu PEM klasy RSA
        private static string ExportPrivateKey(RSA rsa)
        {
            // Performs the same parameter conversion as the RSA ExportPrivateKeyBinary, but writes
            // the result through PemWriter, so it returns PEM text with BEGIN and END lines
            // instead of DER bytes.
            RSAParameters rsaParams = rsa.ExportParameters(true);
            var bcPrivateKey = new RsaPrivateCrtKeyParameters(
                new BigInteger(1, rsaParams.Modulus),
                new BigInteger(1, rsaParams.Exponent),
                new BigInteger(1, rsaParams.D),
                new BigInteger(1, rsaParams.P),
                new BigInteger(1, rsaParams.Q),
                new BigInteger(1, rsaParams.DP),
                new BigInteger(1, rsaParams.DQ),
                new BigInteger(1, rsaParams.InverseQ)
            );

            using var stringWriter = new StringWriter();
            var pemWriter = new PemWriter(stringWriter);
            pemWriter.WriteObject(bcPrivateKey);

            return stringWriter.ToString();
        }



        // Quoted DN value; a quote inside it is doubled.
        private static string QuoteDnValue(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

        // Kodowanie danych do Base64 (bez nagłówków PEM)
        private static string PemEncode(byte[] data, string label)
        {
            // Produces one unwrapped Base64 line followed by Environment.NewLine; a 3-byte input
            // gives 4 characters plus the line break.
            var sb = new StringBuilder();
            
            sb.AppendLine(Convert.ToBase64String(data));
            return sb.ToString();
        }
    }
}

/*
 * Loads a key from PEM text or a PEM file, decrypting it with a password when the PEM is
 * encrypted, and can save a loaded private key as PKCS#8 DER. Both load methods give the password
 * to PemReader through the nested PasswordFinder. They return the private half of a key pair, or
 * any other key parameter object as is. Bouncy Castle failures are translated into .NET
 * exceptions: a wrong-password-style failure becomes CryptographicException, a malformed PEM
 * becomes FormatException, and anything else becomes CryptographicException with the original kept
 * as the inner exception.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;

namespace KSeF.Client.Api.Services
{
    public class PrivateKeyDecoder
    {
        



        public static AsymmetricKeyParameter DecryptPrivateKeyFromString(string privateKeyContent, string password)
        {
            try
            {
                using var stringReader = new StringReader(privateKeyContent);

                // Zamiast StreamReader używamy tego samego konstruktora PemReader, który przyjmie nasze złożone hasło
                var pemReader = new PemReader(stringReader, new PasswordFinder(password));

                // ReadObject reads the first PEM object; a null or unrecognized result falls
                // through to the InvalidDataException below.
                object pemObject = pemReader.ReadObject();

                // Zakładając PEM (AsymmetricCipherKeyPair) lub sam klucz (AsymmetricKeyParameter)
                if (pemObject is AsymmetricCipherKeyPair keyPair)
                {
                    return keyPair.Private;
                }
                else if (pemObject is AsymmetricKeyParameter privateKey)
                {
                    return privateKey;
                }
                else
                {
                    // This is thrown inside the try, so the last catch rewraps it as a
                    // CryptographicException whose message starts with the generic
                    // unexpected-error text.
                    throw new InvalidDataException("Nie udało się odnaleźć klucza prywatnego w podanej treści.");
                }
            }
            // Mapowanie błędów BouncyCastle na klasyczne wyjątki .NET
            catch (Exception ex) when (ex is PemException && ex.InnerException is InvalidCipherTextException ||
                                       ex.Message?.ToLower().Contains("mac check failed") == true ||
                                       ex.Message?.ToLower().Contains("padding") == true)
            {
                // The filter groups as (PemException caused by InvalidCipherTextException) or a
                // message mentioning mac check failed or padding. The text checks therefore apply
                // to any exception type, not only PemException.
                throw new CryptographicException("Błąd deszyfrowania klucza. Najprawdopodobniej podano nieprawidłowe hasło.", ex);
            }
            catch (Exception ex) when (ex is PemException)
            {
                // Reached only by a PemException that the password filter above did not match.
                throw new FormatException("Treść klucza ma nieprawidłowy format PEM lub jest uszkodzona.", ex);
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Wystąpił nieoczekiwany błąd podczas przetwarzania klucza: " + ex.Message, ex);
            }
        }





        public static AsymmetricKeyParameter DecryptPrivateKeyFromFile(string encryptedKeyFilePath, string password)
        {
            try
            {
                using var reader = new StreamReader(encryptedKeyFilePath);

                var pemReader = new PemReader(reader, new PasswordFinder(password));
                object pemObject = pemReader.ReadObject();

                if (pemObject is AsymmetricCipherKeyPair keyPair)
                {
                    return keyPair.Private;
                }
                else if (pemObject is AsymmetricKeyParameter privateKey)
                {
                    return privateKey;
                }
                else
                {
                    throw new InvalidDataException("Nie udało się odnaleźć klucza prywatnego w pliku PEM.");
                }
            }
            catch (Exception ex) when (ex is PemException && ex.InnerException is InvalidCipherTextException ||
                                       ex.Message?.ToLower().Contains("mac check failed") == true ||
                                       ex.Message?.ToLower().Contains("padding") == true)
            {
                throw new CryptographicException("Błąd deszyfrowania klucza. Najprawdopodobniej podano nieprawidłowe hasło.", ex);
            }
            catch (Exception ex) when ((ex is FileNotFoundException || ex is IOException) && !(ex is PemException))
            {
                // File-system errors are rethrown unchanged, so callers see the original
                // FileNotFoundException or IOException; PemException is excluded so that it
                // reaches the FormatException mapping next.
                throw;
            }
            catch (Exception ex) when (ex is PemException)
            {
                throw new FormatException("Plik klucza ma nieprawidłowy format PEM lub jest uszkodzony.", ex);
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Wystąpił nieoczekiwany błąd podczas przetwarzania klucza: " + ex.Message, ex);
            }
        }

        public static void SaveRawPrivateKeyBytes(AsymmetricKeyParameter privateKey, string outputFilePath)
        {
            try
            {
                // Generowanie w pełni zgodnego z ASN.1 bloku informacji o kluczu prywatnym (PKCS#8)
                PrivateKeyInfo privateKeyInfo = PrivateKeyInfoFactory.CreatePrivateKeyInfo(privateKey);
                // The key is encoded as PKCS#8 PrivateKeyInfo DER and overwrites any file at
                // outputFilePath. I/O failures are rewrapped as IOException, and any other
                // failure, including an unsupported key type, as a plain Exception; both keep the
                // original as the inner exception.
                byte[] privateKeyRawBytes = privateKeyInfo.GetDerEncoded();

                // Zapis binarny (DER) na dysk
                File.WriteAllBytes(outputFilePath, privateKeyRawBytes);
            }
            catch (IOException ex)
            {
                throw new IOException("Błąd podczas zapisu binarnego pliku klucza na dysk: " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new Exception("Wystąpił nieoczekiwany błąd podczas kodowania lub zapisu klucza: " + ex.Message, ex);
            }
        }

        // Klasa pomocnicza realizująca interfejs IPasswordFinder
        private class PasswordFinder : IPasswordFinder
        {
            private readonly char[] _password;

            public PasswordFinder(string password)
            {
                // Przechowujemy hasło jako tablicę znaków, konwertując ewentualny null na pusty string
                _password = (password ?? string.Empty).ToCharArray();
            }

            /// <summary>
            /// Each call returns a fresh copy, so anything the reader does to the returned array
            /// leaves the stored password unchanged.
            /// </summary>
            public char[] GetPassword()
            {
                // Zwracamy kopię hasła dla mechanizmu deszyfrowania
                return (char[])_password.Clone();
            }
        }
    }
}

// Stand-in SMTP server for the `email` command, since no mail server runs here; the SmtpServer package does the SMTP work.
// Usage: SmtpStub <port> <mail folder> <certificate PEM path> <password>
// It listens on 127.0.0.1 only and offers STARTTLS with a self-signed certificate for localhost made at start and
// written as PEM to the given path (the client trusts it through SSL_CERT_FILE). It requires AUTH, accepts only
// the given password, and saves each message, as received, to a .eml file in the mail folder.
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SmtpStub
{
    class Program
    {
        static async Task Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string mailFolder = args[1];
            string password = args[3];
            Directory.CreateDirectory(mailFolder);

            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var alternativeNames = new SubjectAlternativeNameBuilder();
            alternativeNames.AddDnsName("localhost");
            request.CertificateExtensions.Add(alternativeNames.Build());
            using var selfSigned = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllText(args[2], selfSigned.ExportCertificatePem());
            // SslStream on Linux takes the key from a certificate loaded out of PKCS#12.
            var certificate = X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pkcs12), null);

            var options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(endpoint => endpoint
                    .Endpoint(new IPEndPoint(IPAddress.Loopback, port))
                    .Certificate(certificate)
                    .AuthenticationRequired(true))
                .Build();

            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(new DelegatingUserAuthenticator((user, pass) => pass == password));
            services.Add(new FolderMessageStore(mailFolder));

            Console.WriteLine($"SMTP stand-in listening on 127.0.0.1:{port}, mail saved to {mailFolder}");
            await new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
        }
    }

    class FolderMessageStore : MessageStore
    {
        private readonly string _folder;

        public FolderMessageStore(string folder)
        {
            _folder = folder;
        }

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            string path = Path.Combine(_folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.eml");
            await using var file = File.Create(path);
            foreach (var segment in buffer)
            {
                await file.WriteAsync(segment, cancellationToken);
            }
            return SmtpResponse.Ok;
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MimeKit;
using Xunit;

namespace RSACryptoConsoleApp.Tests
{
    public class EmailTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("mail").FullName;
        private readonly Process _stub;
        private readonly int _port;
        private readonly Encoding _cp1250;

        public EmailTests()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _cp1250 = Encoding.GetEncoding(1250);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _stub = Start("SmtpStub.dll", null, _port.ToString(), P("mail"), P("smtp.pem"), "Sekret!Ł");
            for (int i = 0; i < 300; i++)
            {
                try { new TcpClient("127.0.0.1", _port).Dispose(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            _stub.Kill();
            _stub.WaitForExit();
            Directory.Delete(_dir, true);
        }

        private string P(string name) => Path.Combine(_dir, name);

        private static Process Start(string dll, string certFile, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (var arg in args) info.ArgumentList.Add(arg);
            if (certFile != null) info.Environment["SSL_CERT_FILE"] = certFile;
            return Process.Start(info);
        }

        private string SendMail(string password)
        {
            string B64(string s) => Convert.ToBase64String(_cp1250.GetBytes(s));
            using var program = Start("RSACryptoConsoleApp.dll", P("smtp.pem"), "email", $"localhost:{_port}", "nadawca@example.test (Firma Łódź)",
                "a@example.test; b@example.test", "reply@example.test", B64(password), B64("Faktura – źdźbło"),
                P("body.html"), P("list.txt"), P("err.txt"), "1");
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            return output;
        }

        [Fact]
        public void Email_DeliversThroughStarttlsWithAuthAndReportsARefusal()
        {
            File.WriteAllText(P("body.html"), "<p>Zażółć gęślą jaźń</p>", _cp1250);
            File.WriteAllText(P("faktura.xml"), "<Faktura/>");
            File.WriteAllText(P("list.txt"), P("faktura.xml") + "\n" + P("brak.pdf"));

            string output = SendMail("Sekret!Ł");

            var message = MimeMessage.Load(Directory.GetFiles(P("mail")).Single());
            Assert.Contains("E-mail został wysłany", output);
            Assert.Equal("Firma Łódź", message.From.Mailboxes.Single().Name);
            Assert.Equal(new[] { "a@example.test", "b@example.test" }, message.To.Mailboxes.Select(m => m.Address));
            Assert.Equal("reply@example.test", message.ReplyTo.Mailboxes.Single().Address);
            Assert.Equal("Faktura – źdźbło", message.Subject);
            Assert.Equal("<p>Zażółć gęślą jaźń</p>", message.HtmlBody);
            Assert.Equal("faktura.xml", message.Attachments.Single().ContentType.Name);

            SendMail("zle");

            Assert.Contains("authentication", File.ReadAllText(P("err.txt"), _cp1250));
            Assert.Single(Directory.GetFiles(P("mail")));
        }
    }
}

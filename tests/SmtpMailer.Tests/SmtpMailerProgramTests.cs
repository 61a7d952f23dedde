/*
 * Runs the mail tool end to end against a netDumbster SMTP server on loopback, using a fresh
 * temporary folder for input files. Most tests call the tool's entry point in-process with console
 * output captured, then parse the one received message with MimeKit and check recipients, headers,
 * bodies, embedded resources and attachments. xUnit creates a new instance for each test, so each
 * test gets its own server and folder, and Dispose removes both. The confirm test instead starts
 * the built program as a child process under script, so it has a terminal to read typed keys from.
 */
using lorsarix.Utils;
using MimeKit;
using netDumbster.smtp;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace SmtpMailer.Tests
{
	public class SmtpMailerProgramTests : IDisposable
	{
		/// <summary>
		/// A random port lets test instances run side by side without clashing.
		/// </summary>
		private readonly SimpleSmtpServer server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
		private readonly string folder = Directory.CreateTempSubdirectory().FullName;

		public void Dispose()
		{
			server.Stop();
			Directory.Delete(folder, true);
		}

		private string[] Mail(params string[] args)
		{
			// The extra arguments follow the four required ones, and the parser keeps the last
			// value of a repeated key, so Mail("-port=abc") replaces the real port.
			return new[] { "-server=127.0.0.1", "-port=" + server.Configuration.Port, "-to=alici@mail.example", "-from=gonderen@mail.example" }.Concat(args).ToArray();
		}

		private string WriteFile(string name, string content)
		{
			string path = Path.Combine(folder, name);
			File.WriteAllText(path, content);
			return path;
		}

		/// <summary>
		/// Redirects Console.Out for the call and restores it in finally, even when the invoked
		/// Main throws.
		/// </summary>
		private static (int, string) Run(params string[] args)
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				// Main's string[] is wrapped in object[] because Invoke takes a parameter list;
				// the output is read only after the call returns, since tuple elements evaluate
				// left to right.
				return ((int)typeof(ArgumentsParser).Assembly.EntryPoint.Invoke(null, new object[] { args }), output.ToString());
			}
			finally
			{
				Console.SetOut(console);
			}
		}

		private MimeMessage Received()
		{
			// Exactly one message must have arrived before its raw data is parsed as UTF-8.
			Assert.Equal(1, server.ReceivedEmailCount);
			return MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(server.ReceivedEmail[0].Data)));
		}

		[Fact]
		public void NoArgumentsPrintsUsage()
		{
			(int code, string output) = Run();
			Assert.Equal(0, code);
			Assert.Contains("Örnek parametreler:", output);
			Assert.Contains("-attachment=<ek1;ek2>", output);
			Assert.Contains("-confirm", output);
		}

		[Fact]
		public void MistakesAreReportedAndNothingIsSent()
		{
			string body = WriteFile("body.html", "<p>Merhaba</p>");
			string missing = Path.Combine(folder, "yok.txt");
			(string[], string)[] cases =
			{
				(Mail("-body=Merhaba", "-file=" + body), "Mail gövdesi için body veya file anahtarlarından yalnızca biri geçerli olabilir."),
				(Mail("-username=kullanici"), "Her username için bir password bulunmalıdır."),
				(Mail("-password=sifre"), "Her username için bir password bulunmalıdır."),
				(Mail("-priority=Urgent"), "Geçersiz priority değeri 'Urgent'"),
				(Mail("-file=" + missing), "Mail gövdesi olarak kullanılacak " + missing + " dosyası bulunamadı."),
				(Mail("-attachment=" + body + ";" + missing), "'" + missing + "' ile gösterilen ek dosya bulunamadı!"),
				(Mail("-port=abc"), "Port: 'abc'"),
				(new[] { "-to=alici@mail.example", "-from=gonderen@mail.example" }, "Eksik parametre. server, to ve from anahtarları kesinlikle geçilmelidir."),
			};
			// Each case must exit with 1 and print its message; the check after the loop shows
			// that no case sent anything.
			foreach ((string[] args, string message) in cases)
			{
				(int code, string output) = Run(args);
				Assert.Equal(1, code);
				Assert.Contains(message, output);
			}
			Assert.Equal(0, server.ReceivedEmailCount);
		}

		[Fact]
		public void SendsTextMail()
		{
			(int code, string output) = Run("-server=127.0.0.1", "-port=" + server.Configuration.Port, "-to=a@mail.example;b@mail.example", "-from=gonderen@mail.example", "-cc=c@mail.example", "-bcc=d@mail.example", "-subject=Konu", "-priority=high", "-body=<b>Merhaba</b> dünya");
			Assert.Equal(0, code);
			Assert.Contains("M A I L   G Ö N D E R İ L D İ !", output);
			MimeMessage message = Received();
			SmtpMessage mail = server.ReceivedEmail[0];
			// The ';' separated -to value becomes two recipients in the given order.
			Assert.Equal(new[] { "a@mail.example", "b@mail.example" }, mail.ToAddresses.Select(address => address.Address));
			Assert.Equal("c@mail.example", mail.CcAddresses.Single().Address);
			Assert.Equal("d@mail.example", mail.BccAddresses.Single().Address);
			Assert.Equal("Konu", message.Subject);
			Assert.Equal(MessageImportance.High, message.Importance);
			// The text body is the HTML with its tags stripped, so "<b>Merhaba</b> dünya" becomes
			// "Merhaba dünya".
			Assert.Equal("Merhaba dünya", message.TextBody);
			Assert.Equal("<b>Merhaba</b> dünya", message.HtmlBody);
		}

		[Fact]
		public void EmbedsResourcesOfHtmlFile()
		{
			byte[] logo = { 137, 80, 78, 71, 1, 2, 3 };
			File.WriteAllBytes(Path.Combine(folder, "logo.png"), logo);
			// The page uses the same local image twice and also has an external link, a mailto
			// link, an in-page anchor and a link to a file that does not exist.
			string page = WriteFile("page.html", "<h1 id=\"top\">Merhaba</h1><img src=\"logo.png\"><a href=\"http://site.example/\">site</a><img src=\"logo.png\"><a href=\"mailto:kerem@mail.example\">yaz</a><a href=\"#top\">yukari</a><a href=\"yok.html\">yok</a>");
			(int code, string output) = Run(Mail("-file=" + page));
			Assert.Equal(0, code);
			Assert.DoesNotContain("hata", output);
			MimeMessage message = Received();
			// The element texts are joined with no separators between them.
			Assert.Equal("Merhabasiteyazyukariyok", message.TextBody);
			// Both img sources point to one content ID, so a repeated image is embedded once;
			// every link other than an image keeps its value.
			Assert.Equal("<h1 id=\"top\">Merhaba</h1><img src=\"cid:cid:linkedResource0\"><a href=\"http://site.example/\">site</a><img src=\"cid:cid:linkedResource0\"><a href=\"mailto:kerem@mail.example\">yaz</a><a href=\"#top\">yukari</a><a href=\"yok.html\">yok</a>", message.HtmlBody);
			MimePart resource = Assert.Single(message.BodyParts.OfType<MimePart>(), part => part.ContentId != null);
			Assert.Equal("cid:linkedResource0", resource.ContentId);
			MemoryStream content = new MemoryStream();
			resource.Content.DecodeTo(content);
			Assert.Equal(logo, content.ToArray());
		}

		[Fact]
		public void AttachesFiles()
		{
			string first = WriteFile("ek1.txt", "birinci ek");
			string second = WriteFile("ek2.txt", "ikinci ek");
			(int code, _) = Run(Mail("-body=Ekler", "-attachment=" + first + ";" + second));
			Assert.Equal(0, code);
			// Attachments keep their argument order, file names and contents.
			Assert.Equal(new[] { ("ek1.txt", "birinci ek"), ("ek2.txt", "ikinci ek") }, Received().Attachments.OfType<MimePart>().Select(part => (part.FileName, new StreamReader(part.Content.Open()).ReadToEnd())));
		}

		/// <summary>
		/// With h the mail is declined and exit is 0; with xe it is still sent, so x does not end
		/// the prompt; with ek against a stopped server, sending fails and exit is 1.
		/// </summary>
		[Theory]
		[InlineData("h", true, 0, 0)]
		[InlineData("xe", true, 0, 1)]
		[InlineData("ek", false, 1, 0)]
		public void ConfirmAsksBeforeSending(string keys, bool serverRuns, int exitCode, int sent)
		{
			if (!serverRuns)
				server.Stop();
			string program = Path.Combine(AppContext.BaseDirectory, "CommandLineEmailSendingTool.dll");
			string command = "dotnet " + program + " " + string.Join(" ", Mail("-subject=Onay", "-body=Merhaba", "-confirm"));
			// script -qec runs the command quietly in a pseudo-terminal, returns the child's exit
			// code and sends its typescript to /dev/null.
			ProcessStartInfo start = new ProcessStartInfo("script", new[] { "-qec", command, "/dev/null" }) { RedirectStandardInput = true, RedirectStandardOutput = true };
			using (Process process = Process.Start(start))
			{
				process.StandardInput.Write(keys);
				process.StandardInput.Flush();
				// Reading all output before WaitForExit stops a full output pipe from blocking the
				// child.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.Equal(exitCode, process.ExitCode);
				Assert.Contains("Onaylıyor musunuz? (e/h)", output);
			}
			Assert.Equal(sent, server.ReceivedEmailCount);
		}
	}
}

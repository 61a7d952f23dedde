/*
 * Sends one email built from command-line arguments. Main parses the arguments into a string
 * dictionary, and ValidateArguments checks them. If asked, ConfirmSend shows the details and waits
 * for a key, and SendMail then builds the message and sends it through an SMTP client. The body
 * goes out as a plain-text view with tags stripped and, when it is non-empty, as an HTML view from
 * CreateHtmlView, where local file references are embedded as linked resources. The exit code is 0
 * after printing usage, after sending, or when the user declines, and 1 on invalid arguments or
 * any exception.
 */
using lorsarix.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Text.RegularExpressions;

namespace SmtpMailer
{
	class SmtpMailerProgram
	{
		/// <summary>
		/// Argument names as they appear after the leading dash; the methods below test the same
		/// names as string literals.
		/// </summary>
		private const string ServerKey = "server";
		private const string ToKey = "to";
		private const string FromKey = "from";
		private const string SubjectKey = "subject";
		private const string BodyKey = "body";
		private const string FileKey = "file";
		private const string PortKey = "port";
		private const string DomainKey = "domain";
		private const string UserNameKey = "username";
		private const string PasswordKey = "password";
		private const string AttachmentKey = "attachment";
		private const string ConfirmKey = "confirm";
		private const string PriorityKey = "priority";
		private const string SslKey = "ssl";
		private const string CcKey = "cc";
		private const string BccKey = "bcc";
		/// <summary>
		/// Splits the attachment list. The to, cc and bcc lists use the same character but have it
		/// replaced by commas before they reach MailMessage.
		/// </summary>
		private const char Separator = ';';
		/// <summary>
		/// Runs the steps in order: print usage when there are no arguments, otherwise parse,
		/// validate, optionally confirm, and send.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			int exitCode = 0;
			Console.ResetColor();
			Console.Title = "CommandLine EMail Sending Tool";
			Console.WriteLine("Command Line EMail Sending Tool 1.0.0 (c) 2016 by Kerem Aydın 👿😁👽");
			Console.WriteLine("http://tools.example/kod/aspnet/csharp/commandline-email-sending-tool-1-1-0/");
			Console.WriteLine("Copyright (c) CompanyName. All rights reserved.");
			Console.WriteLine();
			try
			{
				if (args.Length == 0)
				{
					PrintUsage();
				}
				else
				{
					StringDictionary arguments = ArgumentsParser.Parse(args);
					if (!ValidateArguments(arguments))
						exitCode = 1;
					else if (arguments.ContainsKey("confirm"))
					{
						// A declined confirmation leaves exitCode at 0, so declining counts as
						// success to the caller.
						if (ConfirmSend(arguments))
							exitCode = SendMail(arguments);
					}
					else
						exitCode = SendMail(arguments);
				}
			}
			catch (Exception ex)
			{
				// Every failure from parsing, confirming or sending ends here. It shows only the
				// message text and waits for a key before returning 1.
				exitCode = 1;
				Console.WriteLine(ex.Message);
				Console.ReadKey(true);
			}
			finally
			{
				// Restores the console colours, since the helpers switch them to red, green or
				// dark gray.
				Console.ResetColor();
			}
			return exitCode;
		}
		/// <summary>
		/// Runs every check, so that all problems are printed in one pass, and returns false if any
		/// of them failed.
		/// </summary>
		private static bool ValidateArguments(StringDictionary arguments)
		{
			bool isValid = true;
			Console.ForegroundColor = ConsoleColor.Red;
			if (arguments.ContainsKey("body") && arguments.ContainsKey("file"))
			{
				Console.WriteLine(string.Format("Mail gövdesi için {0} veya {1} anahtarlarından yalnızca biri geçerli olabilir.", "body", "file"));
				isValid = false;
			}
			// Credentials must come as a pair, which lets SendMail pass both values to
			// NetworkCredential without checking each one.
			if ((arguments.ContainsKey("username") && !arguments.ContainsKey("password")) || (arguments.ContainsKey("password") && !arguments.ContainsKey("username")))
			{
				Console.WriteLine("Her {0} için bir {1} bulunmalıdır.", "username", "password");
				isValid = false;
			}
			// Values longer than one character are normalised to a leading capital before the
			// case-sensitive IsDefined check, for example "hIGH" becomes "High", which is
			// accepted.
			if (arguments.ContainsKey("priority") && arguments["priority"].Length > 1 && !Enum.IsDefined(typeof(MailPriority), arguments["priority"].Substring(0, 1).ToUpper() + arguments["priority"].Substring(1).ToLower()))
			{
				Console.WriteLine(string.Format("Geçersiz {0} değeri '{1}'", "priority", arguments["priority"]));
				isValid = false;
			}
			if (arguments.ContainsKey("file") && !File.Exists(arguments["file"]))
			{
				Console.WriteLine(string.Format("Mail gövdesi olarak kullanılacak {0} dosyası bulunamadı.", arguments["file"]));
				isValid = false;
			}
			// Checks each path separated by ';'. With "a.pdf;b.zip", both files must exist, and
			// each missing one gets its own message.
			if (arguments.ContainsKey("attachment"))
			{
				string attachments = arguments["attachment"];
				foreach (string attachmentPath in attachments.Split(Separator))
				{
					if (!File.Exists(attachmentPath))
					{
						Console.WriteLine(string.Format("'{0}' ile gösterilen ek dosya bulunamadı!", attachmentPath));
						isValid = false;
					}
				}
			}
			if (arguments.ContainsKey("port"))
			{
				int port = -1;
				// The parsed number is discarded here. SendMail converts the same text again,
				// which succeeds because the format has been checked.
				if (!int.TryParse(arguments["port"], out port))
				{
					Console.WriteLine(string.Format("Port numarası bilgisi doğru formatta değil. Port: '{0}'", arguments["port"]));
					isValid = false;
				}
			}
			// The required server, to and from keys are checked only when everything else passed,
			// so this message appears alone rather than after other errors.
			if (isValid && ((!arguments.ContainsKey("server") || !arguments.ContainsKey("to")) || !arguments.ContainsKey("from")))
			{
				Console.WriteLine(string.Format("Eksik parametre. {0}, {1} ve {2} anahtarları kesinlikle geçilmelidir.", "server", "to", "from"));
				isValid = false;
			}
			Console.ResetColor();
			return isValid;
		}
		private static int SendMail(StringDictionary arguments)
		{
			Console.ForegroundColor = ConsoleColor.Green;
			Console.WriteLine("Sunucuya bağlanılıyor...");
			try
			{
				// Port, SSL and credentials stay at the client defaults unless their keys are
				// present.
				SmtpClient client = new SmtpClient();
				client.Host = arguments["server"];
				if (arguments.ContainsKey("port"))
					client.Port = Convert.ToInt32(arguments["port"]);
				if (arguments.ContainsKey("ssl"))
					client.EnableSsl = true;
				// Because validation requires username and password together, both lookups below
				// are present whenever this branch runs. The domain, when given, becomes the
				// credential's domain.
				if (arguments.ContainsKey("username") || arguments.ContainsKey("password"))
				{
					client.UseDefaultCredentials = false;
					ICredentialsByHost credentials;
					if (arguments.ContainsKey("domain"))
						credentials = new NetworkCredential(arguments["username"], arguments["password"], arguments["domain"]);
					else
						credentials = new NetworkCredential(arguments["username"], arguments["password"]);
					client.Credentials = credentials;
				}
				// The MailMessage constructor takes a comma-separated recipient list, so "a@x;b@y"
				// becomes "a@x,b@y".
				using (MailMessage message = new MailMessage(arguments["from"], arguments["to"].Replace(';', ',')))
				{
					if (arguments.ContainsKey("attachment"))
					{
						string attachments = arguments["attachment"];
						string[] attachmentPaths = attachments.Split(Separator);
						for (int i = 0; i < attachmentPaths.Length; i++)
						{
							string attachmentPath = attachmentPaths[i];
							message.Attachments.Add(new Attachment(attachmentPath));
						}
					}
					string text = string.Empty;
					if (arguments.ContainsKey("subject"))
						message.Subject = arguments["subject"];
					// The file is read first and the body key would override it, but validation
					// never lets both keys through together.
					if (arguments.ContainsKey("file"))
						text = File.ReadAllText(arguments["file"]);
					if (arguments.ContainsKey("body"))
						text = arguments["body"];
					if (arguments.ContainsKey("priority"))
						message.Priority = (MailPriority)Enum.Parse(typeof(MailPriority), arguments["priority"], true);
					if (arguments.ContainsKey("cc"))
						message.CC.Add(arguments["cc"].Replace(';', ','));
					if (arguments.ContainsKey("bcc"))
						message.Bcc.Add(arguments["bcc"].Replace(';', ','));
					// The plain-text view is the same text with anything between '<' and the next
					// '>' removed, across line breaks. It is always added, even when the text is
					// empty.
					AlternateView plainView = AlternateView.CreateAlternateViewFromString(Regex.Replace(text, "<(.|\n)*?>", string.Empty), Encoding.UTF8, "text/plain");
					message.AlternateViews.Add(plainView);
					// The body file's path is passed so that relative resource paths are resolved
					// against its folder. A null result, for empty text, leaves the message as
					// plain text only.
					AlternateView htmlView = CreateHtmlView(text, arguments.ContainsKey("file") ? arguments["file"] : null);
					if (htmlView != null)
					{
						message.AlternateViews.Add(htmlView);
						message.IsBodyHtml = true;
					}
					client.Send(message);
				}
				Console.WriteLine();
				Console.WriteLine("M A I L   G Ö N D E R İ L D İ !");
				return 0;
			}
			catch (Exception)
			{
				// Writes a blank line and rethrows. The finally block then resets the colour, and
				// Main prints the exception message.
				Console.ForegroundColor = ConsoleColor.Red;
				Console.WriteLine();
				throw;
			}
			finally
			{
				Console.ResetColor();
			}
		}
		/// <summary>
		/// Returns null for empty html. Otherwise it makes two passes over the same href, src and
		/// background attribute matches: the first rewrites the HTML, and the second attaches one
		/// LinkedResource for each distinct local file.
		/// </summary>
		private static AlternateView CreateHtmlView(string html, string baseDirectory)
		{
			AlternateView result = null;
			if (!string.IsNullOrEmpty(html))
			{
				if (!string.IsNullOrEmpty(baseDirectory))
				{
					// The argument holds the body file's path and is reduced to its folder. A bare
					// file name gives an empty folder, so the current directory is used instead.
					baseDirectory = Path.GetDirectoryName(baseDirectory);
					if (string.IsNullOrEmpty(baseDirectory))
						baseDirectory = System.IO.Directory.GetCurrentDirectory() + "\\";
				}
				else
					baseDirectory = System.IO.Directory.GetCurrentDirectory() + "\\";
				int resourceIndex = 0;
				string linkedHtml = html;
				// Maps each distinct url to one content id, without regard to case. A file
				// referenced twice therefore shares one id and is attached once.
				System.Collections.Hashtable contentIds = new System.Collections.Hashtable(StringComparer.OrdinalIgnoreCase);
				MatchCollection matchCollection = Regex.Matches(html, "((href|src|background)=\".*?\")", RegexOptions.IgnoreCase | RegexOptions.Multiline);
				for (int i = 0; i < matchCollection.Count; i++)
				{
					Match attributeMatch = matchCollection[i];
					if (attributeMatch != null)
					{
						Match urlMatch = Regex.Match(attributeMatch.ToString(), "(?<=(?:(href|src|background)=\"))(?<url>.*?)(?=\")", RegexOptions.IgnoreCase | RegexOptions.Multiline);
						if (urlMatch != null && urlMatch.Success && urlMatch.Groups.Count > 0 && urlMatch.Groups["url"] != null && !Regex.IsMatch(urlMatch.Groups["url"].Value, "^(http://|https://|ftp://).*?", RegexOptions.IgnoreCase) && (File.Exists(urlMatch.Groups["url"].Value) || File.Exists(Path.Combine(baseDirectory, urlMatch.Groups["url"].Value)) || urlMatch.Groups["url"].Value.Trim().StartsWith("file://", StringComparison.OrdinalIgnoreCase)))
						{
							string url = urlMatch.Groups["url"].Value;
							string contentId = "cid:linkedResource" + resourceIndex.ToString();
							string replacement;
							if (!contentIds.ContainsKey(url))
							{
								contentIds.Add(url, contentId);
								replacement = attributeMatch.ToString().Replace(url, "cid:" + contentId);
								// The index grows only for new urls. With logo.png, then
								// banner.png, then logo.png again, the ids use 0, 1 and 0.
								resourceIndex++;
							}
							else
								replacement = attributeMatch.ToString().Replace(url, "cid:" + contentIds[url].ToString());
							// Replaces every occurrence of the whole attribute text, so repeated
							// identical attributes are rewritten on the first match.
							linkedHtml = linkedHtml.Replace(attributeMatch.ToString(), replacement);
						}
					}
				}
				// The view is created from the rewritten HTML before the resources are added to
				// it, because LinkedResources belongs to this view.
				result = AlternateView.CreateAlternateViewFromString(linkedHtml, Encoding.UTF8, "text/html");
				List<string> addedUrls = new List<string>();
				for (int i = 0; i < matchCollection.Count; i++)
				{
					Match attributeMatch = matchCollection[i];
					if (attributeMatch != null)
					{
						Match urlMatch = Regex.Match(attributeMatch.ToString(), "(?<=(?:(href|src|background)=\"))(?<url>.*?)(?=\")", RegexOptions.IgnoreCase | RegexOptions.Multiline);
						if (urlMatch != null && urlMatch.Success && urlMatch.Groups.Count > 0 && urlMatch.Groups["url"] != null && !Regex.IsMatch(urlMatch.Groups["url"].Value, "^(http://|https://|ftp://).*?", RegexOptions.IgnoreCase))
						{
							string url = urlMatch.Groups["url"].Value;
							// addedUrls stops a url that matches several times from being attached
							// more than once. Urls that were never given an id in the first pass
							// are skipped.
							if (contentIds.ContainsKey(url) && !addedUrls.Contains(url))
							{
								addedUrls.Add(url);
								try
								{
									LinkedResource linkedResource = null;
									if (File.Exists(url))
										linkedResource = new LinkedResource(url);
									else if (File.Exists(Path.Combine(baseDirectory, url)))
										linkedResource = new LinkedResource(Path.Combine(baseDirectory, url));
									else if (url.Trim().StartsWith("file://", StringComparison.OrdinalIgnoreCase))
										linkedResource = new LinkedResource(new Uri(url).LocalPath);
									linkedResource.ContentId = contentIds[url].ToString();
									linkedResource.TransferEncoding = TransferEncoding.Base64;
									linkedResource.ContentType.Name = linkedResource.ContentId;
									linkedResource.ContentLink = new Uri("cid:" + linkedResource.ContentId);
									result.LinkedResources.Add(linkedResource);
								}
								catch (Exception ex)
								{
									// A resource that fails to load is reported and skipped, so
									// the mail is still sent without it.
									Console.WriteLine("Link URL '{0}' gövdeye katılırken hata oluştu: {1}", url, ex.Message);
								}
							}
						}
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Prints every supplied value, including the password and the contents of the body file,
		/// then waits for a yes or no key.
		/// </summary>
		private static bool ConfirmSend(StringDictionary arguments)
		{
			Console.WriteLine("Aşağıdaki detaylar ile mail gönderilecek:");
			Console.WriteLine();
			Console.ForegroundColor = ConsoleColor.DarkGray;
			Console.WriteLine("SMTP sunucusu: " + arguments["server"]);
			Console.WriteLine("Alıcı(lar): " + arguments["to"]);
			Console.WriteLine("Gönderen: " + arguments["from"]);
			if (arguments.ContainsKey("cc"))
				Console.WriteLine("CC: " + arguments["cc"]);
			if (arguments.ContainsKey("bcc"))
				Console.WriteLine("BCC: " + arguments["bcc"]);
			if (arguments.ContainsKey("subject"))
				Console.WriteLine("Konu: " + arguments["subject"]);
			if (arguments.ContainsKey("body"))
				Console.WriteLine("İçerik: " + arguments["body"]);
			if (arguments.ContainsKey("priority"))
				Console.WriteLine("Öncelik: " + Enum.Parse(typeof(MailPriority), arguments["priority"], true).ToString());
			if (arguments.ContainsKey("file"))
				Console.WriteLine("Dosyadan alınan İçerik: " + arguments["file"] + File.ReadAllText(arguments["file"]));
			if (arguments.ContainsKey("domain"))
				Console.WriteLine("Domain: " + arguments["domain"]);
			if (arguments.ContainsKey("username"))
				Console.WriteLine("Kullanıcı adı: " + arguments["username"]);
			if (arguments.ContainsKey("password"))
				Console.WriteLine("Şifre: " + arguments["password"]);
			// Prints the number of ';'-separated attachments, followed by the raw list on the next
			// line.
			if (arguments.ContainsKey("attachment"))
				Console.WriteLine(string.Concat(new object[]
				{
				"Ek(ler): ",
				arguments["attachment"].Split(new char[]
				{
					';'
				}).Length,
				Environment.NewLine,
				arguments["attachment"]
				}));
			if (arguments.ContainsKey("ssl"))
				Console.WriteLine("SSL doğrulaması etkinleştirildi!");
			Console.ResetColor();
			Console.WriteLine();
			ConsoleKeyInfo keyInfo;
			char keyChar;
			do
			{
				Console.Write("Onaylıyor musunuz? (e/h): ");
				keyInfo = Console.ReadKey(false);
				Console.WriteLine();
				keyChar = keyInfo.KeyChar;
				// Returns true on 'e' or 'E'. Any key other than 'e' or 'h', in either case,
				// prints the prompt again, and 'h' ends the loop with false.
				if (keyChar.ToString().ToUpperInvariant() == "E")
					return true;
			}
			while (keyChar.ToString().ToUpperInvariant() != "H");
			return false;
		}
		/// <summary>
		/// Prints each supported argument in the -key=value form, then three full example command
		/// lines.
		/// </summary>
		private static void PrintUsage()
		{
			Console.WriteLine("Örnek parametreler:");
			Console.WriteLine(string.Format("-{0}=<SMTP sunucusu>", "server"));
			Console.WriteLine(string.Format("-{0}=<alıcı1;alıcı2>", "to"));
			Console.WriteLine(string.Format("-{0}=<gönderen>", "from"));
			Console.WriteLine(string.Format("-{0}=<cc1;cc2>", "cc"));
			Console.WriteLine(string.Format("-{0}=<bcc1;bcc2>", "bcc"));
			Console.WriteLine(string.Format("-{0}=<konu>", "subject"));
			Console.WriteLine(string.Format("-{0}=<içerik> veya -{1}=<içerik dosyası>", "body", "file"));
			Console.WriteLine(string.Format("-{0}=<Low|Normal|High>", "priority"));
			Console.WriteLine(string.Format("-{0}=<port numarası>", "port"));
			Console.WriteLine(string.Format("-{0}=<alan adı>", "domain"));
			Console.WriteLine(string.Format("-{0}=<kullanıcı adı>", "username"));
			Console.WriteLine(string.Format("-{0}=<şifre>", "password"));
			Console.WriteLine(string.Format("-{0}=<ek1;ek2>", "attachment"));
			Console.WriteLine(string.Format("-{0}", "ssl"));
			Console.WriteLine(string.Format("-{0}", "confirm"));
			Console.WriteLine();
			Console.WriteLine("Örnekler:");
			Console.WriteLine(string.Format("CommandLineEmailSendingTool -{0}=smtp.mail.example -{1}=alici@mail.example -{2}=gonderen@mail.example -{3}=\"Konu\" -{4}=\"Merhaba\"", new object[]
			{
				"server",
				"to",
				"from",
				"subject",
				"body"
			}));
			Console.WriteLine(string.Format("CommandLineEmailSendingTool -{0}=smtp.mail.example -{1}=alici@mail.example -{2}=gonderen@mail.example -{3}=icerik.html -{4}", new object[]
			{
				"server",
				"to",
				"from",
				"file",
				"ssl"
			}));
			Console.WriteLine(string.Format("CommandLineEmailSendingTool -{0}=smtp.mail.example -{1}=alici@mail.example -{2}=gonderen@mail.example -{3}=icerik.html -{4}=ek1.pdf;ek2.zip -{5}", new object[]
			{
				"server",
				"to",
				"from",
				"file",
				"attachment",
				"confirm"
			}));
			Console.WriteLine();
		}
	}
}

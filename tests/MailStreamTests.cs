/*
 * Exercises the mail, stream, CSV, timing and conversion helpers against real loopback sockets,
 * temporary files and a scripted POP3 server. Each Pop3 call serves one client and then stops its
 * listener, so the test starts a new server for each connection attempt. Every command the client
 * sends is added to a shared list, which is compared with the expected commands at the end. The
 * stream tests pair the two ends of one loopback connection, so each Put on one side is read by
 * the matching Get or file call on the other. Saved files go under fresh GUID-named temporary
 * folders.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common;
using Xunit;

public class MailStreamTests
{
	/// <summary>
	/// Joins lines with CRLF, the line ending POP3 and MIME use, so each line break counts as two
	/// characters in the message lengths.
	/// </summary>
	static string Crlf(params string[] lines)
	{
		return string.Join("\r\n", lines);
	}

	/// <summary>
	/// A two-part message: a plain-text part and a base64 attachment whose filename sits on a
	/// folded continuation line. The closing "--XYZ--" ends the parts.
	/// </summary>
	static readonly string Report = Crlf(
		"Message-ID: <m1@x>",
		"From: Ann <ann@x>",
		"Subject: Report",
		"Content-Type: multipart/mixed; boundary=\"XYZ\"",
		"",
		"--XYZ",
		"Content-Type: text/plain; charset=utf-8",
		"",
		"Hello",
		"--XYZ",
		"Content-Type: application/octet-stream; name=\"a.txt\"",
		"Content-Transfer-Encoding: base64",
		"Content-Disposition: attachment;",
		" filename=\"a.txt\"",
		"",
		"aGVsbG8=",
		"--XYZ--");

	/// <summary>
	/// A single-part message that the test asks to delete, so it must not come back among the
	/// retrieved messages.
	/// </summary>
	static readonly string Old = Crlf("Message-ID: <m2@x>", "Subject: Old", "Content-Type: text/plain; charset=us-ascii", "", "Bye");

	// A POP3 server on 127.0.0.1:110 holding the two messages; it records the commands it gets. It
	// refuses a password other than "secret", and drops the user "cut" in the middle of a message.
	static Thread Pop3(List<string> received)
	{
		// The listener starts before the thread does, so a client that connects as soon as Pop3
		// returns finds it ready.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 110);
		listener.Start();
		Thread server = new Thread(() =>
		{
			using (TcpClient c = listener.AcceptTcpClient())
			{
				StreamReader r = new StreamReader(c.GetStream());
				// Replies end in CRLF and are flushed on every write, so the client sees each
				// reply at once.
				StreamWriter w = new StreamWriter(c.GetStream()) { NewLine = "\r\n", AutoFlush = true };
				w.WriteLine("+OK ready");
				string line, user = "";
				bool signedIn = false;
				while ((line = r.ReadLine()) != null)
				{
					received.Add(line);
					string[] p = line.Split(' ');
					// The last USER name decides how RETR answers; other commands leave it
					// unchanged.
					user = p[0] == "USER" ? p[1] : user;
					// PASS sets the signed-in flag from the password, so STAT after a wrong
					// password answers -ERR. STAT reports 2 messages and the sum of both message
					// lengths.
					if (p[0] == "PASS")
						w.WriteLine((signedIn = p[1] == "secret") ? "+OK" : "-ERR invalid password");
					else if (p[0] == "STAT")
						w.WriteLine(signedIn ? "+OK 2 " + (Report.Length + Old.Length) : "-ERR not signed in");
					else if (p[0] == "RETR" && user == "cut")
					{
						// For the user "cut" the reply stops after one header line with no closing
						// ".", and leaving the loop closes the socket, so the client sees the
						// stream end in the middle of a message.
						w.Write("+OK message follows\r\nSubject: Cut\r\n");
						break;
					}
					else if (p[0] == "RETR")
						w.WriteLine("+OK message follows\r\n" + (p[1] == "1" ? Report : Old) + "\r\n.");
					else
						w.WriteLine("+OK");
					// QUIT still gets its "+OK" before the loop ends, so the client can read the
					// reply before the socket closes.
					if (p[0] == "QUIT")
						break;
				}
			}
			// Stopping the listener after its one client frees the fixed port for the next Pop3
			// call.
			listener.Stop();
		});
		server.Start();
		return server;
	}

	[Fact]
	public void PopMailRetrievesParsesDeletesAndSaves()
	{
		List<string> received = new List<string>();
		Thread server = Pop3(received);
		PopMail pop = new PopMail();
		pop.Log = new ListBox();
		// Connect signs in and returns the STAT answer: the message count and the combined size.
		PopMail.StatAnswer stat = pop.Connect("127.0.0.1", "ann", "secret");
		Assert.Equal(new[] { 2, Report.Length + Old.Length }, new[] { stat.Count, stat.Size });
		// A second Connect while already connected returns null and sends nothing; the final
		// command list holds only one USER.
		Assert.Null(pop.Connect("127.0.0.1", "ann", "secret"));
		Assert.Equal("+OK ready", pop.Log.Items[0]);

		// Message-ids in delete are sent as DELE by message number and taken out of the list. Here
		// "m2@x" is message 2, so the list empties, "DELE 2" is sent and only the report is
		// returned.
		List<string> delete = new List<string> { "m2@x" };
		List<PopMail.Answer> messages = pop.RetrieveMessages(stat, ref delete);
		Assert.Empty(delete);
		PopMail.Answer report = Assert.Single(messages);
		PopMail.ContentItem content = report.Content;
		Assert.Equal(new[] { "m1@x", "Report", "Ann <ann@x>" }, new[] { content.MessageId, content.Subject, content.From });
		Assert.Equal(PopMail.ContentItem.ContentTypes.MultipartMixed, content.ContentType);
		Assert.Equal(PopMail.ContentItem.ContentTypes.TextPlain, content.Children[0].ContentType);
		// Part bodies keep the CRLF that comes before the next boundary line.
		Assert.Equal("Hello\r\n", content.Children[0].Body);
		PopMail.ContentItem part = content.Children[1];
		// The filename comes from the folded Content-Disposition line, and the body is kept still
		// encoded.
		Assert.Equal(new[] { "a.txt", "base64", "aGVsbG8=\r\n" }, new[] { part.cdisp_filename, part.ctencoding, part.Body });
		Assert.Equal(PopMail.ContentItem.ContentTypes.Attachment, part.ContentType);
		PopMail.Attach attach = Assert.Single(report.Attachments);
		// The attachment's Text drops the trailing CRLF that the part body keeps.
		Assert.Equal(new[] { "a.txt", "aGVsbG8=" }, new[] { attach.FileName, attach.Text });
		// A boundary that itself starts with dashes must split the message the same way as the
		// plain one.
		PopMail.ContentItem dashed = new PopMail.ContentItem(Report.Replace("XYZ", "----=_Part_1"));
		Assert.Equal(content.Children.Select(c => c.ContentType), dashed.Children.Select(c => c.ContentType));
		Assert.Equal("Hello\r\n", dashed.Children[0].Body);

		pop.Disconnect();
		server.Join();
		// RETR is sent for every message before DELE and QUIT. The repeated Connect added no
		// second USER.
		Assert.Equal(new[] { "USER ann", "PASS secret", "STAT", "RETR 1", "RETR 2", "DELE 2", "QUIT" }, received);
		pop.ClearLog();
		Assert.Empty(pop.Log.Items);

		string folder = Path.Combine(Path.GetTempPath(), "mail_" + Guid.NewGuid());
		// Save decodes each attachment into the folder, creating the folder; the base64 "aGVsbG8="
		// becomes "hello".
		pop.Save(messages, folder);
		string first = attach.Path;
		// After a short pause the messages are saved again. The attachment gets a new Path, and
		// the first file stays in place with the same content.
		Thread.Sleep(5);
		pop.Save(messages, folder);
		Assert.NotEqual(first, attach.Path);
		Assert.Equal(new[] { "hello", "hello" }, new[] { File.ReadAllText(first), File.ReadAllText(attach.Path) });
		PopMail.Attach bad = new PopMail.Attach { FileName = "b.txt", Text = "not base64" };
		bad.Save(folder);
		// Text that isn't base64 leaves Path empty and produces no file.
		Assert.Equal("", bad.Path);

		// A refused password, and a connection dropped during a message.
		server = Pop3(received);
		Assert.Null(pop.Connect("127.0.0.1", "ann", "wrong"));
		// The refusal is expected as the third logged line, after the greeting and the USER reply.
		Assert.StartsWith("-ERR", (string)pop.Log.Items[2]);
		// Join returns only when the server's read loop ends, so the refused Connect is expected
		// to close its connection.
		server.Join();
		server = Pop3(received);
		PopMail cut = new PopMail();
		stat = cut.Connect("127.0.0.1", "cut", "secret");
		// Retrieval runs on a task with a 10-second limit, so a client stuck on the unfinished
		// message fails the test instead of hanging it. It must return no messages.
		Task<List<PopMail.Answer>> retrieve = Task.Run(() => cut.RetrieveMessages(stat));
		Assert.True(retrieve.Wait(10000));
		Assert.Empty(retrieve.Result);
		// Closing the client socket lets the server thread end, so Join can return.
		cut.Server.Close();
		server.Join();
	}

	[Fact]
	public void MimeDecodesAndSavesBodies()
	{
		// In quoted-printable, "=3D" is "=" and "=20" is a space, and an "=" just before a CRLF
		// marks a soft break that is removed.
		Assert.Equal("a=b c", PopMail.Mime.QuotedPrintableDecode("a=3Db=\r\n=20c"));
		// A CRLF with no "=" before it is a real line break and is kept.
		Assert.Equal("a=\r\nbc", PopMail.Mime.QuotedPrintableDecode("a=3D\r\nb=\r\nc"));
		// The pair "=C4=8D" decodes to one letter, and the lone "=E9" also comes back as a single
		// letter.
		Assert.Equal("čaj é", PopMail.Mime.QuotedPrintableDecode("=C4=8Daj =E9"));
		Assert.Equal("hi", Encoding.ASCII.GetString(PopMail.Mime.Base64Decode("aGk=")));
		string path = Path.GetTempFileName();
		// Save decodes by the named transfer encoding before writing. An encoding it doesn't
		// handle, such as "7bit", throws a plain Exception.
		PopMail.Mime.Save("x=3Dy", "quoted-printable", path);
		Assert.Equal("x=y", File.ReadAllText(path));
		PopMail.Mime.Save("aGk=", "base64", path);
		Assert.Equal("hi", File.ReadAllText(path));
		Assert.Throws<Exception>(() => PopMail.Mime.Save("x", "7bit", path));
	}

	[Fact]
	public void StreamUtilsTransferFilesOverTcp()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		using (TcpClient client = new TcpClient())
		{
			// c and s are the two ends of one loopback connection: what one writes, the other
			// reads.
			client.Connect((IPEndPoint)listener.LocalEndpoint);
			using (TcpClient accepted = listener.AcceptTcpClient())
			{
				NetworkStream c = client.GetStream(), s = accepted.GetStream();
				byte[] data = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
				// A name's folders are left out: the file is the current folder's.
				string put = Path.GetTempFileName(), name = Path.GetFileName(put);
				// PutFile reads a length, then a file name, then that many bytes.
				StreamUtils.PutLong(data.Length, c);
				StreamUtils.PutString(put, c);
				c.Write(data, 0, data.Length);
				Assert.True(StreamUtils.PutFile(s));
				Assert.Equal(data, File.ReadAllBytes(name));
				// The source temp file stays empty; only the name-only copy in the working folder
				// gets the data.
				Assert.Empty(File.ReadAllBytes(put));

				// A zero length makes PutFile return false.
				StreamUtils.PutLong(0, c);
				StreamUtils.PutString(put, c);
				Assert.False(StreamUtils.PutFile(s));

				StreamUtils.PutString(put, c);
				// GetFile reads a name and answers with the file's length and then its bytes. The
				// loop below keeps reading because a single Read may return fewer bytes than
				// asked.
				StreamUtils.GetFile(s);
				Assert.Equal(data.Length, StreamUtils.GetLong(c));
				byte[] got = new byte[data.Length];
				for (int n = 0; n < got.Length; )
					n += c.Read(got, n, got.Length - n);
				Assert.Equal(data, got);

				// For a file that doesn't exist the answer is the length 0.
				StreamUtils.PutString(put + ".missing", c);
				StreamUtils.GetFile(s);
				Assert.Equal(0L, StreamUtils.GetLong(c));
				File.Delete(name);

				// A string that arrives in two parts.
				MemoryStream m = new MemoryStream();
				StreamUtils.PutString("in parts", m);
				byte[] all = m.ToArray();
				// Only the first 8 bytes are sent now and the rest 200 ms later, so GetString must
				// wait for the whole string rather than return what has already arrived.
				c.Write(all, 0, 8);
				Task later = Task.Run(() => { Thread.Sleep(200); c.Write(all, 8, all.Length - 8); });
				Assert.Equal("in parts", StreamUtils.GetString(s));
				later.Wait();
			}
		}
		listener.Stop();
	}

	[Fact]
	public void StreamUtilsReadBackWhatTheyPut()
	{
		MemoryStream m = new MemoryStream();
		StreamUtils.PutString("name", m);
		StreamUtils.PutInt(-7, m);
		StreamUtils.PutLong(1L << 40, m);
		StreamUtils.PutBytes(m, new byte[] { 1, 2, 3 });
		StreamUtils.PutBytes(m, null);
		StreamUtils.PutNull(m);
		m.Position = 0;
		Assert.Equal("name", StreamUtils.GetString(m));
		Assert.Equal(-7, StreamUtils.GetInt(m));
		Assert.Equal(1L << 40, StreamUtils.GetLong(m));
		Assert.Equal(new byte[] { 1, 2, 3 }, StreamUtils.GetBytes(m));
		// Two nulls were written, by PutBytes with null and by PutNull. The third GetBytes reads
		// past the end, where it also gives null, and GetLong gives -1.
		Assert.Null(StreamUtils.GetBytes(m));
		Assert.Null(StreamUtils.GetBytes(m));
		Assert.Null(StreamUtils.GetBytes(m));
		Assert.Equal(-1L, StreamUtils.GetLong(m));
	}

	[Fact]
	public void CsvExportGeneratesAndSaves()
	{
		List<List<string>> records = new List<List<string>> { new List<string> { "a", "say \"hi\"" }, new List<string> { null, "b" } };
		string nl = Environment.NewLine;
		// The default separator is a comma. Each field is quoted with a tab after the opening
		// quote, inner quotes are doubled, a null becomes an empty field, and every record ends
		// with Environment.NewLine.
		Assert.Equal("\"\ta\",\"\tsay \"\"hi\"\"\"" + nl + "\"\t\",\"\tb\"" + nl, CsvExport.Generate(records));
		// The header line is written as given, unquoted, before the records.
		Assert.Equal("x;y" + nl + "\"\ta\";\"\tsay \"\"hi\"\"\"" + nl + "\"\t\";\"\tb\"" + nl, CsvExport.Generate(records, ";", new[] { "x", "y" }));
		Assert.Equal("", CsvExport.Generate(new List<List<string>>()));
		string folder = Path.Combine(Path.GetTempPath(), "csv_" + Guid.NewGuid());
		// Save creates the folder and writes the text to name + ".csv" inside it, where it reads
		// back unchanged.
		CsvExport.Save("report", "x,y", false, folder);
		Assert.Equal("x,y", File.ReadAllText(folder + "\\report.csv"));
	}

	[Fact]
	public void TimeProfileAccumulatesAndReports()
	{
		// Start and Stop under one name add up, so two 20 ms intervals give a total of about 40
		// ms.
		TimeProfile.Start("tp.short");
		Thread.Sleep(20);
		TimeProfile.Stop("tp.short");
		TimeProfile.Start("tp.short");
		Thread.Sleep(20);
		TimeProfile.Stop("tp.short");
		// The constructor starts a timer under the name, and the instance's Stop ends it.
		TimeProfile timer = new TimeProfile("tp.long");
		Thread.Sleep(200);
		timer.Stop();

		string path = Path.Combine(Path.GetTempPath(), "tp_" + Guid.NewGuid(), "report.txt");
		TimeProfile.Report(path);
		string[] lines = File.ReadAllText(path).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Where(l => l.Contains("tp.")).ToArray();
		// Each report line ends with a run of at least ten dashes followed by the name; tp.short
		// is listed before tp.long.
		Assert.Equal(new[] { "tp.short", "tp.long" }, lines.Select(l => l.Substring(l.IndexOf("----------") + 10)));
		double shortMs = double.Parse(lines[0].Substring(0, lines[0].IndexOf('-')));
		// The upper bound stays below tp.long's 200 ms.
		Assert.InRange(shortMs, 40, 190);

		StringWriter output = new StringWriter();
		TextWriter console = Console.Out;
		Console.SetOut(output);
		// Report with no path writes the same text to the console.
		TimeProfile.Report();
		Console.SetOut(console);
		Assert.Equal(File.ReadAllText(path), output.ToString());

		TimeProfile.Clear("tp.short");
		// Clear drops the name, so Stop on it throws KeyNotFoundException. ClearAll drops the
		// instance's name as well.
		Assert.Throws<KeyNotFoundException>(() => TimeProfile.Stop("tp.short"));
		TimeProfile.ClearAll();
		Assert.Throws<KeyNotFoundException>(() => timer.Stop());
	}

	[Fact]
	public void CommonUtilsFormatAndConvert()
	{
		// CharSpaceLeft pads on the left up to the width, leaves longer text whole and treats null
		// as empty.
		Assert.Equal("__ab", CommonUtils.CharSpaceLeft("ab", 4, '_'));
		Assert.Equal("abcde", CommonUtils.CharSpaceLeft("abcde", 4, '_'));
		Assert.Equal("   ", CommonUtils.CharSpaceLeft(null, 3, ' '));
		Assert.Equal("007", CommonUtils.NumberZeroLeft(7, 3));
		Assert.Equal(1.5, CommonUtils.ToDouble("1,5"));
		Assert.Equal(1.5, CommonUtils.ToDouble("1.5"));
		Assert.Equal(0, CommonUtils.ToDouble(""));
		Assert.Equal(2.25f, CommonUtils.ToSingle("2,25"));
		Assert.Equal("2.5", CommonUtils.FromDouble(2.5));
		// A color can come from a name or from #RRGGBB hex.
		Assert.Equal(Color.Red.ToArgb(), CommonUtils.ColorFromString("Red").ToArgb());
		Assert.Equal(Color.FromArgb(0x12, 0x34, 0x56), CommonUtils.ColorFromString("#123456"));
		// The expected value is the SHA-256 of the UTF-16 bytes, with the 32 hash bytes read back
		// as a UTF-16 string.
		using (SHA256 sha = SHA256.Create())
			Assert.Equal(Encoding.Unicode.GetString(sha.ComputeHash(Encoding.Unicode.GetBytes("pw"))), CommonUtils.Sha256Encode("pw"));
		Rectangle screen = CommonUtils.Screen;
		Assert.True(screen.Width > 0 && screen.Height > 0);
	}
}

/*
 * A small POP3 client over TCP port 110. Connect logs in with USER and PASS and returns the STAT
 * result, RetrieveMessages sends RETR for each message and can DELE those whose Message-ID is
 * listed, and Disconnect sends QUIT. Each Command writes one line and fills an Answer, which takes
 * its Status from the +OK or -ERR prefix. ContentItem splits a message into headers, body and
 * nested MIME parts, and Save writes raw texts and attachments to disk. Every reply is logged, and
 * also shown in a ListBox when one is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Mail;
using System.Net.Sockets;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;

public class PopMail
{
  public static string CRLF = "\r\n";
  public static string PCRLF = "." + CRLF;

	public class Mime
	{
		public static string QuotedPrintableDecode(string input)
		{
			// Soft line breaks ("=" at the end of a line) are removed first so that a run of
			// escapes is not split. Only uppercase hex digits match. For example, "=C3=A9" becomes
			// the bytes C3 A9, which decode as UTF-8 to 'é'.
			string pattern = "(=[0-9A-Z]{2})+";
			input = input.Replace("=" + CRLF, "");
			Regex re = new Regex(pattern, RegexOptions.Multiline);
			foreach (Match m in re.Matches(input))
			{
				// A run of encoded bytes is one UTF-8 text; bytes that are not UTF-8 stay a char each.
				byte[] bytes = m.Groups[0].Value.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray();
				string x = Encoding.UTF8.GetString(bytes);
				if (x.Contains('\uFFFD'))
					x = new string(bytes.Select(b => (char)b).ToArray());
				// Replace swaps every copy of the run at once, so a later identical match finds
				// nothing left to replace.
				input = input.Replace(m.Groups[0].Value, x);
			}
			return input;
		}

		public static byte[] Base64Decode(string input)
		{
			return Convert.FromBase64String(input);
		}

		public static void Save(string body, string encoding, string path)
		{
			// Only the exact names quoted-printable and base64 are accepted; any other value,
			// including an empty one, throws.
			if (encoding == "quoted-printable")
				File.WriteAllText(path, QuotedPrintableDecode(body));
			else if (encoding == "base64")
				File.WriteAllBytes(path, Base64Decode(body));
			else
				throw new Exception("Unknown encoding of message");
		}
	}

  public class Attach
  {
    public string FileName = "";
    public string Text = "";
    public string Path = "";

    private void writeFile(string fileName, string fileContent)
    {
        try
        {
            // The content must be plain base64. FileMode.CreateNew also fails when the file
            // already exists, and that too clears Path.
            byte[] bytes = Convert.FromBase64String(fileContent);

            FileStream fileStream = new FileStream(fileName, FileMode.CreateNew);

            fileStream.Write(bytes, 0, bytes.Length);

            fileStream.Close();
        }
        catch (Exception)
        {
            // Not saved: Path is cleared so that the caller sees it.
            Path = "";
        }



    }


    public void Save(string folder)
    {
			// Keeps only the part after the last backslash or slash, so "dir/a.pdf" becomes
			// "a.pdf" and is written directly into folder.
			string name = this.FileName.Substring(this.FileName.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
			Path = folder + @"\" + name;
      writeFile(Path, this.Text);
		}
	}

	public class Answer
	{
		public static string Ok = "+OK";
		public static string Err = "-ERR";
		public bool Parsed = false;
		public string Subject = "";
		public string UID = "";
		public string Text = "";
		public List<Attach> Attachments = new List<Attach>();
		public string Status = "";
		public ContentItem Content;
		
		
		protected virtual void Parse()
		{
			ParseAttachments();
		}

    /// <summary>
    /// Tries the prefix as given, then without CRLFs, then without the space after "attachment;",
    /// then with both changes. This matches headers that are folded or spaced differently, and the
    /// first form found is used.
    /// </summary>
    private string parseValue(string responseBody, string prefix, string postfix, bool includePrefix)
    {
			string res;
			string useprefix = prefix;
      int start = responseBody.IndexOf(useprefix);
      if (start < 0)
      {
        useprefix = prefix.Replace(CRLF, "");
        start = responseBody.IndexOf(useprefix);
      }
			if (start < 0)
			{
				useprefix = prefix.Replace("attachment; filename=", "attachment;filename=");
				start = responseBody.IndexOf(useprefix);
			}
			if (start < 0)
			{
				useprefix = prefix.Replace(CRLF, "").Replace("attachment; filename=", "attachment;filename=");
				start = responseBody.IndexOf(useprefix);
			}
      if (start >= 0)
      {
				prefix = useprefix;
        // With includePrefix set, the result starts at the prefix itself. A non-empty postfix cuts
        // the result at its first occurrence, and if the postfix is absent, Substring throws.
        if (includePrefix)
          res = responseBody.Substring(start);
        else
          res = responseBody.Substring(start + prefix.Length);

        if (!postfix.Equals(""))
          res = res.Substring(0, res.IndexOf(postfix));
				
        return res.Trim();
      }
      else
        throw new Exception("Value '" + prefix + "' not found");
    }

    private void ParseAttachments()
    {
      Attachments = new List< Attach>();

      // The greedy capture backs off to the last word character on the line, so filename="a.pdf"
      // captures a.pdf without the closing quote.
      string pattern = @"\bfilename=\""(.*)\b";
      Regex re = new Regex(pattern);
      foreach (Match m in re.Matches(Text))
      {
        Attach a = new Attach();
        a.FileName = m.Groups[1].Value;
        // The attachment text runs from this header to the next "--". Everything up to the first
        // blank line is then dropped, leaving only the encoded body.
        string prefix = "Content-Disposition: attachment;" + CRLF + " filename=\"" + a.FileName + "\"";
				a.Text = parseValue(Text, prefix, "--", true);
				int bodyStart=a.Text.IndexOf(CRLF + CRLF);
				if (bodyStart>=0)
					a.Text=a.Text.Substring(bodyStart + CRLF.Length * 2);
        Attachments.Add(a);
      }
      
		}


		public virtual void Create(string t)
		{
			Text = t;
			// A null reply, as when the stream has ended, leaves Status empty and skips parsing.
			if (t != null)
			{
				if (t.StartsWith(Answer.Ok))
					Status = Answer.Ok;
				else if (t.StartsWith(Answer.Err))
					Status = Answer.Err;
				Parse();
			}

		}

		public virtual void Create(List<string> t)
		{
			// Lines are rejoined with CRLF, so a multi-line RETR reply is parsed as one text.
			Create(string.Join(PopMail.CRLF, t.ToArray()));
		}

	}

	public class StatAnswer : Answer
	{
		public int Count = 0;
		public int Size = 0;

		protected override void Parse()
		{
			// A reply of "+OK 3 1200" gives Count 3 and Size 1200. On -ERR, or with fewer than
			// three parts, both stay 0. This override does not parse attachments.
			string[] parts = Text.Split(new char[] { ' ' });
			if (Status == Ok && parts.Length > 2)
			{
				Count = Convert.ToInt32(parts[1]);
				Size = Convert.ToInt32(parts[2]);
			}
		}
	}

	public class Command
	{
		public string Key = "";
		public List<string> Params = new List<string>();

		public Command(string key, string param)
		{
			Key = key;
			if (param != null && param.Length > 0)
				Params.Add(param);
		}
		public Command(string key, string[] param)
		{
			Key = key;
			Params.AddRange(param);
		}

		public void Send(NetworkStream stream, StreamReader reader, Answer ans)
		{
			// Parameters are joined with spaces, and Trim drops the trailing space when there are
			// none, giving lines like "STAT" or "RETR 2".
			string cmdline = (Key + " " + String.Join(" ", Params.ToArray())).Trim() + CRLF;
			Byte[] data = Encoding.ASCII.GetBytes(cmdline);
			stream.Write(data, 0, data.Length);
			Read(reader, ans);
		}

		protected virtual void Read(StreamReader r, Answer ans)
		{
			// The base command reads one reply line; Retrieve overrides this to read a multi-line
			// reply.
			string line = r.ReadLine();
			ans.Create(line);
		}
	}

	public class Retrieve : Command
	{
		public Retrieve(int num)
			: base("RETR", num.ToString())
		{
		}

		protected override void Read(StreamReader r, Answer ans)
		{
			List<string> response = new List<string>();
			string line = r.ReadLine() ?? throw new InvalidOperationException("Connection closed");
			// A first line starting with '-' contributes nothing, so the answer gets empty text
			// and no Status. Otherwise every line, including the +OK status line, is collected up
			// to the lone "." terminator, which is not kept.
			if (line.Length > 0 && line[0] != '-')
			{
				while (line != ".")
				{
					response.Add(line);
					line = r.ReadLine() ?? throw new InvalidOperationException("Connection closed");
				}
			}
			ans.Create(response);
		}
	}


  private List<string> logs_ = new List<string>();
	public TcpClient Server;
  public NetworkStream NetStrm;
  public StreamReader RdStrm;
	public string Data;
	public byte[] szData;
	public ListBox Log = null;
  /// <summary>
  /// Set only after a successful login. While it is set, Connect returns null without reconnecting.
  /// </summary>
  bool connected_ = false;


  public void AddLog(string s)
  {
    logs_.Add(s);
    if (Log != null)
      Log.Items.Add(s);
  }

  public void ClearLog()
  {
    logs_.Clear();
    if (Log != null)
      Log.Items.Clear();
  }


  public PopMail.StatAnswer Stat()
  {
    PopMail.Command stat = new PopMail.Command("STAT", "");
    PopMail.StatAnswer ans = new PopMail.StatAnswer();
    stat.Send(NetStrm, RdStrm, ans);
    AddLog(ans.Text);
    return ans;
  }


  public PopMail.StatAnswer Connect(string server, string user, string password)
  {
    if (connected_)
      return null;
    
    // 110 is the standard POP3 port, and the first line read after connecting is the server
    // greeting.
    Server = new TcpClient(server, 110);

    ClearLog();
		
		try
		{
			NetStrm = Server.GetStream();
			RdStrm = new StreamReader(Server.GetStream());
			AddLog(RdStrm.ReadLine());

			PopMail.Command cmd = new PopMail.Command("USER", user);
			PopMail.Answer ans = new PopMail.Answer();
			cmd.Send(NetStrm, RdStrm, ans);
			AddLog(ans.Text);

			cmd = new PopMail.Command("PASS", password);
			ans = new PopMail.Answer();
			cmd.Send(NetStrm, RdStrm, ans);
			AddLog(ans.Text);
			// A refused password is raised as InvalidOperationException, so the catch below logs
			// it and closes the TCP client.
			if (ans.Status != PopMail.Answer.Ok)
				throw new InvalidOperationException("Login refused: " + ans.Text);

			PopMail.StatAnswer sans = Stat();
			AddLog(sans.Text);
			connected_ = true;
			return sans;

		}
		catch (InvalidOperationException ex)
		{
			AddLog("Error: " + ex.ToString());
		}
		// Reached only after a caught InvalidOperationException, and the caller gets null.
		Server.Close();
		return null;
	}

	public void Save(List<PopMail.Answer> res, string folder)
	{
		int i = 0;
		// Every file from one call shares a time-based prefix. Each message's raw text goes to
		// c:\tmpmanifest as prefix_index.dat. Attachments are saved both under
		// c:\tmpmanifest\prefix and under folder\prefix, and the second save leaves Path pointing
		// at the copy under folder, or empty if that write failed.
		string prefix = DTime.ToTimeUID(DTime.Now);

		string dir = @"c:\tmpmanifest\";
		if (!Directory.Exists(dir))
			Directory.CreateDirectory(dir);

		if (!Directory.Exists(folder + @"\"))
			Directory.CreateDirectory(folder + @"\");
		
		foreach (PopMail.Answer a in res)
		{
			File.WriteAllText(dir + @"\" + prefix + "_" + i.ToString() + ".dat", a.Text);
			if (a.Attachments.Count>0)
			{
				if (!Directory.Exists(dir + @"\" + prefix))
					Directory.CreateDirectory(dir + @"\" + prefix);
				if (!Directory.Exists(folder + @"\" + prefix))
					Directory.CreateDirectory(folder + @"\" + prefix);

				foreach (PopMail.Attach at in a.Attachments)
				{
					at.Save(dir + @"\" + prefix);
					at.Save(folder + @"\" + prefix);
				}
			}
			i++;
		}
	}


  public List<PopMail.Answer> RetrieveMessages(StatAnswer sans)
  {
		// A local empty list means no message is deleted.
		List<string> empty = new List<string>();
		return RetrieveMessages(sans, ref empty);
	}
	

	public List<PopMail.Answer> RetrieveMessages(StatAnswer sans, ref List<string> delete)
  {
    List<PopMail.Answer> bodies = new List<PopMail.Answer>();
    try
    {
      // POP3 numbers messages from 1, hence i + 1. A message whose reply is not +OK is skipped and
      // the loop moves on.
      for (int i = 0; i < sans.Count; i++)
      {
        PopMail.Retrieve receive = new PopMail.Retrieve(i + 1);
        PopMail.Answer ans = new PopMail.Answer();
        receive.Send(NetStrm, RdStrm, ans);

        AddLog(ans.Text);
        if (ans.Status == PopMail.Answer.Ok)
        {
					// The text here begins with the +OK status line, which ContentItem treats as
					// part of the header block.
					ans.Content = new ContentItem(ans.Text);
					string msgid = ans.Content.MessageId;
					// A message whose Message-ID is in delete is sent DELE instead of being
					// returned, and its ID is removed from the list. On return, delete therefore
					// holds only the IDs that were not seen. POP3 servers remove such messages
					// when the session ends with QUIT.
					if (msgid.Length > 0 && delete.Contains(msgid))
					{
						PopMail.Command delcmd = new PopMail.Command("DELE", (i+1).ToString());
						ans = new PopMail.Answer();
						delcmd.Send(NetStrm, RdStrm, ans);
						AddLog(ans.Text);
						delete.Remove(msgid);
					}
					else
						bodies.Add(ans);
				}
      }
    }
    catch (InvalidOperationException ex)
    {
      // A closed connection ends the loop early, and the messages read so far are still returned.
      AddLog("Error: " + ex.ToString());
    }
    return bodies;
  }

  public void Disconnect()
  {
    PopMail.Command quit = new PopMail.Command("QUIT", "");
    PopMail.Answer ans = new PopMail.Answer();
    // QUIT ends the session, which is when the server applies any DELE commands sent during it.
    quit.Send(NetStrm, RdStrm, ans);
    AddLog(ans.Text);
    NetStrm.Close();
    RdStrm.Close();
    connected_ = false;
  }

	public class ContentItem
	{
		public enum ContentTypes
		{
			None,
			MultipartMixed,
			TextPlain,
			Attachment
		}
		/// <summary>
		/// Set to Attachment only for a part that is neither multipart/mixed nor text/plain but has
		/// an attachment disposition.
		/// </summary>
		public ContentTypes ContentType = ContentTypes.None;

		string ctype = "";
		string ctype_charset = "";
		string ctype_boundary = "";
		string ctype_name = "";
		public string ctencoding = "";

		string cdisp = "";
		public string cdisp_filename = "";

		public List<ContentItem> Children = new List<ContentItem>();

		string text_ = "";
		public string Body = "";
		public string MessageId = "";
		public string Subject = "";
		public string From="";

		public ContentItem(string text)
		{
			text_ = text;
			int start = 0;
			// The header block runs up to and including the first CRLF of the first blank line. If
			// there is no blank line, or the text starts with one, every field stays empty.
			int pos_emp = text.IndexOf(PopMail.CRLF+PopMail.CRLF, start);
			
			if (pos_emp > 0)
			{
				string header = text.Substring(0, pos_emp + PopMail.CRLF.Length);
				string mailbody = text.Substring(pos_emp + PopMail.CRLF.Length);
				// Trimming '-' strips boundary dashes that touch the start or end of the body.
				mailbody = mailbody.Trim().Trim(new char[]{'-'});

				// Header lookups are case-insensitive and search the whole header block, so the
				// first match wins.
				MessageId = FindHeader("Message-ID", header, 0).Trim(new char[] { '>', '<' });
				Subject = FindHeader("Subject", header, 0).Trim();
				From = FindHeader("From", header, 0);

				// start moves past the Content-Type value, so the boundary, charset and name
				// attributes are searched after it.
				ctype = FindHeader("Content-Type", header, ref start);
				switch (ctype)
				{
					case ("multipart/mixed"):
						{
							ContentType = ContentTypes.MultipartMixed;

							ctype_boundary = FindAttr("boundary", header, ref start);

							// The boundary's leading dashes are trimmed before splitting, because
							// the body's dashes were already trimmed. The text before the first
							// boundary becomes Body, and each later piece is parsed recursively as
							// a child part.
							List<string> parts= new List<string>(mailbody.Split(new string[]{ctype_boundary.TrimStart('-')}, StringSplitOptions.None));

							List<string> content = new List<string>();
							if (parts.Count>0)
							{
								Body = parts[0];
								content.AddRange(parts.GetRange(1, parts.Count-1));
							}

							foreach (string c in content)
							{
								Children.Add(new ContentItem(c));
							}
						break;
						}
					case ("text/plain"):
						{
							ContentType = ContentTypes.TextPlain;

							// Both attributes are searched from the same position because the
							// by-value overload leaves start unchanged.
							ctype_charset = FindAttr("charset", header, start);
							ctype_name = FindAttr("name", header, start);

							Body = mailbody;
							break;
						}
				}

				ctencoding = FindHeader("Content-Transfer-Encoding", header, 0);
				start = 0;
				// Content-Disposition is searched from the top of the header again. Only the exact
				// value "attachment" sets cdisp_filename.
				cdisp = FindHeader("Content-Disposition", header, ref start);

				if (cdisp == "attachment")
				{
					cdisp_filename = FindAttr("filename", header, start);
					if (ContentType == ContentTypes.None)
					{
						ContentType = ContentTypes.Attachment;
						Body = mailbody;
					}
				}
			}
		}

		public static string FindHeader(string header, string text, int start)
		{
			return FindHeader(header, text, ref start);
		}

	
		public static string FindHeader(string header, string text, ref int start)
		{
			// The value ends at the first CRLF or ';' after the colon, whichever comes first, and
			// start moves one past that end. For example, "Content-Type: text/plain;
			// charset=utf-8" yields "text/plain", with start just after the ';'. A header with no
			// CRLF after it yields "".
			int start_pos = text.IndexOf(header + ":", start, StringComparison.OrdinalIgnoreCase);
			if (start_pos >= 0)
			{
				int pos = start_pos + header.Length + 1;
				int pos_ok = text.IndexOf(CRLF, pos);
				int pos_sep = text.IndexOf(";", pos);
				if (pos_sep>=0 && pos_sep<pos_ok)
					pos_ok=pos_sep;
				if (pos_ok >= start_pos)
				{
					start = pos_ok+1;
					return text.Substring(pos, pos_ok - pos).Trim();
				}
			}
			return "";
		}

		public static string FindAttr(string attr, string text, int start)
		{
			return FindAttr(attr, text, ref start);
		}

		public static string FindAttr(string attr, string text, ref int start)
		{
			// Works like FindHeader, but the search for name= is case-sensitive and quotes and
			// spaces are stripped, so boundary="xyz" yields xyz.
			int start_pos = text.IndexOf(attr + "=", start);
			if (start_pos >= 0)
			{
				int pos = start_pos + attr.Length + 1;
				int pos_ok = text.IndexOf(CRLF, pos);
				int pos_sep = text.IndexOf(";", pos);
				if (pos_sep>=0 && pos_sep<pos_ok)
					pos_ok=pos_sep;
				if (pos_ok >= start_pos)
				{
					start = pos_ok + 1;
					return text.Substring(pos, pos_ok - pos).Trim(new char[] { '"', ' ' });
				}
			}
			return "";
		}
	}
}

/*
 * Provides two COM-exposed services. ProjectsDetailsThread collects project file paths; Start
 * launches a worker thread that reads the head of each file, decodes a count and three fixed-width
 * text fields into a ProjectDetailEventArg, and raises ProjectDetail once per readable file, then
 * ThreadStopped. Both events run on the worker thread. Stop raises a flag and waits briefly before
 * aborting. SmtpEngine sends mail through System.Web.Mail using server and credential properties
 * set beforehand, can log in to a POP3 server first, and reports failures through its Error event
 * and integer return codes rather than exceptions.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Mail;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Web;


namespace RenbeVel
{
	[Guid("4DE43E45-5322-4a2f-AA1C-849897DC3B3D")]
	public interface IProjectDetailEventArg
	{
		string Projekt { get; }
		string Bezeichnung { get; }
		string Gewerk { get; }
		string Status { get; }
		int NumPositionen { get; }
		int Index { get; }
	}

	public delegate void ProjectDetailsThreadProjectDetailsDelegate(IProjectDetailEventArg arg);
	public delegate void ProjectDetailsThreadStoppedDelegate();

	[Guid("F25EC62A-A9DF-467f-AE15-A3621021F160")]
	public class ProjectDetailEventArg : IProjectDetailEventArg
	{
		protected int _index;
		protected string _projekt,_bezeichnung,_gewerk,_status;
		protected int _numPositionen;

		internal ProjectDetailEventArg()
		{
		}

		/// <summary>
		/// The text fields start empty and the count starts at 0, so an event always carries
		/// non-null strings.
		/// </summary>
		internal ProjectDetailEventArg(int index,string projectNamePath)
		{
			_index = index;
			_projekt = projectNamePath;
			_bezeichnung = "";
			_gewerk = "";
			_status = "";
			_numPositionen = 0;
		}

		/// <summary>
		/// The fields come from fixed-width buffers padded with NUL bytes. NULs are stripped first,
		/// then surrounding whitespace. A null value throws.
		/// </summary>
		internal void SetBezeichnung(string value)
		{
			_bezeichnung = value.TrimEnd('\0').Trim();
		}

		internal void SetGewerk(string value)
		{
			_gewerk = value.TrimEnd('\0').Trim();
		}

		internal void SetNumPositionen(int value)
		{
			// Negative values clamp to 0. For example, a stored 30 gives 30-40=-10, which is
			// reported as 0.
			_numPositionen = value < 0 ? 0 : value;
		}

		internal void SetStatus(string value)
		{
			_status = value.TrimEnd('\0').Trim();
		}

		#region IProjectDetailEventArg Members

		public string Projekt
		{
			get { return _projekt; }
		}

		public string Bezeichnung
		{
			get { return _bezeichnung; }
		}

		public string Gewerk
		{
			get { return _gewerk; }
		}

		public string Status
		{
			get { return _status; }
		}

		public int NumPositionen
		{
			get { return _numPositionen; }
		}

		public int Index
		{
			get { return _index; }
		}

		#endregion
	}

	[Guid("D98A9BA4-9431-4f67-8305-995189A7FF1E")]
	public interface IProjectsDetailsThread
	{
		int AddProject(string projectNamePath);
		void Start();
		void Stop();
	}


	[Guid("DF7A738C-A75A-4eb8-B171-65B58500236C"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IProjectsDetailsThreadEvents
	{
		void ProjectDetail(IProjectDetailEventArg arg);
		void ThreadStopped();
	}
 
	[Guid("4DCE6D95-3F52-485c-8253-51AA616F0633"), ComSourceInterfaces(typeof(IProjectsDetailsThreadEvents))]
	public class ProjectsDetailsThread : IProjectsDetailsThread
	{
		public event ProjectDetailsThreadProjectDetailsDelegate ProjectDetail;
		public event ProjectDetailsThreadStoppedDelegate ThreadStopped;

		protected ArrayList _projects;
		protected Thread _workerThread;
		protected bool _workerThreadAbortFlag;

		public ProjectsDetailsThread()
		{
			// The list is synchronized because AddProject runs on the caller's thread while the
			// worker reads Count and items.
			_projects = ArrayList.Synchronized(new ArrayList());
			_workerThread = null;
		}
		~ProjectsDetailsThread()
		{
			Stop();
		}
		#region IProjectsDetailsThread Members

		/// <summary>
		/// The returned position is the same value the worker later reports as Index for this path,
		/// so callers can match events to their requests.
		/// </summary>
		public int AddProject(string projectNamePath)
		{
			if ((projectNamePath == null)||(projectNamePath.Length <= 0))
			{
				throw new ArgumentException("Invalid Project Name and Path");
			}
			_projects.Add(projectNamePath);
			return _projects.Count-1;
		}

		/// <summary>
		/// Stopping first means only one worker runs. The list is not cleared, so each Start
		/// processes every added project again from index 0.
		/// </summary>
		public void Start()
		{
			Stop();
			_workerThreadAbortFlag = false;
			_workerThread = new Thread(new ThreadStart(this.WorkerThreadProc));		
			_workerThread.Start();
		}

		public void Stop()
		{
			// The flag stays true after a stop, so a second Stop is a no-op until Start resets it.
			// The worker sets _workerThread to null when it leaves, so wait on the thread itself.
			Thread workerThread = _workerThread;
			if ((workerThread == null)||(_workerThreadAbortFlag)) return;
			_workerThreadAbortFlag = true;
			int t = Environment.TickCount;
			// Waits only while the thread is Running; a thread that is sleeping or blocked ends
			// the wait at once. Once 500 ms have passed, Abort is requested on each 100 ms pass
			// until the state changes.
			while (workerThread.ThreadState == ThreadState.Running)
			{
				Thread.Sleep(100); // so wird die CPU nicht unnötig belastet...
				if ((Environment.TickCount - t > 500)&&(workerThread.ThreadState == ThreadState.Running))
				{
					workerThread.Abort();
				}
			}

			if (ThreadStopped != null) ThreadStopped();
			_workerThread = null;
		}

		#endregion

		// die eigentliche Aufgabe...
		internal void WorkerThreadProc()
		{
			FileStream f = null;
			ProjectDetailEventArg arg = null;
			string projectName;
			byte[] buf;
			Encoding encoding;
			// Count is re-read on every pass, so paths added during a run are still processed.
			for (int i = 0; i < _projects.Count; i++) // kann ja sein, daß man welche entfernt wurden...
			{
				// Checked between files only. A file that is being read is finished before the
				// flag takes effect.
				// A worker that Start has replaced stops here too, as Start resets the flag.
				if ((_workerThreadAbortFlag == true)||(_workerThread != Thread.CurrentThread)) break;

				try 
				{
					projectName = (_projects[i] as string);
					// wichtig ist hier das "write" access...
					f = new FileStream(projectName,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
					// wieviele Positionen (je 0x28 Byte)
					buf = new byte[2048];
					// Reads at most 2048 bytes. A shorter file leaves the rest of the buffer zero,
					// so fields past its end decode as empty strings.
					f.Read(buf,0,buf.Length);
					f.Close();
					f = null;
					// Encoding.Default is the system code page, so the decoded text depends on the
					// machine's settings.
					encoding = Encoding.Default;

					arg = new ProjectDetailEventArg(i,projectName);
					// The first four bytes are read as an integer in the machine's byte order
					// before the clamp in SetNumPositionen.
					arg.SetNumPositionen(BitConverter.ToInt32(buf,0x00)-40);
					arg.SetBezeichnung(encoding.GetString(buf,0x018C,43));
					arg.SetGewerk(encoding.GetString(buf,0x01E2,15));
					arg.SetStatus(encoding.GetString(buf,0x02D9,25));
									
					// Handlers run on the worker thread. An exception from a handler lands in the
					// catch below and is dropped like a read error.
					if (ProjectDetail != null) ProjectDetail(arg);
					arg = null;
					buf = null;
				}
				catch (Exception)
				{
				}
				finally
				{
					if (f != null)
					{
						f.Close();
					}
				}

			}
			// Raised here when the loop finishes normally. After a Stop, ThreadStopped can fire
			// from both threads. Only this worker's own reference is cleared, not a newer one.
			if (ThreadStopped != null) ThreadStopped();
			// Clears the field only if it still refers to this worker, so a newer thread set by
			// Start is left in place.
			Interlocked.CompareExchange(ref _workerThread,null,Thread.CurrentThread);
		}

	}

	[Guid("009EC812-07CA-43a7-B2B5-9CB277BDF1A7"), ComSourceInterfaces(typeof(ISmtpEngineEvents))]
	public class SmtpEngine : ISmtpEngine
	{
		public event SmtpEngineErrorDelegate Error;

		protected SmtpEngineServerAuthentication _authenticationMethod;
		protected string _smtpServer;
		protected string _pop3Server;
		protected string _userName;
		protected string _password;



		public SmtpEngine()
		{
			_smtpServer = "";
			_pop3Server = "";
			_userName = "";
			_password = "";
			_authenticationMethod = SmtpEngineServerAuthentication.None;
		}

		#region ISmtpEngine Members

		/// <summary>
		/// Returns -2 for a bad sender, -3 for a bad recipient, 0 on any failure and 1 after
		/// sending. The pattern is unanchored and only needs some text around an @, so it is a
		/// loose check.
		/// </summary>
		public int SendMailWithAttachment(string from, string to, string subject, string body, SmtpEngineMailBodyFormat bodyFormat,
			ref string[] attachments)
		{
			try
			{
				// create the mail message
				Regex emailReg = new Regex(@"(?<user>[^@]+)@(?<host>.+)");

				// validate email addresses
				Match m = emailReg.Match(from);
				if (!m.Success) return -2;
				m = emailReg.Match(to);
				if (!m.Success) return -3;

				System.Web.Mail.MailMessage mailMessage = new System.Web.Mail.MailMessage();
				mailMessage.From = from;
				mailMessage.To = to;
				mailMessage.Subject = subject;
				mailMessage.Body = body;
				// The cast is valid because SmtpEngineMailBodyFormat uses the same numeric values
				// as MailFormat.
				mailMessage.BodyFormat = (MailFormat)bodyFormat;
				switch (_authenticationMethod)
				{
					case SmtpEngineServerAuthentication.SMTP:
						// These CDO configuration fields make the SMTP send use basic
						// authentication with the stored user name and password.
						mailMessage.Fields.Add ("http://schemas.microsoft.com/cdo/configuration/smtpauthenticate", "1"); 
						mailMessage.Fields.Add ("http://schemas.microsoft.com/cdo/configuration/sendusername",_userName); 
						mailMessage.Fields.Add ("http://schemas.microsoft.com/cdo/configuration/sendpassword",_password); 
						break;
					case SmtpEngineServerAuthentication.POP3:
						// POP3 mode logs in, closes that session, and then sends without SMTP
						// credentials. A result of -1 or 0 both end here with 0, and the Error
						// event has already been raised inside the login.
						if (AuthenticateOnPop3Server(_pop3Server,_userName,_password) != 1) return 0;
						break;
					default:
						// nothing special to do...
						break;
				}

				// add attachments
				int i;
				if (attachments != null)
				{
					for (i=0;i<attachments.Length;i++)
					{
						mailMessage.Attachments.Add(new MailAttachment(attachments[i]));
					}
				}
				// and send it
				System.Web.Mail.SmtpMail.SmtpServer = _smtpServer;
				System.Web.Mail.SmtpMail.Send(mailMessage);
			}
			catch (Exception Ex)
			{
				// Prefers the inner exception's message when there is one, otherwise uses the
				// outer message.
				if (Error != null) Error((Ex.InnerException != null) ? Ex.InnerException.Message : Ex.Message);
				return 0;
			}
			return 1;
		}

		/// <summary>
		/// Same as SendMailWithAttachment with no attachments; a null array skips the attachment
		/// loop.
		/// </summary>
		public int SendMail(string from, string to, string subject, string body,SmtpEngineMailBodyFormat bodyFormat)
		{
			string [] attachments = null;
			return SendMailWithAttachment(from,to,subject,body,bodyFormat,ref attachments);
		}

		/// <summary>
		/// Returns true only if the name resolves and a TCP connection to port 25 opens. The
		/// connection is closed at once without speaking SMTP, and failures raise Error and return
		/// false.
		/// </summary>
		public bool IsValidSmtpServer(string smtpServerAddress)
		{
			bool retVal = false;
			TcpClient client = null;
			try
			{
				// und testen, ob dieser Mailserver tatsächlich erreichbar ist...
				IPHostEntry host = Dns.GetHostByName(smtpServerAddress);
				if (host.AddressList.Length > 0)
				{
					// und nochmal explizit testen, ob der SMTP Server anzusprechen ist
					client = new TcpClient();
					client.Connect(smtpServerAddress,25); // punktum.
					retVal = true;
				}
			}
			catch (Exception Ex)
			{
				if (Error != null) Error(Ex.Message);
				retVal = false;
			}
			finally
			{
				if (client != null)
				{
					client.Close();
				}
			}
			return retVal;
		}

		public string SmtpServer
		{
			get { return _smtpServer; }
			set { _smtpServer = value;}
		}

		public string Pop3Server
		{
			get { return _pop3Server; }
			set { _pop3Server = value;}
		}

		public string UserName
		{
			get { return _userName; }
			set { _userName = value;}
		}

		public string Password
		{
			get { return _password; }
			set { _password = value;}
		}

		public SmtpEngineServerAuthentication AuthenticationMethod
		{
			get { return _authenticationMethod; }
			set { _authenticationMethod = value;}
		}

		#endregion

		/// <summary>
		/// Returns 1 after a successful USER/PASS exchange, -1 when the server answers either step
		/// with -ERR, and 0 on any exception. The greeting and the STAT reply are read but not
		/// inspected.
		/// </summary>
		protected int AuthenticateOnPop3Server(string pop3Server,string userName,string password)
		{
			NetworkStream ns = null;
			StreamReader sr = null;
			TcpClient client = null;
			try
			{
				client = new TcpClient(pop3Server,110);
				ns = client.GetStream();
				sr = new StreamReader(ns);
				sr.ReadLine();
				// Lines end with CRLF and are encoded as ASCII, so non-ASCII characters in
				// credentials become '?'.
				string buf = String.Format("user {0}\r\n",userName);
				byte[] b = Encoding.ASCII.GetBytes(buf);
				ns.Write(b,0,b.Length);
 				// A connection closed by the server makes ReadLine return null, and the resulting
 				// exception is reported through the catch as 0.
 				if (sr.ReadLine().IndexOf("-ERR") >= 0)
				{
					if (Error != null) Error("POP3-Server login failure.");
					return -1;
				}
				buf = String.Format("pass {0}\r\n",password);
				b = Encoding.ASCII.GetBytes(buf);
				ns.Write(b,0,b.Length);
				if (sr.ReadLine().IndexOf("-ERR") >= 0)
				{
					if (Error != null) Error("POP3-Server login failure.");
					return -1;
				}
				buf = "stat\r\n";
				b = Encoding.ASCII.GetBytes(buf);
				ns.Write(b,0,b.Length);
				sr.ReadLine();
			}
			catch (Exception Ex)
			{
				if (Error != null)Error("POP3 authentication exception: " + Ex.Message);
				return 0;
			}
			finally
			{
				if (sr != null)
				{
					sr.Close();
				}
				if (ns != null)
				{
					ns.Close();
				}
				if (client != null)
				{
					client.Close();
				}
			}
			return 1;
		}
	}

	/// <summary>
	/// These values mirror MailFormat so the cast in SendMailWithAttachment holds.
	/// </summary>
	[Guid("C256223E-6E00-4664-A26C-B9D31832D5B5")]
	public enum SmtpEngineMailBodyFormat
	{
		Text = 0,
		Html = (int) MailFormat.Html
	}

	[Guid("53CBD52F-09BA-410f-A1AF-034A4ADD863A")]
	public enum SmtpEngineServerAuthentication
	{
		None = 0,	// so wie es ist...
		SMTP = 1,	// mit SMTP authentifizieren
		POP3 = 2,	// mit POP3 authentifizieren
	}

	public delegate void SmtpEngineErrorDelegate(string errorMsg);

	[Guid("52A08F51-BA0E-4de2-AEC6-469473559F13")]
	public interface ISmtpEngine
	{
		int SendMailWithAttachment(string from, string to, string subject, 
			string body, SmtpEngineMailBodyFormat bodyFormat, ref string[] attachments);
		int SendMail(string from, string to, string subject, string body, 
			SmtpEngineMailBodyFormat bodyFormat);
		bool IsValidSmtpServer(string smtpServerAddress);
		string SmtpServer { get; set;}
		string Pop3Server { get; set;}
		string UserName { get; set;}
		string Password { get; set;}
		SmtpEngineServerAuthentication AuthenticationMethod { get; set;}
	}

	[Guid("0DD2060E-8515-43f5-9A09-CD08DCF22053"),InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface ISmtpEngineEvents
	{
		void Error(string errorMsg);
	}
}

/*
 * Tests that send real mail through local SMTP and POP3 servers, then look for the delivered
 * message in a maildir by its unique subject. Messages raised through the engine's Error event are
 * collected so each test can count them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RenbeVel;
using Xunit;

namespace RenbeVel.Tests
{
	/// <summary>
	/// Needs the mail servers of tests/mailservers.sh. SmtpMail.SmtpServer is static, so every mail test
	/// stays in this one class.
	/// </summary>
	public class MailTests
	{
		/// <summary>
		/// The delivery folder where the local server drops each received message as a file.
		/// Received scans this folder.
		/// </summary>
		const string MailDir = "/tmp/renbevel/maildir/new";

		SmtpEngine _engine;
		List<string> _errors;

		/// <summary>
		/// xUnit builds a new instance per test, so a changed Password or SmtpServer on the engine
		/// does not carry over to other tests.
		/// </summary>
		public MailTests()
		{
			_errors = new List<string>();
			_engine = new SmtpEngine();
			_engine.SmtpServer = "127.0.0.1";
			_engine.Pop3Server = "127.0.0.1";
			_engine.UserName = "renbevel";
			_engine.Password = "secret";
			_engine.Error += delegate(string errorMsg) { _errors.Add(errorMsg); };
		}

		/// <summary>
		/// Returns the full text of the first file that contains "Subject: " plus the subject, or
		/// null if none does.
		/// </summary>
		static string Received(string subject)
		{
			foreach (string fileName in Directory.GetFiles(MailDir))
			{
				string text = File.ReadAllText(fileName);
				if (text.Contains("Subject: " + subject)) return text;
			}
			return null;
		}

		[Theory]
		[InlineData(SmtpEngineServerAuthentication.None)]
		[InlineData(SmtpEngineServerAuthentication.SMTP)]
		[InlineData(SmtpEngineServerAuthentication.POP3)]
		public void SendsMail(SmtpEngineServerAuthentication authentication)
		{
			// The Guid keeps the subject unique, so mail left over from earlier runs in the folder
			// cannot match.
			string subject = "Test " + Guid.NewGuid();
			_engine.AuthenticationMethod = authentication;
			Assert.Equal(1,_engine.SendMail("absender@example.org","empfaenger@example.org",subject,"Guten Tag",SmtpEngineMailBodyFormat.Text));
			Assert.Contains("Guten Tag",Received(subject));
			Assert.Empty(_errors);
		}

		[Fact]
		public void SendsAttachments()
		{
			string subject = "Anhang " + Guid.NewGuid();
			string attachment = Path.Combine(Path.GetTempPath(),"anhang.txt");
			File.WriteAllText(attachment,"Inhalt");
			string[] attachments = new string[] { attachment };
			Assert.Equal(1,_engine.SendMailWithAttachment("absender@example.org","empfaenger@example.org",subject,"<b>Hallo</b>",SmtpEngineMailBodyFormat.Html,ref attachments));
			// The attachment's file name must appear in the sent message as filename="anhang.txt".
			Assert.Contains("filename=\"anhang.txt\"",Received(subject));
		}

		[Fact]
		public void BadAddressesAreRefused()
		{
			// A sender without a domain gives -2 and a recipient without one gives -3.
			Assert.Equal(-2,_engine.SendMail("absender","empfaenger@example.org","s","b",SmtpEngineMailBodyFormat.Text));
			Assert.Equal(-3,_engine.SendMail("absender@example.org","empfaenger","s","b",SmtpEngineMailBodyFormat.Text));
		}

		[Fact]
		public void WrongPop3PasswordSendsNothing()
		{
			string subject = "POP3 " + Guid.NewGuid();
			_engine.AuthenticationMethod = SmtpEngineServerAuthentication.POP3;
			_engine.Password = "falsch";
			// A failed POP3 login returns 0, raises exactly one error and delivers nothing.
			Assert.Equal(0,_engine.SendMail("absender@example.org","empfaenger@example.org",subject,"b",SmtpEngineMailBodyFormat.Text));
			Assert.Single(_errors);
			Assert.Null(Received(subject));
		}

		[Fact]
		public void FailedSendGivesZeroAndError()
		{
			_engine.SmtpServer = "127.0.0.2";
			Assert.Equal(0,_engine.SendMail("absender@example.org","empfaenger@example.org","s","b",SmtpEngineMailBodyFormat.Text));
			Assert.Single(_errors);
		}

		[Fact]
		public void ChecksSmtpServer()
		{
			Assert.True(_engine.IsValidSmtpServer("127.0.0.1"));
			Assert.Empty(_errors);
			// Each failed check raises one error, so the count goes from zero to one.
			Assert.False(_engine.IsValidSmtpServer("127.0.0.2"));
			Assert.Single(_errors);
		}
	}
}

/*
 * A command-line driver that picks one of four routines by its first argument: it reads a calendar
 * file, reads project file headers on a worker, checks an SMTP server, or sends a mail. Each
 * routine returns the process exit code, and a call that fits none of them prints usage and
 * returns 2. The project routine blocks on a ManualResetEvent until the reader's ThreadStopped
 * event sets it.
 */
using System;
using System.Threading;
using RenbeVel;

namespace RenbeVelExample
{
	/// <summary>
	/// Stands in for the COM client: creates the library's public classes and calls them.
	/// </summary>
	public class Program
	{
		/// <summary>
		/// The checks run in order and the first match wins. "check" needs exactly two arguments,
		/// and the other commands need at least three, two or six. A year that is not a number
		/// makes Int32.Parse throw.
		/// </summary>
		public static int Main(string[] args)
		{
			if ((args.Length >= 3)&&(args[0] == "calendar")) return Calendar(args[1],Int32.Parse(args[2]));
			if ((args.Length >= 2)&&(args[0] == "projects")) return Projects(args);
			if ((args.Length == 2)&&(args[0] == "check")) return Check(args[1]);
			if ((args.Length >= 6)&&(args[0] == "mail")) return Mail(args);
			Console.Error.WriteLine("usage: Example.exe calendar FILE YEAR | projects FILE... | check SERVER | mail SERVER FROM TO SUBJECT BODY [ATTACHMENT...]");
			return 2;
		}

		static int Calendar(string fileName,int year)
		{
			CalendarManagement management = new CalendarManagement();
			if (management.ReadCalendarFile(fileName) == -1)
			{
				Console.Error.WriteLine("Calendar file not found: " + fileName);
				return 1;
			}
			for (int i = 0; i < management.Countries.Count; i++)
			{
				ICountry country = management.Countries[i];
				Console.WriteLine("Country {0} \"{1}\" {2}",country.Id,country.DisplayName,country.CountryCode);
				for (int j = 0; j < country.Calendars.Count; j++)
				{
					ICalendar calendar = country.Calendars[j];
					Console.WriteLine("\tCalendar {0} \"{1}\"",calendar.Id,calendar.DisplayName);
					for (int k = 0; k < calendar.Holidays.Count; k++)
					{
						IHoliday holiday = calendar.Holidays[k];
						// Day numbers count days after 31.12.1979, so day 1 is 1 January 1980.
						// SingleDay holidays carry one fixed Date, and the other known types are
						// computed for the given year. None keeps 0, which prints as "-".
						int day = 0;
						if (holiday.Type == HolidayType.SingleDay) day = holiday.Date;
						else if (holiday.Type != HolidayType.None) day = holiday.GetDate(year);
						// Example: day 367 gives 31.12.1979 plus 367 days, which prints as
						// 01.01.1981 because 1980 has 366 days.
						string date = (day == 0) ? "-" : new DateTime(1979,12,31).AddDays(day).ToString("dd.MM.yyyy");
						Console.WriteLine("\t\t{0} {1} {2}",date,holiday.Type,holiday.Name);
					}
				}
			}
			return 0;
		}

		static int Projects(string[] args)
		{
			// Without this wait Main would return while projects are still being read. It has no
			// timeout, so if ThreadStopped is never raised the program hangs.
			ManualResetEvent stopped = new ManualResetEvent(false);
			ProjectsDetailsThread reader = new ProjectsDetailsThread();
			reader.ProjectDetail += delegate(IProjectDetailEventArg arg)
			{
				Console.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}",arg.Index,arg.Projekt,arg.Bezeichnung,arg.Gewerk,arg.Status,arg.NumPositionen);
			};
			reader.ThreadStopped += delegate()
			{
				Console.WriteLine("ThreadStopped");
				stopped.Set();
			};
			// Every argument after "projects" is queued as a file. The index that AddProject
			// returns is ignored here.
			for (int i = 1; i < args.Length; i++)
			{
				reader.AddProject(args[i]);
			}
			// Both handlers are attached and every file is queued before Start is called.
			reader.Start();
			stopped.WaitOne();
			return 0;
		}

		static int Check(string server)
		{
			SmtpEngine engine = new SmtpEngine();
			// The check prints True or False, and any message the engine raises through Error
			// appears before it.
			engine.Error += delegate(string errorMsg) { Console.WriteLine("Error: " + errorMsg); };
			Console.WriteLine(engine.IsValidSmtpServer(server));
			return 0;
		}

		static int Mail(string[] args)
		{
			SmtpEngine engine = new SmtpEngine();
			engine.Error += delegate(string errorMsg) { Console.WriteLine("Error: " + errorMsg); };
			engine.SmtpServer = args[1];
			// Server settings come from environment variables, and an unset variable becomes an
			// empty string.
			engine.Pop3Server = Environment.GetEnvironmentVariable("POP3_SERVER") ?? "";
			engine.UserName = Environment.GetEnvironmentVariable("SMTP_USER") ?? "";
			engine.Password = Environment.GetEnvironmentVariable("SMTP_PASSWORD") ?? "";
			// Enum.Parse ignores case here, and the defaults are "None" and "Text". A name that
			// matches no enum member throws ArgumentException.
			engine.AuthenticationMethod = (SmtpEngineServerAuthentication)Enum.Parse(typeof(SmtpEngineServerAuthentication),Environment.GetEnvironmentVariable("SMTP_AUTH") ?? "None",true);
			SmtpEngineMailBodyFormat format = (SmtpEngineMailBodyFormat)Enum.Parse(typeof(SmtpEngineMailBodyFormat),Environment.GetEnvironmentVariable("MAIL_FORMAT") ?? "Text",true);
			int ret;
			// Arguments from index 6 on are attachment paths. With 8 arguments, two paths are
			// copied into the array.
			if (args.Length > 6)
			{
				string[] attachments = new string[args.Length-6];
				Array.Copy(args,6,attachments,0,attachments.Length);
				ret = engine.SendMailWithAttachment(args[2],args[3],args[4],args[5],format,ref attachments);
			}
			else
			{
				ret = engine.SendMail(args[2],args[3],args[4],args[5],format);
			}
			Console.WriteLine(ret);
			// Only 1 counts as sent and gives exit code 0. Any other result, such as 0, -2 or -3
			// in the tests, gives 1.
			return (ret == 1) ? 0 : 1;
		}
	}
}

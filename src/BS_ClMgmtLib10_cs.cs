/*
 * Loads a tree of countries, calendars and holidays from an XML file and exposes it read-only
 * through COM-visible interfaces. ReadCalendarFile hands the root element to
 * Countries.LoadFromXmlNode, which builds a Country per matching child; each Country fills its
 * Calendars, each Calendar its Holidays, and each Holiday parses its type and date definition.
 * Element and attribute names match case-insensitively, and children with other names are skipped.
 * Holiday dates come out as day numbers counted from 31 December 1979, with Flexible dates offset
 * from Easter. Reading a second file appends to the same country list, since nothing clears it.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using System.Web.Mail;
using System.Net.Sockets;
using System.Web;

namespace RenbeVel
{
	[Guid("09666A1B-2C11-4cfb-B45C-B1AFBB4FF582")]
	public interface ICalendarManagement
	{
		int ReadCalendarFile(string fileName);
		ICountries Countries { get; }
	}

	[Guid("01B9858C-A686-47cf-9574-69C1E40C972D")]
	public class CalendarManagement : ICalendarManagement
	{
		protected Countries _countries;
		public CalendarManagement() 
		{
			_countries = new Countries();
		}
		#region ICalendarManagement Members

		/// <summary>
		/// Returns -1 only when the file is missing, before any parsing, and 1 otherwise. Malformed
		/// XML or a non-numeric CountryCode throws out of this method. A root element not named
		/// Countries is ignored silently and still yields 1.
		/// </summary>
		public int ReadCalendarFile(string fileName)
		{
			XmlDocument xDoc = new XmlDocument();
			if (!File.Exists(fileName)) return -1;
			xDoc.Load(fileName);
			if (xDoc.DocumentElement.HasChildNodes)
			{
				_countries.LoadFromXmlNode(xDoc.DocumentElement);
			}
			return 1;
		}

		public ICountries Countries
		{
			get { return _countries; }
		}

		#endregion
	}

	[Guid("998D3463-1BB0-418b-8E8C-A24344AE5E1F")]
	public interface ICalendar
	{
		string Id { get; }
		string DisplayName { get; }
		IHolidays Holidays { get; }
	}

	[Guid("D94DC79D-F991-48b7-8F84-0173EED1C449")]
	public interface ICalendars
	{
		int Count { get; }
		ICalendar this[int index] { get; }
	}

	[Guid("E730DD6D-8254-4c27-92F6-3D8AD65B9BFC")]
	public interface ICountries
	{
		int Count { get; }
		ICountry this[int index] { get; }
	}

	[Guid("2F0DAEED-7321-4588-AF24-0748ABC5EB7D")]
	public class Countries : ICountries
	{
		protected ArrayList _countries;
		internal Countries()
		{
			_countries = new ArrayList();
		}
		#region ICountries Members

		public int Count
		{
			get { return _countries.Count; }
		}

		/// <summary>
		/// An index outside 0..Count-1 throws from the underlying ArrayList rather than returning
		/// null.
		/// </summary>
		public ICountry this[int index]
		{
			get { return _countries[index] as ICountry; }
		}

		#endregion
		/// <summary>
		/// Only a node named Countries is accepted. Each Country child is appended in document
		/// order, and duplicates by Id are kept as separate entries.
		/// </summary>
		internal void LoadFromXmlNode(XmlNode node)
		{
			Country country;
			if ((node == null)||(String.Compare(node.Name,"Countries",true) != 0)) 
				return;
			foreach (XmlNode childNode in node.ChildNodes)
			{
				if (String.Compare(childNode.Name,"Country",true) == 0)
				{
					country = new Country(childNode);
					Add(country);
				}
			}
		}
		internal ICountry Add(string id,string displayName,int countryCode)
		{
			Country country = new Country(id,displayName,countryCode);
			_countries.Add(country);
			return country;
		}
		internal void Add(Country country)
		{
			_countries.Add(country);
		}
		internal void Remove(int index)
		{
			_countries.RemoveAt(index);
		}
		internal void Remove(Country country)
		{
			_countries.Remove(country);
		}
	}

	[Guid("E35D815E-545F-46a0-ACB9-0F1F63FD5E13")]
	public interface ICountry
	{
		string Id { get; }
		string DisplayName { get; }
		ICalendars Calendars { get; }
		int CountryCode { get; }
	}

	[Guid("E7D610F0-F275-4947-9108-8BB102504EAF")]
	public class Country : ICountry
	{
		protected Calendars _calendars;
		protected string _id;
		protected string _displayName;
		protected int _countryCode;
		internal Country(String id,string displayName,int countryCode)
		{
			_id = id;
			_displayName = displayName;
			_countryCode = countryCode;
			_calendars = new Calendars();
		}
		/// <summary>
		/// Starts from empty Id and DisplayName and code 0, so missing attributes keep these
		/// defaults. If several Calendars children are present, all of them load into the same
		/// list.
		/// </summary>
		internal Country(XmlNode node) : this("","",0)
		{
			if ((node == null)||(String.Compare(node.Name,"Country",true) != 0)) 
				return;
			if (node.Attributes != null)
			{
				foreach (XmlAttribute attr in node.Attributes)
				{
					if (String.Compare(attr.Name,"Id",true) == 0)
					{
						_id = attr.Value;
					}
					else if (String.Compare(attr.Name,"DisplayName",true) == 0)
					{
						_displayName = attr.Value;
					}
					else if (String.Compare(attr.Name,"CountryCode",true) == 0)
					{
						// Int32.Parse throws on text such as "DE" or an empty value, and nothing
						// here catches it.
						_countryCode = Int32.Parse(attr.Value);
					}
				}
			}			
			if (node.HasChildNodes)
			{
				foreach (XmlNode childNode in node.ChildNodes)
				{
					if (String.Compare(childNode.Name,"Calendars",true) == 0)
					{
						_calendars.LoadFromXmlNode(childNode);
					}
				}
			}
		}
		#region ICountry Members

		public string Id
		{
			get { return _id; }
		}

		public string DisplayName
		{
			get { return _displayName; }
		}

		public ICalendars Calendars
		{
			get { return _calendars; }
		}

		public int CountryCode
		{
			get { return _countryCode; }
		}

		#endregion
	}

	[Guid("22CACE36-1F0A-488d-A323-E707EA167465")]
	public  class Calendars : ICalendars
	{
		protected ArrayList _calendars;
		internal Calendars()
		{
			_calendars = new ArrayList();
		}
		#region ICalendars Members

		public int Count
		{
			get { return _calendars.Count; }
		}

		public ICalendar this[int index]
		{
			get { return _calendars[index] as ICalendar; }
		}
		#endregion

		internal void LoadFromXmlNode(XmlNode node)
		{
			Calendar calendar;
			if ((node == null)||(String.Compare(node.Name,"Calendars",true) != 0)) 
				return;
			if (node.HasChildNodes)
			{
				foreach (XmlNode childNode in node.ChildNodes)
				{
					if (String.Compare(childNode.Name,"Calendar",true) == 0)
					{
						calendar = new Calendar(childNode);
						Add(calendar);
					}
				}
			}
		}
		internal ICalendar Add(string id,string displayName)
		{
			Calendar calendar = new Calendar(id,displayName);
			_calendars.Add(calendar);
			return calendar;
		}
		internal void Add(Calendar calendar)
		{
			_calendars.Add(calendar);
		}
		internal void Remove(int index)
		{
			_calendars.RemoveAt(index);
		}
		internal void Remove(Calendar calendar)
		{
			_calendars.Remove(calendar);
		}
	}

	[Guid("947DB4CC-0C4B-42b7-A187-3C238DD9555E")]
	public class Calendar : ICalendar
	{
		private Holidays _holidays;
		private string _id;
		private string _displayName;

		internal Calendar(String id,string displayName)
		{
			_id = id;
			_displayName = displayName;
			_holidays = new Holidays();
		}
		/// <summary>
		/// Same pattern as Country: attributes override the empty defaults, and every Holidays
		/// child appends to the one list.
		/// </summary>
		internal Calendar(XmlNode node) : this("","")
		{
			if ((node == null)||(String.Compare(node.Name,"Calendar",true) != 0)) 
				return;
			if (node.Attributes != null)
			{
				foreach (XmlAttribute attr in node.Attributes)
				{
					if (String.Compare(attr.Name,"Id",true) == 0)
					{
						_id = attr.Value;	
					}
					else if (String.Compare(attr.Name,"DisplayName",true) == 0)
					{
						_displayName = attr.Value;
					}
				}
			}				
			if (node.HasChildNodes)
			{
				foreach (XmlNode childNode in node.ChildNodes)
				{
					if (String.Compare(childNode.Name,"Holidays",true) == 0)
					{
						_holidays.LoadFromXmlNode(childNode);
					}
				}
			}
		}
		#region ICalendar Members

		public string Id
		{
			get { return _id; }
		}

		public string DisplayName
		{
			get { return _displayName; }
		}

		public IHolidays Holidays
		{
			get { return _holidays; }
		}

		#endregion

	}

	[Guid("9C658B08-DDC1-4112-B96D-1F20F39BDA8F")]
	public interface IHolidays
	{
		int Count { get; }
		IHoliday this[int index] { get; }
	}

	[Guid("0AB9C0F7-EAF1-4f1a-AEA8-DF0EA8EE782F")]
	public class Holidays : IHolidays
	{
		protected ArrayList _holidays;
		internal Holidays()
		{
			_holidays = new ArrayList();
		}
		#region IHolidays Members

		public int Count
		{
			get { return _holidays.Count; }
		}

		public IHoliday this[int index]
		{
			get { return _holidays[index] as IHoliday; }
		}

		#endregion
		internal void LoadFromXmlNode(XmlNode node)
		{
			Holiday holiday;
			if ((node == null)||(String.Compare(node.Name,"Holidays",true) != 0)) 
				return;
			if (node.HasChildNodes)
			{
				foreach (XmlNode childNode in node.ChildNodes)
				{
					if (String.Compare(childNode.Name,"Holiday",true) == 0)
					{
						holiday = new Holiday(childNode);
						Add(holiday);
					}
				}
			}
		}
		internal void Add(Holiday holiday)
		{
			_holidays.Add(holiday);
		}
		internal IHoliday Add(string dateDefinition,HolidayType type,string name)
		{
			Holiday holiday = new Holiday(dateDefinition,type,name);
			_holidays.Add(holiday);
			return holiday;
		}
		internal void Remove(int index)
		{
			_holidays.RemoveAt(index);
		}
		internal void Remove(Holiday holiday)
		{
			_holidays.Remove(holiday);
		}

	}

	/// <summary>
	/// None marks a holiday whose type was unknown or whose date was empty or unparsable. GetDate
	/// returns 0 for None and for SingleDay.
	/// </summary>
	public enum HolidayType
	{
		None = 0,
		Fixed = 1,
		Flexible = 2,
		SingleDay = 3
	}

	[Guid("263A757A-AEDE-47c3-9214-1FECBB3B129D")]
	public interface IHoliday
	{
		int GetDate(int year);
		string Name { get; }
		HolidayType Type { get; }
		int Date { get; }
	}

	/// <summary>
	/// The meaning of _dateDefinition depends on the type. Fixed holds a day-and-month prefix
	/// ending in a dot, to which GetDate appends the year. Flexible holds an Easter offset such as
	/// "EASTER+1". SingleDay holds a full date that is parsed once into _date.
	/// </summary>
	[Guid("15FABED3-14B8-49f9-938C-952CB626CDD9")]
	public class Holiday : IHoliday
	{
		protected string _dateDefinition;
		protected string _name;
		protected HolidayType _type;
		protected DateTime _date;
		internal Holiday(string dateDefinition,HolidayType type,string name)
		{
			_dateDefinition = dateDefinition;
			_type = type;
			_name = name;
		}
		internal Holiday(DateTime date,string name) : this("",HolidayType.SingleDay,name)
		{
			_date = date;
		}
		/// <summary>
		/// Attributes are read before child elements. That order matters: the Fixed check that
		/// appends a dot to the Date text relies on Type already being set.
		/// </summary>
		internal Holiday(XmlNode node) : this("",HolidayType.None,"")
		{
			if ((node == null)||(String.Compare(node.Name,"Holiday",true) != 0)) 
				return;
			if (node.Attributes != null)
			{
				foreach (XmlAttribute attr in node.Attributes)
				{
					if (String.Compare(attr.Name,"Type",true) == 0)
					{
						string t = attr.Value.Trim();
						// Any Type value other than the three names, such as "Weekly", leaves the
						// holiday as None.
						_type = HolidayType.None;
						if (String.Compare(t,"Fixed",true) == 0)
						{
							_type = HolidayType.Fixed;
						}
						else if (String.Compare(t,"Flexible",true) == 0)
						{
							_type = HolidayType.Flexible;
						}
						else if (String.Compare(t,"SingleDay",true) == 0)
						{
							_type = HolidayType.SingleDay;
						}
					}
				}
			}				
			if (node.HasChildNodes)
			{
				foreach (XmlNode childNode in node.ChildNodes)
				{
					if (String.Compare(childNode.Name,"DisplayName",true) == 0)
					{
						_name = childNode.InnerText;
					}
					else if (String.Compare(childNode.Name,"Date",true) == 0)
					{
						_dateDefinition = childNode.InnerText;
						// An empty Date element turns the holiday into None whatever its declared
						// type was.
						if (_dateDefinition.Length <= 0)
						{
							_type = HolidayType.None;
						}
						else
						{
							// For example, "24.12" becomes "24.12.", so GetDate(2024) parses
							// "24.12.2024". The parse uses the current culture, so the day and
							// month order follows the machine's settings.
							if ((_type == HolidayType.Fixed)&& !_dateDefinition.EndsWith("."))
							{
								_dateDefinition += ".";
							}
						}
					}
				}
			}
			// A SingleDay text that DateTime.Parse rejects downgrades the holiday to None. Date
			// then throws for it instead of returning a wrong day.
			if (_type == HolidayType.SingleDay)
			{
				try
				{
					_date = DateTime.Parse(_dateDefinition);
				}
				catch (Exception)
				{
					_type = HolidayType.None;
				}
			}
		}
		/// <summary>
		/// Whole days since 31 December 1979, so 1 January 1980 gives 1 and earlier dates give
		/// negative numbers. The cast drops any time-of-day fraction.
		/// </summary>
		protected int DateTime2EDate(DateTime date)
		{
			DateTime edate = new DateTime(1979,12,31);
			return (int)(date-edate).TotalDays;
		}
		
		/// <summary>
		/// Gregorian Easter Sunday for years after 1582 and Julian for earlier years. Month p is 3
		/// or 4 and q is the zero-based day. Example: 2024 gives j=4, m=5, n=0, so (4+5+114)=123,
		/// p=3, q=30, and the date is 31 March. Check any change against known dates.
		/// </summary>
		protected DateTime GetEasterDate(int year)
		{
			int a;
			int b;
			int c;
			int d;
			int e;
			int p;
			int q;

			if (year > 1582)
			{
				a = year % 19;
				b = year / 100;
				c = year % 100;

				int f = b / 4;
				int g = b % 4;
				int h = (b + 8) / 25;
				int i = (b - h + 1) / 3;
				int j = ((19 * a) + b - f - i + 15) % 30;
				int k = c / 4;
				int l = c % 4;
				int m = (32 + (2 * g) + (2 * k) - j - l) % 7;
				int n = (a + (11 * j) + (22 * m)) / 451;
				p = (j + m - (7 * n) + 114) / 31;
				q = (j + m - (7 * n) + 114) % 31;
				return new DateTime(year,p,q+1);
			}

			// Julian branch. The constant 34 keeps the dividend of e non-negative, because d is at
			// most 29. Example: for 1500, d=27 and e=1, so 142 gives p=4 and q=18, which is 19
			// April.
			a = year % 4;
			b = year % 7;
			c = year % 19;
			d = ((19 * c) + 15) % 30;
			e = ((2 * a) + (4 * b) - d + 34) % 7;
			p = (d + e + 114) / 31;
			q = (d + e + 114) % 31;

			return new DateTime(year,p,q+1);
		}

		#region IHoliday Members

		/// <summary>
		/// Returns 0 for None and SingleDay, and whenever parsing fails, because both catch blocks
		/// swallow the error. Only Fixed and Flexible produce a real day number.
		/// </summary>
		public int GetDate(int year)
		{
			int ret = 0;
			if (Type == HolidayType.Fixed)
			{
				try
				{
					DateTime hd = DateTime.Parse(_dateDefinition + year.ToString());
					ret = DateTime2EDate(hd);
				}
				catch (Exception)
				{
				}
			}
			if (Type == HolidayType.Flexible)
			{
				try
				{
					string dd = _dateDefinition.Trim();
					dd = dd.Replace(" ",""); // remove all spaces...
					// The pattern needs a sign followed by a digit, so a bare "Easter" does not
					// match and yields 0. Substring(6) skips the six letters, so it only parses
					// when the word starts the text. Example: "Easter + 1" becomes "Easter+1",
					// then "+1", which is 1 April for 2024.
					Regex easterReg = new Regex("EASTER[+-]\\d",RegexOptions.IgnoreCase);
					if (easterReg.Match(dd).Success)
					{
						ret = DateTime2EDate(GetEasterDate(year).AddDays(Double.Parse(dd.Substring(6))));
					}
				}
				catch (Exception)
				{
				}
			}
			return ret;
		}

		public string Name
		{
			get { return _name; }
		}

		public HolidayType Type
		{
			get { return _type; }
		}

		/// <summary>
		/// Only SingleDay holidays carry a stored date; every other type throws here.
		/// </summary>
		public int Date
		{
			get
			{
				if (_type != HolidayType.SingleDay) throw new Exception("Invalid operation for this holiday type.");
				return DateTime2EDate(_date);
			}
		}

		#endregion
	}
}

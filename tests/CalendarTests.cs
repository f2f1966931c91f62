/*
 * Tests that write a small XML calendar to a temp file, read it through CalendarManagement, and
 * check parsing and holiday dates. Dates are day numbers counted from 31.12.1979, as DayNumber
 * computes them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using RenbeVel;
using Xunit;

namespace RenbeVel.Tests
{
	public class CalendarTests
	{
		/// <summary>
		/// Covers each holiday kind and both fixed-date spellings, "01.01" and "25.12." with a
		/// trailing dot. The type "Monthly" is not recognized and is read as None.
		/// </summary>
		const string Xml = @"<Countries>
	<Country Id='DE' DisplayName='Deutschland' CountryCode='49'>
		<Calendars>
			<Calendar Id='DE-BY' DisplayName='Bayern'>
				<Holidays>
					<Holiday Type='Fixed'><DisplayName>Neujahr</DisplayName><Date>01.01</Date></Holiday>
					<Holiday Type='Fixed'><DisplayName>1. Weihnachtstag</DisplayName><Date>25.12.</Date></Holiday>
					<Holiday Type='Flexible'><DisplayName>Karfreitag</DisplayName><Date>Easter - 2</Date></Holiday>
					<Holiday Type='SingleDay'><DisplayName>Reformationstag 2017</DisplayName><Date>31.10.2017</Date></Holiday>
					<Holiday Type='Monthly'><DisplayName>Unbekannt</DisplayName><Date>01.01</Date></Holiday>
				</Holidays>
			</Calendar>
		</Calendars>
	</Country>
</Countries>";

		CalendarManagement _management;
		IHolidays _holidays;

		/// <summary>
		/// xUnit runs this constructor before each test, so every test gets a freshly read file
		/// under the de-DE culture.
		/// </summary>
		public CalendarTests()
		{
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			string fileName = Path.GetTempFileName();
			File.WriteAllText(fileName,Xml);
			_management = new CalendarManagement();
			// A successful read returns 1 here, and a missing file returns -1.
			Assert.Equal(1,_management.ReadCalendarFile(fileName));
			_holidays = _management.Countries[0].Calendars[0].Holidays;
		}

		/// <summary>
		/// Example: DayNumber(1980,1,1) is 1 and DayNumber(1979,12,31) is 0.
		/// </summary>
		static int DayNumber(int year,int month,int day)
		{
			return (new DateTime(year,month,day) - new DateTime(1979,12,31)).Days;
		}

		[Fact]
		public void ReadsCountriesCalendarsAndHolidays()
		{
			ICountry country = _management.Countries[0];
			Assert.Equal(new object[] { 1,"DE","Deutschland",49 },new object[] { _management.Countries.Count,country.Id,country.DisplayName,country.CountryCode });
			ICalendar calendar = country.Calendars[0];
			Assert.Equal(new object[] { 1,"DE-BY","Bayern",5 },new object[] { country.Calendars.Count,calendar.Id,calendar.DisplayName,calendar.Holidays.Count });
			Assert.Equal("Karfreitag",calendar.Holidays[2].Name);
			Assert.Equal(new[] { HolidayType.Fixed,HolidayType.Fixed,HolidayType.Flexible,HolidayType.SingleDay,HolidayType.None },
				new[] { _holidays[0].Type,_holidays[1].Type,_holidays[2].Type,_holidays[3].Type,_holidays[4].Type });
		}

		[Fact]
		public void MissingFileGivesMinusOne()
		{
			Assert.Equal(-1,new CalendarManagement().ReadCalendarFile(Path.Combine(Path.GetTempPath(),"keine-datei.xml")));
		}

		[Fact]
		public void FixedDatesCountDaysSince1979()
		{
			Assert.Equal(1,_holidays[0].GetDate(1980));
			// 1980 is a leap year, so 1 January 1981 is day 366 + 1 = 367.
			Assert.Equal(367,_holidays[0].GetDate(1981));
			Assert.Equal(DayNumber(2024,12,25),_holidays[1].GetDate(2024));
		}

		[Fact]
		public void FlexibleDatesFollowGregorianAndJulianEaster()
		{
			// "Easter - 2" is two days before Easter Sunday. Easter 2024 was 31 March, which makes
			// this 29 March.
			Assert.Equal(DayNumber(2024,3,29),_holidays[2].GetDate(2024));
			// Julian Easter Sunday 1500 fell on 19 April.
			Assert.Equal(DayNumber(1500,4,17),_holidays[2].GetDate(1500));
		}

		[Fact]
		public void SingleDayHasItsDateAndNoYearlyDate()
		{
			Assert.Equal(DayNumber(2017,10,31),_holidays[3].Date);
			// A SingleDay holiday gives 0 from GetDate even for its own year, because only Date
			// holds its day.
			Assert.Equal(0,_holidays[3].GetDate(2017));
		}

		[Fact]
		public void UnknownTypeIsNone()
		{
			Assert.Equal(0,_holidays[4].GetDate(2024));
			// Assert.Throws needs exactly System.Exception, not a subclass, to be thrown by Date
			// on a None holiday.
			Assert.Throws<Exception>(() => _holidays[4].Date);
		}
	}
}

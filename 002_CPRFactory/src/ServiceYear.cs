/*
 * Lists the twelve month labels of a service year, which runs from September of the previous
 * calendar year to August of the named year. The constructor fills the list in that order, each
 * entry an upper-case enum name plus a year, so Year 2024 gives SEPTEMBER 2023 through AUGUST
 * 2024; the report rows' Mnth column is matched against these strings.
 */
using System.Collections.Generic;

namespace CPRFactory
{
    /// <summary>
    /// Numbering starts at September, the first month of a service year.
    /// </summary>
    public enum Months { SEPTEMBER = 1, OCTOBER, NOVEMBER, DECEMBER, JANUARY, FEBRUARY, MARCH, APRIL, MAY, JUNE, JULY, AUGUST }

    public class ServiceYear
    {
        public int Year;
        private List<string> _months;
        public List<string> Months => _months;

        public ServiceYear(int year)
        {
            Year = year;
            _months = new List<string>(12);
            MakeMonths();
        }

        private void MakeMonths()
        {
            var months = Months;
            {
                // Inside this class the name Months resolves to the property, so the enum must be
                // qualified with its namespace.
                months.Add(CPRFactory.Months.SEPTEMBER.ToString() + " " + (Year - 1).ToString());
                months.Add(CPRFactory.Months.OCTOBER.ToString() + " " + (Year - 1).ToString());
                months.Add(CPRFactory.Months.NOVEMBER.ToString() + " " + (Year - 1).ToString());
                months.Add(CPRFactory.Months.DECEMBER.ToString() + " " + (Year - 1).ToString());
                months.Add(CPRFactory.Months.JANUARY.ToString() + " " + Year.ToString());
                months.Add(CPRFactory.Months.FEBRUARY.ToString() + " " + Year.ToString());
                months.Add(CPRFactory.Months.MARCH.ToString() + " " + Year.ToString());
                months.Add(CPRFactory.Months.APRIL.ToString() + " " + Year.ToString());
                months.Add(CPRFactory.Months.MAY.ToString() + " " + Year.ToString());
                months.Add(CPRFactory.Months.JUNE.ToString() + " " + Year.ToString());
                months.Add(CPRFactory.Months.JULY.ToString() + " " + Year.ToString());
                months.Add(CPRFactory.Months.AUGUST.ToString() + " " + Year.ToString());
            }
        }
    }
}

namespace Attendance
{
    /// <summary>
    /// Month names by their number in the calendar year, January = 1. GetMonths names each month
    /// of a range with it.
    /// </summary>
    public enum YearMonths { January = 1, February, March, April, May, June, July, August, September, October, November, December }
}

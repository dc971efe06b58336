/*
 * Decides whether updating now is advisable and which warning to show, using a holiday calendar
 * given as an XML string. HollyDays parses the calendar into two sets of month.day keys, days off
 * and weekend days that are worked, and answers questions about single dates. WeekEndChecker
 * applies those answers to today and the next two days and adds a late-December rule.
 * GetHolyDayResource reads the calendar text for a year from resources embedded in a type's
 * assembly, in the form the constructor accepts.
 */
using Alnotor.XmlExtension;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace Alnotor.Infrastructure
{
    public class HollyDays
    {
        /// <summary>
        /// Keys hold only month and day, formatted "MM.dd", so an entry matches that day in any
        /// year.
        /// </summary>
        HashSet<string> hollyDays = new HashSet<string>();
        HashSet<string> weekendIsWork = new HashSet<string>();

        /// <summary>
        /// A listed day off always counts; Saturday or Sunday counts unless the calendar lists it
        /// as a working day, so a Saturday in weekendIsWork gives false and a Wednesday in
        /// hollyDays gives true.
        /// </summary>
        public bool IsWeekEnd(DateTime dt)
        {
            string mm_dd = dt.ToString("MM.dd");
            if (hollyDays.Contains(mm_dd))
                return true;
            var dow = dt.DayOfWeek;
            if (dow == DayOfWeek.Saturday || dow == DayOfWeek.Sunday)
            {
                if (!weekendIsWork.Contains(mm_dd))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks only the calendar; ordinary Saturdays and Sundays are not holidays here.
        /// </summary>
        public bool IsHollyDay(DateTime dt)
        {
            string mm_dd = dt.ToString("MM.dd");
            return hollyDays.Contains(mm_dd);
        }

        private void LoadCalendar(Dictionary<string, object> dict)
        {

            // Expects the nesting calendar, days, day from ParseXML, with day as a list of
            // dictionaries; another shape throws, which Init swallows, keeping whatever was added
            // before the failure.
            foreach (Dictionary<string, object> day in (List<object>)((Dictionary<string, object>)
                ((Dictionary<string, object>)dict["calendar"])
                ["days"])["day"])
            {
                string dt = (string)day["d"];
                // Type "2" marks a weekend day that is worked; every other t value counts as a day
                // off.
                if (day["t"].Equals("2"))
                {
                    weekendIsWork.Add(dt);
                }
                else
                {
                    hollyDays.Add(dt);
                }
            }
        }

        public HollyDays(string str)
        {
            Init(str);
        }

        private void Init(string str)
        {
            // An empty or null calendar leaves both sets empty, so only Saturdays and Sundays
            // count as weekends.
            if (string.IsNullOrEmpty(str)) 
                return;
            try
            {
                // The UTF-8 byte-order mark decodes to one character; a string starting with it
                // has it removed before parsing, judged by the first character alone.
                string preamble = UTF8Encoding.UTF8.GetString(UTF8Encoding.UTF8.GetPreamble());
                if (str.Length >= preamble.Length && str[0] == preamble[0])
                    str = str.Remove(0, preamble.Length);

                // Any parse or shape error is swallowed, so a bad calendar acts as a partial or
                // empty one.
                var dict = str.ParseXML();
                LoadCalendar(dict);
            }
            catch (Exception)
            {
            }
        }
    }

    public class WeekEndChecker
    {
        /// <summary>
        /// Built once in the constructor; every check uses this calendar.
        /// </summary>
        HollyDays hollyDays;

        public WeekEndChecker(string str)
        {
            hollyDays = new HollyDays(str);
        }

        public bool CanUpdate()
        {
            try
            {
                DateTime dt = DateTime.Today;
                // Новый год обновляться в Новый год не стоит.
                if (dt.Month == 12 && dt.Day >= 20)
                    return false;

                // Праздники и выходные
                var holly = hollyDays;
                // Today and tomorrow are tested as weekends, but the day after only as a holiday.
                // Example: with no calendar entries, a Thursday gives true because Saturday is two
                // days away, while a Friday gives false because of tomorrow's Saturday. Any
                // exception falls through to true.
                if (holly.IsWeekEnd( dt ) || holly.IsWeekEnd(dt.AddDays(1)) ||
                    holly.IsHollyDay(dt.AddDays(2)))
                    return false;
            }
            catch (Exception)
            {
            }
            return true;
        }

        // Сообщение в момент обновления в выходные или предвыходные.
        public string GetWarningUpdate(DateTime toDay)
        {
            // Checked in order: late December, a holiday in the next two days, a weekend tomorrow,
            // then a general weekend text, so some message is always returned.
            if (toDay.Month == 12 && toDay.Day >= 20)
                return "Скоро новый год!\r\n" +
                            "Техническая поддержка ПримерСофт не работает в новогодние праздники.\r\n" +
                            "Вполне вероятно, что и ваши собственные специалисты тоже.\r\n" +
                            "Вы точно хотите обновиться перед новогодними праздниками (со всеми вытекающими)?";

            var holly = hollyDays;
            // A holiday two days ahead wins over a weekend tomorrow, since this test comes first.
            if ( holly.IsHollyDay(toDay.AddDays(1)) ||
                holly.IsHollyDay(toDay.AddDays(2)))
                return "Впереди праздники!\r\n" +
                            "Почти наверняка техническая поддержка ПримерСофт не будет работать в праздники.\r\n" +
                            "Вполне вероятно, что и ваши собственные специалисты тоже.\r\n" +
                            "Вы точно хотите обновиться перед праздниками (со всеми вытекающими)?";

            if (holly.IsWeekEnd(toDay.AddDays(1)))
                return "Впереди выходные!\r\n" +
                            "Техническая поддержка ПримерСофт не работает по выходным.\r\n" +
                            "Вполне вероятно, что и ваши собственные специалисты тоже.\r\n" +
                            "Вы точно хотите обновиться перед выходными (со всеми вытекающими)?";

            // Reached when none of the above apply, for example on a Sunday followed by an
            // ordinary Monday.
            return "Техническая поддержка ПримерСофт не работает по выходным.\r\n" +
                            "Вполне вероятно, что и ваши собственные специалисты тоже.\r\n" +
                            "Вы точно хотите обновиться в выходные (со всеми вытекающими)?";
        }

        public string GetWarningUpdate()
        {
            return GetWarningUpdate(DateTime.Today);
        }

        private void TestGetWarningUpdate()
        {
            GetWarningUpdate(new DateTime(2018, 1, 26));
            GetWarningUpdate(new DateTime(2018, 4, 29));
            GetWarningUpdate(new DateTime(2018, 12, 20));
        }

        public static string GetHolyDayResource(Type type)
        {
            // Uses the current year, so only that year's calendar resource is looked up.
            return GetHolyDayResource(type, DateTime.Today);
        }

        public static string GetHolyDayResource(Type type, DateTime today)
        {
            try
            {
                var assembly = type.Assembly;
                // The name is the type's namespace followed by .calendar, the year number and
                // .xml, so the file must be embedded under that namespace.
                string resourceId = type.Namespace + String.Format(".calendar{0}.xml", today.Year);

                var stream = assembly.GetManifestResourceStream(resourceId);
                // No resource for that year gives null, which HollyDays treats as an empty
                // calendar.
                if (stream == null)
                    return null;
                    stream.Position = 0;
                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
            }
            // Any failure while reading also gives null.
            return null;
        }
    }
}

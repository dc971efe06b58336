/*
 * Decides whether an update should go ahead today and picks the matching warning text. It uses a
 * HollyDays object built from a calendar string, which GetHolyDayResource can load for each year
 * from the assembly's embedded resources. CanUpdate and GetWarningUpdate both treat December 20
 * onward as the New Year season and check this before consulting the calendar.
 */
using System;
using System.IO;
using System.Windows;
using System.Xml.Serialization;
using Alnotor.WarehouseTerminal.DefaultSettings;

namespace Alnotor.Infrastructure
{
    public class WeekEndChecker
    {
        HollyDays hollyDays;

        /// <summary>
        /// The string goes straight to HollyDays outside any try block, so anything HollyDays
        /// throws here leaves the constructor, unlike in CanUpdate.
        /// </summary>
        public WeekEndChecker( string calendar )
        {
            hollyDays = new HollyDays( calendar );
        }

        public bool CanUpdate()
        {
            try {
                var today = DateTime.Today;
                // From December 20 through December 31 updates are refused without consulting the
                // calendar.
                if ( today.Month == 12 && today.Day >= 20 )
                    return false;
                var hd = hollyDays;
                // Refuses when IsWeekEnd reports today or tomorrow, or when IsHollyDay reports the
                // day after tomorrow.
                return !( hd.IsWeekEnd( today ) || hd.IsWeekEnd( today.AddDays( 1 ) ) || hd.IsHollyDay( today.AddDays( 2 ) ) );
            } catch ( Exception ) {
                // nothing
            }
            // Reached only when a check throws, so a failing calendar allows the update.
            return true;
        }


        /// <summary>
        /// Checks run in priority order: New Year season, then a holiday tomorrow or the day after,
        /// then a weekend tomorrow. If none of these match, the weekend message is returned anyway.
        /// </summary>
        public string GetWarningUpdate( DateTime toDay )
        {
            if ( toDay.Month == 12 && toDay.Day >= 20 )
                return "Скоро новый год!\r\nТехническая поддержка Selrolin не работает в новогодние праздники.\r\nВполне вероятно, что и ваши собственные специалисты тоже.\r\nВы точно хотите обновиться перед новогодними праздниками (со всеми вытекающими)?";
            var hd = hollyDays;
            if ( hd.IsHollyDay( toDay.AddDays( 1 ) ) || hd.IsHollyDay( toDay.AddDays( 2 ) ) )
                return "Впереди праздники!\r\nПочти наверняка техническая поддержка Selrolin не будет работать в праздники.\r\nВполне вероятно, что и ваши собственные специалисты тоже.\r\nВы точно хотите обновиться перед праздниками (со всеми вытекающими)?";
            if ( hd.IsWeekEnd( toDay.AddDays( 1 ) ) )
                return "Впереди выходные!\r\nТехническая поддержка Selrolin не работает по выходным.\r\nВполне вероятно, что и ваши собственные специалисты тоже.\r\nВы точно хотите обновиться перед выходными (со всеми вытекающими)?";
            return "Техническая поддержка Selrolin не работает по выходным.\r\nВполне вероятно, что и ваши собственные специалисты тоже.\r\nВы точно хотите обновиться в выходные (со всеми вытекающими)?";
        }

        public string GetWarningUpdate()
        {
            return GetWarningUpdate( System.DateTime.Today );
        }

        private void TestGetWarningUpdate()
        {
            GetWarningUpdate( new System.DateTime( 2018, 1, 26 ) );     // пятница
            GetWarningUpdate( new System.DateTime( 2018, 4, 29 ) );     // Вс-Ср
            GetWarningUpdate( new System.DateTime( 2018, 12, 20 ) );     // новый год
        }

        public static string GetHolyDayResource( Type type )
        {
            return GetHolyDayResource( type, System.DateTime.Today );
        }

        public static string GetHolyDayResource( Type type, System.DateTime today )
        {
            try {
                var assembly = type.Assembly;
                var year = today.Year;
                // Builds the resource name from the type's namespace plus "calendar", the
                // four-digit year and ".xml".
                var resName = type.Namespace + string.Format( ".calendar{0}.xml", year );
                var stream = assembly.GetManifestResourceStream( resName );
                // A year with no embedded calendar gives null, as does any exception below.
                if ( stream == null )
                    return null;
                stream.Position = 0;
                using ( var reader = new System.IO.StreamReader( stream ) ) {
                    return reader.ReadToEnd();
                }
            } catch ( Exception ) {
                // nothing
            }
            return null;
        }

    }
}

/*
 * Maps time zone IDs between the Windows and IANA naming systems, and lists or checks the names
 * each system knows, by handing each call to the TimeZoneConverter package's TZConvert. The two
 * one-way converters turn a failed lookup into null. The other methods reuse them or read
 * TZConvert's lists of known IDs directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TimeZoneConverter;

namespace DORMETRO.Utilities
{
    /// <summary>
    /// Converts between Windows time zone IDs and IANA IDs with the TimeZoneConverter package
    /// </summary>
    public class TimezoneConvert : ITimezoneConvert
    {
        public string IanaToWindows(string ianaTimezone)
        {
            // TryIanaToWindows reports an unknown name through its result, so an unknown or
            // unmapped IANA name gives null instead of an exception.
            return TZConvert.TryIanaToWindows(ianaTimezone, out var windowsTimezone) ? windowsTimezone : null;
        }

        /// <summary>
        /// The territory code "001" is the world region in CLDR mapping data, so by default the
        /// Windows ID maps to its general IANA zone rather than a country's.
        /// </summary>
        public string WindowsToIana(string windowsTimezone, string territoryCode = "001")
        {
            return TZConvert.TryWindowsToIana(windowsTimezone, territoryCode, out var ianaTimezone) ? ianaTimezone : null;
        }

        public IEnumerable<string> WindowsToIanas(string windowsTimezone)
        {
            // Scans every known IANA name and converts each back to Windows, which costs one
            // lookup per name on each call; ToArray gives the result a fixed snapshot.
            return TZConvert.KnownIanaTimeZoneNames.Where(iana => IanaToWindows(iana) == windowsTimezone).ToArray();
        }

        public bool IsValidWindowsTimezoneName(string windowsTimezone, string territoryCode = "001")
        {
            return WindowsToIana(windowsTimezone, territoryCode) != null;
        }

        public IEnumerable<string> GetWindowsTimeZoneNames()
        {
            return TZConvert.KnownWindowsTimeZoneIds;
        }

        public bool IsValidIanaTimezoneName(string ianaTimezone)
        {
            return TZConvert.KnownIanaTimeZoneNames.Contains(ianaTimezone);
        }

        public IEnumerable<string> GetIanaTimeZoneNames()
        {
            return TZConvert.KnownIanaTimeZoneNames;
        }

        public TimeZoneInfo GetTimeZoneInfo(string windowsOrIanaTimeZoneId)
        {
            // Unlike the converters above, this does not turn an unknown ID into null.
            return TZConvert.GetTimeZoneInfo(windowsOrIanaTimeZoneId);
        }
    }
}

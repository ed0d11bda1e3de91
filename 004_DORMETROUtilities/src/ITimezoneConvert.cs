using System;
using System.Collections.Generic;

namespace DORMETRO.Utilities
{
    /// <summary>
    /// Provides methods to convert Windows time zone IDs to IANA IDs
    /// </summary>
    public interface ITimezoneConvert
    {
        /// <summary>
        /// Converts an IANA time zone to the equivalent in the mapping
        /// </summary>
        /// <remarks>
        /// Note that if multiple Windows time zone IDs map to the same IANA ID, only one of them will be returned.
        /// </remarks>
        /// <param name="ianaTimezone">An IANA time zone ID</param>
        /// <returns>The Windows-based time zone ID if found, otherwise null</returns>
        string IanaToWindows(string ianaTimezone);

        /// <summary>
        /// Get the IANA timezone based upon the Windows timezone
        /// </summary>
        /// <param name="windowsTimezone">The Windows time zone ID</param>
        /// <param name="territoryCode">Default: 001; 001 returns the preferred name in many cases, however 011 returns something different geographically</param>
        /// <returns>The Windows time zone's IANA equivalent, if found, otherwise null</returns>
        string WindowsToIana(string windowsTimezone, string territoryCode = "001");

        /// <summary>
        /// Get the IANA timezones based upon the Windows timezone
        /// </summary>
        /// <param name="windowsTimezone">The Windows time zone ID</param>
        /// <returns>All available IANA time zones that match as a string array</returns>
        IEnumerable<string> WindowsToIanas(string windowsTimezone);
        
        /// <summary>
        /// Confirm whether a given string represents a supported Windows timezone name
        /// </summary>
        /// <param name="windowsTimezone">the string to check</param>
        /// <param name="territoryCode">the country code to use (often not needed)</param>
        /// <returns>True if the string is a valid Windows timezone name, or false otherwise</returns>
        bool IsValidWindowsTimezoneName(string windowsTimezone, string territoryCode = "001");

        /// <summary>
        /// Retrieves all supported Windows time zone names
        /// </summary>
        /// <returns>Array of time zone names</returns>
        IEnumerable<string> GetWindowsTimeZoneNames();

        /// <summary>
        /// Confirm whether a given string represents a supported IANA timezone name
        /// </summary>
        /// <param name="ianaTimezone">the string to check</param>
        /// <returns>True if the string is a valid IANA timezone name, or false otherwise</returns>
        bool IsValidIanaTimezoneName(string ianaTimezone);

        /// <summary>
        /// Retrieves all supported IANA time zone names
        /// </summary>
        /// <returns>Array of time zone names</returns>
        IEnumerable<string> GetIanaTimeZoneNames();

        /// <summary>
        /// Gets a TimeZoneInfo reference for either a supported/valid Windows or IANA time zone
        /// </summary>
        /// <param name="windowsOrIanaTimeZoneId">A Windows or IANA timezone ID</param>
        /// <returns>A reference to a TimeZoneInfo instance representing the corresponding time zone</returns>
        TimeZoneInfo GetTimeZoneInfo(string windowsOrIanaTimeZoneId);
    }
}

using System;

namespace DORMETRO.Utilities.Timezones
{
    /// <summary>
    /// The DORMETRO version of Microsoft's DateTimeOffset class.
    /// </summary>
    /// <remarks>This class differs from DateTimeOffset because the class itself holds the time zone reference.</remarks>
    public interface IZoneDateTime
    {
        /// <summary>
        /// Gets or sets the time zone information.
        /// </summary>
        TimeZoneInfo TimeZone { get; set; }

        /// <summary>
        /// Gets or sets the UTC date and time.
        /// </summary>
        DateTime UtcDateTime { get; set; }

        /// <summary>
        /// Gets or sets the name of the time zone.
        /// </summary>
        string TimeZoneName { get; set; }

        /// <summary>
        /// Gets or sets the local date time for the user's configured preference frrom the UTC date and time.
        /// </summary>
        DateTime LocalDateTime { get; set; }
    }
}

using System;

namespace DORMETRO.Utilities.Timezones
{
    /// <summary>
    /// The DORMETRO version of Microsoft's DateTimeOffset class.
    /// </summary>
    /// <remarks>
    /// This class differs from DateTimeOffset because the class itself holds the time zone reference.
    /// The time is held as UTC; the parameterless constructor defaults the time zone to UTC.
    /// </remarks>
    public class ZoneDateTime : IZoneDateTime
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZoneDateTime"/> class with a TimeZone of UTC.
        /// </summary>
        public ZoneDateTime()
        {
            // Defaults to the current instant, shown in UTC.
            this.TimeZone = TimeZoneInfo.Utc;
            this.UtcDateTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZoneDateTime"/> class with a specific TimeZone reference and current server time as UTC.
        /// </summary>
        /// <param name="localTimeZone">The time zone wanted.</param>
        // ReSharper disable once InconsistentNaming
        public ZoneDateTime(TimeZoneInfo localTimeZone)
        {
            // The zone is not checked. A null zone makes TimeZoneName and LocalDateTime throw
            // later.
            this.TimeZone = localTimeZone;
            this.UtcDateTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZoneDateTime"/> class with a UTC DateTime reference and time zone of UTC.
        /// </summary>
        /// <param name="utcDateTime">The UTC DateTime.</param>
        // ReSharper disable once InconsistentNaming
        public ZoneDateTime(DateTime utcDateTime)
        {
            // The value is stored without changing its Kind. If its Kind is Local, reading
            // LocalDateTime later throws ArgumentException.
            this.TimeZone = TimeZoneInfo.Utc;
            this.UtcDateTime = utcDateTime;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZoneDateTime"/> class with an explicit time zone and local DateTime.
        /// </summary>
        /// <param name="localTimeZone">The local time zone.</param>
        /// <param name="localDateTime">The local DateTime.</param>
        // ReSharper disable once InconsistentNaming
        public ZoneDateTime(TimeZoneInfo localTimeZone, DateTime localDateTime)
        {
            // The Kind is forced to Unspecified so ConvertTimeToUtc reads the clock value as wall
            // time in localTimeZone, instead of throwing when Local or Utc disagrees with the
            // zone. For example, 09:00 in a zone at a fixed UTC+2 gives 07:00 UTC. A time skipped
            // by a DST change throws ArgumentException, and an ambiguous time is taken as standard
            // time.
            var localDateTimeSpecified = DateTime.SpecifyKind(localDateTime, DateTimeKind.Unspecified);
            this.TimeZone = localTimeZone;
            this.UtcDateTime = TimeZoneInfo.ConvertTimeToUtc(localDateTimeSpecified, this.TimeZone);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZoneDateTime"/> class with an explicit time zone and local DateTime.
        /// </summary>
        /// <param name="localTimeZoneName">The local time zone name.</param>
        /// <param name="localDateTime">The local DateTime.</param>
        // ReSharper disable once InconsistentNaming
        public ZoneDateTime(string localTimeZoneName, DateTime localDateTime)
        {
            var localDateTimeSpecified = DateTime.SpecifyKind(localDateTime, DateTimeKind.Unspecified);
            // An unknown id throws TimeZoneNotFoundException. Which ids exist depends on the
            // operating system's zone data.
            this.TimeZone = TimeZoneInfo.FindSystemTimeZoneById(localTimeZoneName);
            this.UtcDateTime = TimeZoneInfo.ConvertTimeToUtc(localDateTimeSpecified, this.TimeZone);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZoneDateTime"/> class with an existing ZoneDateTime instance.
        /// </summary>
        /// <param name="zoneDateTime">The ZoneDateTime instance.</param>
        public ZoneDateTime(IZoneDateTime zoneDateTime)
        {
            // Both instances share the same TimeZoneInfo object. A null argument throws
            // NullReferenceException.
            this.TimeZone = zoneDateTime.TimeZone;
            this.UtcDateTime = zoneDateTime.UtcDateTime;
        }

        /// <summary>
        /// A subtraction operator between two <see cref="ZoneDateTime"/> objects.
        /// </summary>
        /// <exception cref="ArgumentNullException">The minus operator does not accept a null object.</exception>
        /// <param name="zoneDateTime1">The first object.<br/>This parameter is not nullable.</param>
        /// <param name="zoneDateTime2">The second object.<br />This parameter is not nullable.</param>
        /// <returns>A <see cref="TimeSpan"/> object.</returns>
        /// <remarks>The <see cref="TimeSpan"/> is calculated using the UTC time.</remarks>
        public static TimeSpan operator - (ZoneDateTime zoneDateTime1, ZoneDateTime zoneDateTime2)
        {
            // There is no == overload, so these are plain reference checks and cannot recurse into
            // the operator.
            if (zoneDateTime1 == null)
            {
                throw new ArgumentNullException("zoneDateTime1");
            }

            if (zoneDateTime2 == null)
            {
                throw new ArgumentNullException("zoneDateTime2");
            }

            // The difference is taken in UTC, so offset and DST differences between the two zones
            // do not affect it. For example, 12:00 UTC minus 10:00 UTC is 2 hours whatever zones
            // the operands have.
            return zoneDateTime1.UtcDateTime - zoneDateTime2.UtcDateTime;
        }

        /// <summary>
        /// An addition operator between a <see cref="ZoneDateTime"/> and a <see cref="TimeSpan"/> object.
        /// </summary>
        /// <param name="zoneDateTime">The <see cref="ZoneDateTime"/> object.</param>
        /// <param name="timeSpan">The <see cref="TimeSpan"/> object.</param>
        /// <returns>A <see cref="ZoneDateTime"/> object with UTC time value.</returns>
        public static ZoneDateTime operator + (ZoneDateTime zoneDateTime, TimeSpan timeSpan)
        {
            if (zoneDateTime == null)
            {
                throw new ArgumentNullException("zoneDateTime");
            }

            // The operand is copied so it stays unchanged, and the result keeps the operand's
            // zone. Adding 24 hours across a DST change moves the local clock by 23 or 25 hours.
            var newZoneDateTime = new ZoneDateTime(zoneDateTime);
            // Overflowing DateTime.MaxValue throws ArgumentOutOfRangeException.
            newZoneDateTime.UtcDateTime = newZoneDateTime.UtcDateTime + timeSpan;

            return newZoneDateTime;
        }

        /// <summary>
        /// Gets or sets the time zone information.
        /// </summary>
        public TimeZoneInfo TimeZone { get; set; }

        /// <summary>
        /// Gets or sets the UTC date and time.
        /// </summary>
        public DateTime UtcDateTime { get; set; }

        /// <summary>
        /// Gets or sets the name of the time zone.
        /// </summary>
        public string TimeZoneName
        {
            get
            {
                return this.TimeZone.Id;
            }

            set
            {
                // Only the zone changes, and UtcDateTime is kept. The same instant therefore shows
                // a different LocalDateTime.
                this.TimeZone = TimeZoneInfo.FindSystemTimeZoneById(value);
            }
        }

        /// <summary>
        /// Gets or sets the local date time for the user's configured preference frrom the UTC date and time.
        /// </summary>
        public DateTime LocalDateTime
        {
            get
            {
                // This is computed on every read from UtcDateTime and the current zone.
                return TimeZoneInfo.ConvertTimeFromUtc(this.UtcDateTime, this.TimeZone);
            }

            set
            {
                // The value is read as wall time in the current zone. Set TimeZone or TimeZoneName
                // before LocalDateTime, or the stored UTC value will be wrong.
                this.UtcDateTime = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), this.TimeZone);
            }
        }

        /// <summary>
        /// Returns the current UTC time.
        /// </summary>
        /// <returns>A <see cref="ZoneDateTime"/> object with the UTC time zone.</returns>
        [Obsolete("This method is redundant and should be replaced with 'new ZoneDateTime()'.")]
        public static ZoneDateTime UtcNow()
        {
            return new ZoneDateTime();
        }

        /// <summary>
        /// Returns the current time with a specific time zone.
        /// </summary>
        /// <param name="localTimeZone">The time zone wanted.</param>
        /// <returns>A <see cref="ZoneDateTime"/> object.</returns>
        // ReSharper disable once InconsistentNaming
        [Obsolete("This method is redundant and should be replaced with 'new ZoneDateTime(localTimeZone)'.")]
        public static ZoneDateTime ZoneNow(TimeZoneInfo localTimeZone)
        {
            return new ZoneDateTime(localTimeZone);
        }

        /// <summary>
        /// Gets the local display DateTime of a given ZoneDateTime for a given local TimeZoneInfo.
        /// </summary>
        /// <param name="localTimeZone">The local time zone.</param>
        /// <remarks>This was replaced with the LocalDateTime property, but it can be used to convert an instance to a specific IANA instance.</remarks>
        /// <returns>The local display DateTime.</returns>
        // ReSharper disable once InconsistentNaming
        [Obsolete("This method is redundant and should be replaced with the LocalDateTime property.")]
        public DateTime GetLocalDateTime(TimeZoneInfo localTimeZone)
        {
            // Uses the given zone instead of the stored one, and the stored zone is left
            // unchanged.
            return TimeZoneInfo.ConvertTimeFromUtc(this.UtcDateTime, localTimeZone);
        }

        /// <summary>
        /// Gets the time zone difference between two DateTime values based off of the UTC time.
        /// </summary>
        /// <param name="otherZoneDateTime">The other zone's DateTime.</param>
        /// <remarks>This is updated to be the equivalent of the Microsoft "-" operator.</remarks>
        /// <returns>A TimeSpan object indicating the difference between 'this' and the otherZoneDateTime.</returns>
        [Obsolete("This method is redundant and should be replaced with the - operator.")]
        public TimeSpan GetZoneDateTimeDifference(ZoneDateTime otherZoneDateTime)
        {
            // Same result as the - operator, but a null argument throws NullReferenceException
            // instead of ArgumentNullException.
            return this.UtcDateTime - otherZoneDateTime.UtcDateTime;
        }
    }
}

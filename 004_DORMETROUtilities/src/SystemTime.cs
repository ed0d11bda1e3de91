using System;

namespace DORMETRO.Utilities
{
    /// <summary>
    /// The clock that time-dependent code reads, so a test can set it.
    /// </summary>
    public static class SystemTime
    {
        public static Func<DateTime> UtcNow = () => DateTime.UtcNow;
    }
}

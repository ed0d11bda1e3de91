using System.Linq;
using DORMETRO.QSB4WindowsDesktop.Logging;

namespace DORMETRO.QSB4WindowsDesktop.Reporting
{
    /// <summary>
    /// No reporting server is known, so each event is written to the program's log until
    /// StopSending.
    /// </summary>
    public class ReportingService
    {
        private readonly Log _log = Log.ForSource("Reporting");
        private bool _stopped;

        public static ReportingService Current { get; } = new ReportingService();

        public void Enqueue(ReportingEvent reportingEvent)
        {
            if (_stopped)
            {
                return;
            }

            var properties = string.Join(", ", reportingEvent.Properties.Select(property => $"{property.Key}={property.Value}"));
            _log.LogInfo($"Event {reportingEvent.Name}: {properties}");
        }

        public void StopSending()
        {
            _stopped = true;
        }
    }
}

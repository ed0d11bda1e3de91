/*
 * Builds reporting events as a name plus a property dictionary. Each factory method names its
 * event after itself with nameof and puts the shared device ID first, so every event can be tied
 * to one machine. ReportingService later writes each property with its ToString form.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace DORMETRO.QSB4WindowsDesktop.Reporting
{
    /// <summary>
    /// One reported event: its name and its properties.
    /// </summary>
    public class ReportingEvent
    {
        public ReportingEvent(string name, IReadOnlyDictionary<string, object> properties)
        {
            Name = name;
            // The dictionary is kept as given, not copied.
            Properties = properties;
        }

        public string Name { get; }

        public IReadOnlyDictionary<string, object> Properties { get; }
    }

    public static class CommonEvents
    {
        /// <summary>
        /// The Windows installation's machine GUID, else the machine name.
        /// </summary>
        public static string DeviceId { get; } =
            Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string ?? Environment.MachineName;

        public static ReportingEvent DisplayAffinityChanged(uint affinity)
        {
            // The event name is the text "DisplayAffinityChanged", and the affinity is stored as
            // the uint it was given.
            return new ReportingEvent(nameof(DisplayAffinityChanged), new Dictionary<string, object>
            {
                ["deviceId"] = DeviceId,
                ["affinity"] = affinity
            });
        }

        public static ReportingEvent NavigatedToUrl(string url, int windowId, object details)
        {
            // Details may be any object; when the event is logged it appears through its ToString
            // form.
            return new ReportingEvent(nameof(NavigatedToUrl), new Dictionary<string, object>
            {
                ["deviceId"] = DeviceId,
                ["url"] = url,
                ["windowId"] = windowId,
                ["details"] = details
            });
        }
    }
}

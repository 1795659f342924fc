/*
 * Writes to the Windows event log through System.Diagnostics.EventLog and turns every failure into
 * a warning in SysLog instead of an exception. SourceExists reports false when the check itself
 * fails, so callers then try to create the source. CreateEventSource passes a null log name, which
 * EventLog treats as the Application log.
 */
namespace DorbeVex.SAgent.SystemLogging
{
    using System;
    using System.Diagnostics;

    public class SystemEntryWriter :ISystemEntryWriter
    {
        public void WriteEntry(string source, string message, EventLogEntryType type, SystemEventId eventId)
        {
            try
            {
                EventLog.WriteEntry(source, message, type, (int) eventId);
            }
            catch (Exception ex)
            {
                SysLog.Warn(ex, "Can not write to event log. Entry type: '{0}', id: '{1}', source '{2}', message: '{3}'.", type, eventId, source, message);
            }
        }

        public bool SourceExists(string source)
        {
            try
            {
                return EventLog.SourceExists(source);
            }
            catch (Exception ex)
            {
                SysLog.Warn(ex);
            }
            return false;
        }

        public void CreateEventSource(string source)
        {
            try
            {
                EventLog.CreateEventSource(source, null);
            }
            catch (Exception ex)
            {
                SysLog.Warn(ex, "Can not create event source");
            }
        }
    }
}

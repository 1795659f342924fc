/*
 * Writes typed entries with event ids to the system event log, and checks for and creates event
 * sources.
 */
using System.Diagnostics;

namespace DorbeVex.SAgent.SystemLogging
{
    public interface ISystemEntryWriter
    {
        void WriteEntry(string source, string message, EventLogEntryType type, SystemEventId eventId);

        bool SourceExists(string source);

        void CreateEventSource(string source);
    }
}

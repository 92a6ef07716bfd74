namespace Brimerel.Xcalibur.Service.Contracts.Auditing
{
    /// <summary>
    /// The host's audit trail.
    /// </summary>
    public interface IAuditTrailManager
    {
        /// <summary>
        /// Writes an event record to the audit trail and commits it.
        /// </summary>
        void LogEventRecordAndCommit(string message, string comment, string error);
    }
}

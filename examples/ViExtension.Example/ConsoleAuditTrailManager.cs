// Stands in for the Xcalibur service's own audit trail: writes each record to the console.
using System;
using Brimerel.Xcalibur.Service.Contracts.Auditing;

namespace ViExtension.Example
{
    public class ConsoleAuditTrailManager : IAuditTrailManager
    {
        public void LogEventRecordAndCommit(string message, string comment, string error)
        {
            Console.WriteLine($"Audit trail: {message} {comment} {error}".TrimEnd());
        }
    }
}

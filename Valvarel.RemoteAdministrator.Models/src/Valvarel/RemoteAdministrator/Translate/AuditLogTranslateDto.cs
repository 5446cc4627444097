/*
 * Holds one audit log entry's domain, severity, action type and text, all set by the constructor,
 * and the properties stay publicly settable afterwards.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Translate
{
    public class AuditLogTranslateDto
    {

        /// <summary>
        /// The parameter order differs from the property order: domain, severity, action type, then
        /// text.
        /// </summary>
        public AuditLogTranslateDto(AuditLogDomain domain, AuditLogSeverity severity, AuditLogActionType actionType, string text)
        {
            AuditLogActionType = actionType;
            AuditLogDomain = domain;
            AuditLogSeverity = severity;
            Text = text;
        }

        public AuditLogDomain AuditLogDomain { get; set; }
        public AuditLogSeverity AuditLogSeverity { get; set; }
        public AuditLogActionType AuditLogActionType { get; set; }
        public string Text { get; set; }
    }
}

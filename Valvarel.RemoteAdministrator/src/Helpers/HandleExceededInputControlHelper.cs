/*
 * Turns model-binding validation failures into a warning audit record and a 400 response.
 * HandleAsync flattens every key that has errors into one text, marks the given audit entry as an
 * unacceptable-input warning in the IoT management domain, writes it through the database context
 * and returns a fixed BadRequest body.
 */
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class HandleExceededInputControlHelper
    {
        private readonly ValvarelDbContext _context;

        public HandleExceededInputControlHelper(ValvarelDbContext context)
        {
            _context = context;
        }

        public async Task<IActionResult> HandleAsync(ModelStateDictionary modelState, AuditLog auditLog, User? currentUser = null)
        {
            var errorMessages = new List<string>();

            // Each key with errors becomes "key: e1; e2", and the keys are joined with ", ". For
            // example, "Name" with "too long" and "required" gives "Name: too long; required".
            // Keys without errors are skipped, so a state with no errors yields empty Details.
            foreach (var pair in modelState)
            {
                if (pair.Value.Errors.Count > 0)
                {
                    var errors = string.Join("; ", pair.Value.Errors.Select(e => e.ErrorMessage));
                    errorMessages.Add($"{pair.Key}: {errors}");
                }
            }

            var combinedMessage = string.Join(", ", errorMessages);
            // The caller's auditLog object is changed in place; fields not set here keep the
            // caller's values.
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            auditLog.AuditLogActionType = AuditLogActionType.UnacceptableInputFormat;
            auditLog.AuditLogDomain = AuditLogDomain.IoTManagement;
            auditLog.Details = combinedMessage;

            if (currentUser != null)
            {
                await _context.CreateAuditLogAsync(auditLog, currentUser);
            }
            else
            {
                await _context.CreateAuditLogAsync(auditLog, null);
            }

            return new BadRequestObjectResult("UnacceptableInputFormat");
        }
    }
}

/*
 * Adds one uploaded file to a group's file whitelist, and deletes whitelist entries by hash and
 * group. Upload parses the group id, has FileUploadService hash the file and encode it as Base64,
 * and stores a FileWhitelistEntry; failures come back as a list of per-file errors. DeleteFile
 * checks the user's permissions and admin status first, then finds the entry, applies a group
 * access check for vendors and removes the entry. Both endpoints share one database context, which
 * is also handed to each FileUploadService they create.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Models.RequestModels;
using Valvarel.RemoteAdministrator.Services.FileWhitelist;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers;

/// <summary>
/// Controller for managing file whitelist operations.
/// </summary>
[Authorize]
[Route("api/files/whitelist")]
[ApiExplorerSettings(IgnoreApi = true)]
[EnableRateLimiting("default")]
public class FileWhitelistController : Controller
{
    private readonly ValvarelDbContext _context;

    /// <summary>
    /// Initializes a new instance of the <see cref="FileWhitelistController"/> class.
    /// </summary>
    /// <param name="context">The database context.</param>
    public FileWhitelistController(ValvarelDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Deprecated: Upload file endpoint
    /// </summary>
    /// <remarks>
    /// This endpoint is deprecated and will be removed in a future release.
    /// Please use the new endpoint instead.
    /// </remarks>
    [HttpPost("upload")]
    [ProducesResponseType(typeof(FileUploadResponseDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(string), StatusCodes.Status400BadRequest)]
    [Obsolete("This endpoint is deprecated and will be removed in a future release. Use the new endpoint instead.")]
    public async Task<ActionResult<FileUploadResponseDto>> Upload(
        IFormFile file,
        [FromForm] string groupId,
        [FromForm] string comment)
    {
        // Null when the connection has no remote address; it is stored on the entry as-is.
        var sourceIp = HttpContext.Connection.RemoteIpAddress?.ToString();
        // These headers go on before any return, so success and error responses both carry the
        // deprecation markers.
        Response.Headers.Append("Deprecation", "true");
        Response.Headers.Append("Sunset", "Thu, 17 Jul 2025 00:00:00 GMT");
        Response.Headers.Append("Link", "</api/FileWhitelist/upload>; rel=\"alternate\"");

        // Starts out as an error response and is sent only on the failure path, after Message and
        // Errors are overwritten; success builds a new object.
        var response = new FileUploadResponseDto
        {
            IsError = true,
            Message = "This endpoint is deprecated. Please use the new endpoint instead.",
            Errors = new List<FileUploadErrorDto>()
        };

        // For backward compatibility, just handle single file
        var errors = await ValidateAndProcessFile(file, groupId, comment, sourceIp);
        // ValidateAndProcessFile stops at the first failure, so this list holds at most one error.
        if (errors.Any())
        {
            response.Message = "Upload failed";
            response.Errors = errors;
            return BadRequest(response);
        }

        return Ok(new FileUploadResponseDto
        {
            IsError = false,
            Message = $"File {file.FileName} has been added to whitelist",
            Errors = new List<FileUploadErrorDto>()
        });
    }

    /// <summary>
    /// Deletes a file from the whitelist.
    /// </summary>
    /// <param name="hash">The file hash.</param>
    /// <param name="groupId">The group ID.</param>
    /// <returns>The action result.</returns>
    [HttpDelete("file/{hash}/group/{groupId}")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(string), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(string), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(string), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> DeleteFile(string hash, string groupId)
    {
        try
        {
            // Everything runs inside the try, so any exception from the user, permission or lookup
            // calls is logged and becomes a generic 400.
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.SettingsVendors, 0, null);
            var userAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

            // A non-empty Message from CheckUserAdmin means the caller is refused; it is passed
            // back verbatim.
            if (!string.IsNullOrEmpty(userAdminResponse.Message))
                return BadRequest(userAdminResponse.Message);

            // The group id is parsed only after the permission checks, so a refused caller gets
            // the admin message, not a format error.
            if (!Guid.TryParse(groupId, out var groupGuid))
                return BadRequest("Invalid group ID format");

            // Both hash and group must match, so the same hash whitelisted in another group stays
            // in place.
            var file = await _context.FileWhitelistEntries
                .FirstOrDefaultAsync(f => f.Hash == hash && f.GroupId == groupGuid);

            if (file == null)
                return NotFound();

            // Permission check for vendors
            if (userAdminResponse.IsSolidActionProvider)
            {
                // The vendor's allowed groups come from user.PermittedGroups; the helper's return
                // value is not read here.
                var groupIds = user.PermittedGroups.Select(v => v.GroupId).ToList();
                UserHelper.CheckVendorGroupsAccess(_context, groupIds, [groupGuid]);
            }

            // Nothing is deleted until SaveChangesAsync commits the removal.
            _context.FileWhitelistEntries.Remove(file);
            await _context.SaveChangesAsync();

            return Ok();
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while the client only sees a fixed message.
            ApiLogger.LogError(ex.Message, ex);
            return BadRequest("An error occurred while deleting the file from whitelist");
        }
    }

    /// <summary>
    /// Validates and processes a file upload.
    /// </summary>
    /// <param name="file">The file to upload.</param>
    /// <param name="groupId">The group ID.</param>
    /// <param name="comment">The file comment.</param>
    /// <param name="sourceIp">The source IP address.</param>
    /// <returns>The upload errors, if any.</returns>
    private async Task<List<FileUploadErrorDto>> ValidateAndProcessFile(
        IFormFile file,
        string? groupId,
        string comment,
        string? sourceIp)
    {
        var errors = new List<FileUploadErrorDto>();
        // A new service is created on each call and shares the controller's context.
        var uploadService = new FileUploadService(_context);

        // Guid.TryParse returns false for null or empty input, so a missing groupId also ends
        // here.
        if (!Guid.TryParse(groupId, out var groupGuid))
        {
            errors.Add(new FileUploadErrorDto
            {
                FileName = file.FileName,
                Error = "Invalid group ID format"
            });
            return errors;
        }

        // The result is a hash and a Base64 string; if either is null or empty, the file counts as
        // failed.
        var (hash, base64String) = await uploadService.ProcessFileAndGenerateHash(file, null);

        if (string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(base64String))
        {
            errors.Add(new FileUploadErrorDto
            {
                FileName = file.FileName,
                Error = "File processing error"
            });
            return errors;
        }

        // CreationDate uses local server time, not UTC.
        var entry = new FileWhitelistEntry
        {
            Hash = hash,
            GroupId = groupGuid,
            Comment = comment,
            CreationDate = DateTime.Now,
            SourceIp = sourceIp,
            Filename = file.FileName
        };

        // A false return from AddFileToWhitelist becomes a "File upload error" entry; true leaves
        // the list empty.
        var fileUploaded = await uploadService.AddFileToWhitelist(entry, base64String);
        if (!fileUploaded)
        {
            errors.Add(new FileUploadErrorDto
            {
                FileName = file.FileName,
                Error = "File upload error"
            });
        }

        return errors;
    }
}

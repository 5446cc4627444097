/*
 * Serves device log data over HTTP: it deletes a file-integrity record, lists agent antivirus
 * database versions and returns a device's internet-activity log. Each action first loads the
 * authenticated user and calls the devices page permission check. The delete and version-list
 * actions also run the admin check and return 400 with its message whenever that message is
 * non-empty.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Core.Managed;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class DevicesController : Controller
    {
        #region [- Actions -]

        [HttpDelete("{id}/removeFileIntegrityLog")]
        public async Task<IActionResult> RemoveFileIntegrityLog(Guid id)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Devices, PageId.Devices);
            var checkAdminResult = await UserHelper.CheckUserAdmin(_context, user.Id);

            // Any non-empty message counts as a failed admin check.
            if (!string.IsNullOrEmpty(checkAdminResult.Message))
            {
                return BadRequest(checkAdminResult.Message);
            }

            // An unknown id is not an error: the save still runs and the action returns 200, so
            // repeating a delete also succeeds.
            var data = _context.FileIntegrities.FirstOrDefault(x => x.Id == id);
            if (data is not null)
            {
                _context.FileIntegrities.Remove(data);
            }

            await _context.SaveChangesAsync();

            return Ok();
        }

        [HttpGet("getAllFilterVersion")]
        public async Task<IActionResult> GetAllFilterVersion()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Devices, PageId.Devices);
            var checkAdminResult = await UserHelper.CheckUserAdmin(_context, user.Id);

            if (!string.IsNullOrEmpty(checkAdminResult.Message))
            {
                return BadRequest(checkAdminResult.Message);
            }

            // Nulls are dropped before Distinct, so agents with versions "A", "A", null and "B"
            // yield ["A", "B"].
            var data = await _context.Agents.AsNoTracking().Where(x => x.AntivirusDatabaseVersion != null).Select(x => x.AntivirusDatabaseVersion).Distinct().ToArrayAsync();
            return Ok(data);
        }

        [HttpGet("{deviceId}/activities")]
        public async Task<IActionResult> GetInternetActivityLogs(Guid deviceId)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Devices, PageId.Devices);

            // The device is looked up first so that an unknown deviceId gives 404 instead of an
            // empty log list.
            var data = await _context.Devices.AsNoTracking().FirstOrDefaultAsync(x => x.Id == deviceId);
            if (data == null)
            {
                return NotFound();
            }

            // The query is not run here; ProjectTo maps to the DTO inside the database query, with
            // the newest entries first, before DataTableQuery executes it.
            var result = _context.InternetActivityLogs.AsNoTracking().Where(x => x.DeviceId == deviceId).OrderByDescending(x => x.CreationTime).ProjectTo<InternetActivityLogDto>(_mapper.ConfigurationProvider);
            var response = await DataTableQuery.ExecuteAsync(this, result, x => x);

            return Ok(response);
        }

        #endregion
    }
}

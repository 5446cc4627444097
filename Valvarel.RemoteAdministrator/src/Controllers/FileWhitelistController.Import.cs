/*
 * Imports a JSON array of file items as file whitelist entries, each linked to the chosen devices
 * and groups. Every exit writes the audit record: invalid model state, empty text, null JSON, a
 * thrown exception, a non-admin with no groups, or no new entry each log a warning or error before
 * an error result, while success logs Information with the file name. Permission checks run before
 * any data is written. New entries and their device and group links are staged on one context and
 * committed by a single SaveChangesAsync.
 */
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Valvarel.RemoteAdministrator.Extensions;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Authorization;

namespace Valvarel.RemoteAdministrator.Controllers
{
	public partial class FileWhitelistController : Controller
	{
		[HttpPost("import")]
		public async Task<IActionResult> Import([FromBody] ImportTextDto importValue)
		{
			var ioCListItemDtos = new List<FileItemDto>();
			// Built first so that each early return can log the same action, address and domain;
			// only the severity, and on success the details, differ.
			var auditLog = new AuditLog
			{
				AuditLogActionType = AuditLogActionType.Import,
				HostAddress = this.GetRemoteIpAddressInt(),
				AuditLogDomain = AuditLogDomain.WhiteList
			};
			var user = await this.FindAuthenticatedUserAsync(_context);
			if (!ModelState.IsValid)
			{
				return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
			}
			UserHelper.CheckUserPermission(_context, user, PageId.FileWhitelist, PageId.Undefined, auditLog);

			if(string.IsNullOrEmpty(importValue.FileText))
			{
				auditLog.AuditLogSeverity = AuditLogSeverity.Error;
				await _context.CreateAuditLogAsync(auditLog, user);
				return BadRequest();
			}
			try
			{
				// A JSON literal null deserializes to null rather than throwing, hence the check
				// below; malformed JSON throws and ends in the catch block.
				var ioCListDtos = JsonConvert.DeserializeObject<List<FileItemDto>>(importValue.FileText);
				if (ioCListDtos == null)
				{
					auditLog.AuditLogSeverity = AuditLogSeverity.Error;
					await _context.CreateAuditLogAsync(auditLog, user);
					return BadRequest();
				}

				var userPermissionResult = await UserHelper.CheckUserAdmin(_context, user.Id);

				// A non-admin who selected neither groups nor devices is scoped to all of their
				// permitted groups; with no permitted groups the import is refused and logged as a
				// Warning.
				if (userPermissionResult.IsAdmin == false && !importValue.SelectedGroups.Any() && !importValue.SelectedDevices.Any())
				{
					if (user.PermittedGroups.Count() == 0)
					{
						auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
						await _context.CreateAuditLogAsync(auditLog, user);
						return BadRequest();
					}
					else
						importValue.SelectedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();
				}

				// Both checks run after the fallback above, so an automatically filled group list
				// is checked as well.
				await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, importValue.SelectedDevices, null, true, userPermissionResult);
				await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, importValue.SelectedGroups, null, false, userPermissionResult);

				//Save Data.
				var fileWhitelistList = new List<FileWhitelistEntry>();
				// The whole IoCList table is loaded once and searched in memory for each candidate
				// row.
				var ioCListItems = await _context.IoCList.ToListAsync();

				// Distinct compares the anonymous objects by all three values, so rows repeating
				// the same size, fingerprint and description collapse into one.
				var fingerprints =
					ioCListDtos.Select(prop => new { prop.Size, prop.Fingerprint, prop.Description }).Distinct();
				foreach (var value in fingerprints) 
				{
					var existsValue =
						ioCListItems.Any(x => x.Fingerprint == value.Fingerprint && x.Size == value.Size);
					// A fingerprint must be exactly 32 hexadecimal characters; one of 31
					// characters, or one containing a 'g', is rejected.
					bool isFingerprintValid = !string.IsNullOrEmpty(value.Fingerprint) && Regex.IsMatch(value.Fingerprint, "^[0-9a-fA-F]{32}$", RegexOptions.Compiled); ;
					// A row is skipped without notice when its size is zero, its fingerprint is
					// invalid, or its size and fingerprint pair already exists in IoCList.
					if (!existsValue && value.Size != 0 && isFingerprintValid)
					{
						var filelistEntryDto = new FilelistEntryDto
						{
							Id = Guid.NewGuid(),
							Fingerprint = value.Fingerprint,
							Size = value.Size,
							Description = value.Description,
							SelectedGroups = importValue.SelectedGroups,
							SelectedDevices = importValue.SelectedDevices,
						};
						var entry = ObjectMapper.Map<FileWhitelistEntry>(filelistEntryDto);
						entry.Id = Guid.NewGuid();
						entry.UserId = user.Id;

						// The link rows reference entry.Id, so they are built after it is
						// assigned; only selected ids that exist in Devices produce links.
						var devices = await _context.Devices.Where(x => importValue.SelectedDevices.Any(v => v == x.Id))
							.Select(x =>
								new DeviceBlackAndWhiteEntry(x.Id, user.Id, null, entry.Id, null)
							).ToListAsync();
						_context.DeviceBlackAndWhitelist.AddRange(devices);

						// Groups follow the same rule: ids absent from the Groups table create no
						// link.
						var groups = await _context.Groups.Where(x => importValue.SelectedGroups.Any(v => v == x.Id))
							.Select(x =>
								new GroupBlackAndWhiteEntry(x.Id, user.Id, null, entry.Id, null)
							).ToListAsync();
						_context.GroupBlackAndWhitelist.AddRange(groups);

						fileWhitelistList.Add(entry);
					}
				}

				// When every row was skipped, nothing is saved and NotFound is returned after an
				// Error log.
				if(!fileWhitelistList.Any())
				{
					auditLog.AuditLogSeverity = AuditLogSeverity.Error;
					await _context.CreateAuditLogAsync(auditLog, user);
					return NotFound();
				}

				await _context.FileWhitelist.AddRangeAsync(fileWhitelistList);
				// Entries and their device and group links are committed together in this one
				// save.
				await _context.SaveChangesAsync();

				ioCListDtos = null;
				fileWhitelistList = null;
				ioCListItems = null;
			}
			catch (Exception api)
			{
				auditLog.AuditLogSeverity = AuditLogSeverity.Error;
				await _context.CreateAuditLogAsync(auditLog, user);
				return BadRequest();
			}

			// The file name is recorded only on the success path.
			auditLog.Details = importValue.FileName;
			auditLog.AuditLogSeverity = AuditLogSeverity.Information;
			await _context.CreateAuditLogAsync(auditLog, user);
			return Ok();
		}
	}
}

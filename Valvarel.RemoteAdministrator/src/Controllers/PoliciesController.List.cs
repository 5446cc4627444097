/*
 * Lists policies for a data table, scoped to the calling user. The caller is resolved and checked
 * first. Then one of three queries is built: a groupId or deviceId query parameter selects that
 * target's link rows, ordered by Ordinal and projected to PolicyDto by hand. Otherwise all
 * policies are filtered by partner-permitted users or ownership and projected through AutoMapper.
 * Each branch hides policies created by the default remote admin unless the caller is that user,
 * and an optional productId filter is applied last.
 */
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class PoliciesController : Controller
{
	[HttpGet]
	public async Task<IActionResult> Get()
	{
		var user = await this.FindAuthenticatedUserAsync(_context);
		UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Policies);
		var userAdmin = await UserHelper.CheckUserAdmin(_context, user.Id);
		// A non-empty message from CheckUserAdmin ends the request with 400 carrying that message,
		// before any query is built.
		if (!string.IsNullOrEmpty(userAdmin.Message))
			return BadRequest(userAdmin.Message);
		// When the key is absent, FirstOrDefault yields a default pair, so the value converts to
		// null and that branch is skipped.
		string? groupIdValue = Request.Query.FirstOrDefault(x => x.Key == "groupId").Value;
		string? deviceIdValue = Request.Query.FirstOrDefault(x => x.Key == "deviceId").Value;
		var productId = ObjectParser.ParseGuid(Request.Query["productId"].ToString());
		IQueryable<PolicyDto>? dataTableQuery = null;
		// groupId takes precedence, so deviceId is ignored when both are given.
		if (!string.IsNullOrEmpty(groupIdValue))
		{
			UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Policies);
			var query = _context.GroupPolicies.AsQueryable();
			// Callers who are neither admin nor permitted see only link rows they created
			// themselves; the policy's own creator is not checked here.
			if (!userAdmin.IsAdmin && !userAdmin.IsPermitted)
			{
				query = query.Where(x => x.CreatedByUserId == user.Id);
			}
			// A value that isn't a GUID, or is the empty GUID, gives 400.
			if (!Guid.TryParse(groupIdValue, out var groupId) || groupId == Guid.Empty)
				return BadRequest();
			dataTableQuery = query.Include(x => x.Policy).ThenInclude(x => x.CreatedByUser).Where(x => x.GroupId == groupId).OrderBy(x => x.Ordinal).Select(x => new PolicyDto
			{
				Id = x.Policy.Id,
				Name = x.Policy.Name,
				CreationTime = x.Policy.CreationTime,
				ModificationTime = x.Policy.ModificationTime,
				ProductId = x.Policy.ProductId,
				Properties = x.Policy.PolicyProperties.Select(p => new PolicyPropertyDto(p)),
				CreatedByUserId = x.Policy.CreatedByUserId,
				UserName = x.Policy.CreatedByUser != null ? x.Policy.CreatedByUser.Name : string.Empty
			});
			if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
			{
				// The filter tests the projected UserName, so policies with no creator (empty
				// UserName) stay visible.
				dataTableQuery = dataTableQuery.Where(x => !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin));
			}
		}
		else if (!string.IsNullOrEmpty(deviceIdValue))
		{
			UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Policies);
			var query = _context.DevicePolicies.AsQueryable();
			if (!userAdmin.IsAdmin && !userAdmin.IsPermitted)
			{
				query = query.Where(x => x.CreatedByUserId == user.Id);
			}
			if (!Guid.TryParse(deviceIdValue, out var deviceId) || deviceId == Guid.Empty)
				return BadRequest();
			dataTableQuery = query.Include(x => x.Policy).ThenInclude(x => x.CreatedByUser).Where(x => x.DeviceId == deviceId).OrderBy(x => x.Ordinal).Select(x => new PolicyDto
			{
				Id = x.Policy.Id,
				Name = x.Policy.Name,
				CreationTime = x.Policy.CreationTime,
				ModificationTime = x.Policy.ModificationTime,
				ProductId = x.Policy.ProductId,
				Properties = x.Policy.PolicyProperties.Select(p => new PolicyPropertyDto(p)),
				CreatedByUserId = x.Policy.CreatedByUserId,
				UserName = x.Policy.CreatedByUser != null ? x.Policy.CreatedByUser.Name : string.Empty
			});
			if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
			{
				dataTableQuery = dataTableQuery.Where(x => !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin));
			}
		}
		else
		{
			UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Policies);
			var dbQuery = _context.Policies.Include(x => x.CreatedByUser).Include(x => x.GroupPolicies).Include(x => x.DevicePolicies);
			var query = dbQuery.Include(x => x.UserPolicies).AsQueryable();
			List<Guid?>? partnerPermittedUserIds = null;
			try
			{
				partnerPermittedUserIds = (List<Guid?>?)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
			}
			catch (Exception ex)
			{
				// Any exception from the partner lookup is returned as 400 with its message.
				return BadRequest(ex.Message);
			}
			// A non-empty partner list replaces the ownership rules below; null or empty falls
			// through to them.
			if (partnerPermittedUserIds != null && partnerPermittedUserIds.Any())
			{
				query = query.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId));
			}
			else
				if (!userAdmin.IsAdmin && (!userAdmin.IsPermitted || user.PermittedGroups.Count() == 0))
			{
				// This applies to non-admins and to permitted users with no permitted groups.
				// Partners see policies from their permitted users, and everyone else sees only
				// their own.
				if (user.Role == UserRole.Partner)
				{
					// ToList runs this lookup at once, so the next filter's Contains checks
					// against an in-memory list.
					var permittedUsers = _context.PermittedUsers.Where(x => x.UserId == user.Id)
					.Select(x => x.PermittedUserId)
					.ToList();
					query = query.Where(x =>
					permittedUsers.Contains(x.CreatedByUserId));
				}
				else query = query.Where(x => x.CreatedByUserId == user.Id);
			}
			dataTableQuery = query.ProjectTo<PolicyDto>(_mapper.ConfigurationProvider);
			if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
			{
				dataTableQuery = dataTableQuery.Where(x => !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin));
			}
		}
		if (productId.HasValue)
		{
			// productId is null when the parameter is missing or unparsed, so no product filter
			// applies then.
			dataTableQuery = dataTableQuery.Where(x => x.ProductId == productId);
		}
		// The composed query has not been enumerated before this call.
		var result = await DataTableQuery.ExecuteAsync(this, dataTableQuery, x => x, false);
		return Ok(result);
	}
}

using System;
using System.Linq;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Helpers;

public class PFRuleHelper
{
	/// <summary>
	/// Disables rules left without any link once the given device's links are removed; changes are
	/// tracked but not saved here, so the caller must save.
	/// </summary>
	public static async Task CheckDevicePFRuleEntryConnection(ValvarelDbContext dbContext, Guid deviceId)
	{
		foreach (DevicePFRuleEntry devicePFRuleEntry in dbContext.DevicePFRuleEntries.Where((DevicePFRuleEntry x) => x.DeviceId == deviceId))
		{
			// A rule still linked to another device stays enabled.
			if (await dbContext.DevicePFRuleEntries.AnyAsync((DevicePFRuleEntry x) => x.DeviceId != devicePFRuleEntry.DeviceId && x.PFRuleId == devicePFRuleEntry.PFRuleId))
			{
				continue;
			}
			PFRule pFRule = await dbContext.PFRules.FirstOrDefaultAsync((PFRule x) => x.Id == devicePFRuleEntry.PFRuleId);
			PFRule changePFRule = pFRule;
			if (changePFRule != null)
			{
				// A rule still linked to any group stays enabled as well.
				bool flag = await dbContext.GroupPFRuleEntries.AnyAsync((GroupPFRuleEntry x) => x.PFRuleId == changePFRule.Id);
				if (!flag)
				{
					changePFRule.IsDisabled = true;
				}
			}
		}
	}

	/// <summary>
	/// Mirror of the device check: disables rules no other group and no device links to; the caller
	/// saves.
	/// </summary>
	public static async Task CheckGroupPFRuleEntryConnection(ValvarelDbContext dbContext, Guid groupId)
	{
		foreach (GroupPFRuleEntry groupPFRuleEntry in dbContext.GroupPFRuleEntries.Where((GroupPFRuleEntry x) => x.GroupId == groupId))
		{
			if (await dbContext.GroupPFRuleEntries.AnyAsync((GroupPFRuleEntry x) => x.GroupId != groupPFRuleEntry.GroupId && x.PFRuleId == groupPFRuleEntry.PFRuleId))
			{
				continue;
			}
			PFRule pFRule = await dbContext.PFRules.FirstOrDefaultAsync((PFRule x) => x.Id == groupPFRuleEntry.PFRuleId);
			PFRule changePFRule = pFRule;
			if (changePFRule != null)
			{
				bool flag = await dbContext.DevicePFRuleEntries.AnyAsync((DevicePFRuleEntry x) => x.PFRuleId == changePFRule.Id);
				if (!flag)
				{
					changePFRule.IsDisabled = true;
				}
			}
		}
	}
}

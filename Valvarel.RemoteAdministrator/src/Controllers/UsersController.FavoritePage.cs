/*
 * Adds or removes one page in the current user's favorites bit set, saves the change and returns
 * the updated set.
 */
using Valvarel.RemoteAdministrator.Authorization;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Configuration;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Options;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Options;
using System;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
	public partial class UsersController: Controller
	{

		[HttpPost("favorite-page/{pageId}")]
		[AllowAnonymous]
		public async Task<IActionResult> ToggleFavoritePage([FromRoute(Name = "pageId")] PageId pageId)
		{
			var user = await this.FindAuthenticatedUserAsync(_context);

			UserHelper.CheckUser(_context, user);

			// Toggle by bits: with FavoritePageId 0b0101 and pageId 0b0100, the bit is set, so it
			// is cleared to 0b0001; a multi-bit pageId counts as set only when all its bits are.
			if (user.FavoritePageId.HasFlag(pageId))
				user.FavoritePageId &= ~pageId;
			else
				user.FavoritePageId |= pageId;

			// Saves through the same context the user was loaded from.
			await _context.SaveChangesAsync();

			// Returns the whole updated set, not only the toggled page.
			return Ok(user.FavoritePageId);
		}

	}
}

using Valvarel.RemoteAdministrator.Common.Cache;
using Valvarel.RemoteAdministrator.Enums;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Models.DataContracts.QueryStringObject;
using Valvarel.RemoteAdministrator.Models.Wrapper;
using Valvarel.RemoteAdministrator.Nats;
using Valvarel.RemoteAdministrator.Utilites;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Authorize]
    [Route("api/files/whitelist")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public partial class FileWhitelistController : Controller
    {
        [HttpPost]
        [Route("getList", Name = "GetFileWhitelistList")]
        public async Task SaveRangeAndNickname(long nicknameId,[FromBody, VariableColumnCount(typeof(FilelistEntryDto),nameof(FilelistEntryDto.Id))] IEnumerable<FilelistEntryDto>? value)
        {
            if (value != null && value.Any())
            {
                var _messageService = HttpContext.RequestServices.GetRequiredService<IMessageService>();
                await _messageService.PublishAsync(Subjects.WhiteListAddRange,new WhiteListAddRanges() { Value = value, NicknameId = nicknameId });
            }
        }
#pragma warning disable CS1573 // الوسيطة 'fileWhitelistEntryId' ليس لديها وثائق XML المقابلة
#pragma warning disable CS1573 // الوسيطة 'value' ليس لديها وثائق XML المقابلة

        [HttpPost]
        [Route("{fileWhitelistEntryId}/update", Name = "FileWhiteListUpdate")]
        public async Task<IActionResult> Update(
            Guid fileWhitelistEntryId,
            [FromIdBody(typeof(FileWhitelistEntry))] FilelistEntryDto value)
#pragma warning restore CS1573 // الوسيطة 'fileWhitelistEntryId' ليس لديها وثائق XML المقابلة
#pragma warning restore CS1573 // الوسيطة 'value' ليس لديها وثائق XML المقابلة
        {
            User identity = this.HttpContext.User.Identity as User;
            UserHelperResponse userHelper = await Helper.UserHelper(identity.NormalizedUserName);

            if (WrapperResponse<UserHelperResponse>.IfBadRequest(userHelper))
                return new BadRequestResult();

            if (!userHelper.User.AdministrativeType.AllowActive)
                return this.StatusCode(403);

            FileWhitelistEntry whitelistEntry = await _applicationDbContext.FileWhitelistEntries.AsNoTracking().FirstOrDefaultAsync(x => x.Id == fileWhitelistEntryId);

            if (whitelistEntry == null)
                return new NotFoundResult();

            _mapper.Map<FilelistEntryDto, FileWhitelistEntry>(value, whitelistEntry);

            Claim claim = this.GetClaim();

            var _messageService = HttpContext.RequestServices.GetRequiredService<IMessageService>();
            await _messageService.PublishAsync(Subjects.WhiteListUpdate, new WhiteListUpdate() { Entry = whitelistEntry, UserId = claim.UserId });

            return new OkResult();
        }
    }
}

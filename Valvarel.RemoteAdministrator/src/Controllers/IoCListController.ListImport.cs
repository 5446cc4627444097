/*
 * Imports IoC list entries submitted as text. Each block of comma- or newline-separated values is
 * matched against list items of its type stored for the user's company. The matched items are
 * handed to the shared Import routine. The method here opens its own DeviceContext, checks access,
 * builds one IoCItemDto per block and writes an audit log on success. Every outcome, exceptions
 * included, is answered with HTTP 200 carrying a SuccessVm or an ErrorVm.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common.Critical;
using Valvarel.RemoteAdministrator.DataContext;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Models.Dto.Common;
using Valvarel.RemoteAdministrator.Models.Dto.IoCLists;
using Valvarel.RemoteAdministrator.Models.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.Formula.Functions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Valvarel.RemoteAdministrator.Components.Import;
using Array = System.Array;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Authorize]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/ioc")]
    [EnableRateLimiting("default")]
    public partial class IoCListController : Controller
    {
        public async Task<IActionResult> ImportList([FromBody] ImportTextDto importValue)
        {
            using (var dc = new DeviceContext(DeviceContext.Options))
            {
                try
                {
                    var user = await dc.CheckIsAllowedForCurrentCompany();
                    // Without company access the request stops here with an error message and no
                    // lookups or logs.
                    if (user == null)
                        return Ok(new ErrorVm() { Message = "شما به این بخش دسترسی ندارید" });

                    var ioCItems = new List<IoCItemDto>();

                    foreach (var item in importValue.listDto)
                    {
                        // Commas become newlines so one Split handles both separators, so "a,b"
                        // gives "a" and "b". A null stringValue yields null, and that block is
                        // skipped.
                        var strings = item.stringValue?.Replace(",", Environment.NewLine).Split(Environment.NewLine);

                        if (strings == null)
                            continue;

                        var listItemsValue = new List<IoCListItem>();

                        var user1 = await dc.CheckUser(user.UserID, user.MasterID);

                        foreach(var str in strings)
                        {
                            // Looks up the stored list item for this type and value. Values with
                            // no match, an inactive item or an ID already taken in this block are
                            // dropped, so "a,a" keeps one entry.
                            var listItem = await dc.GetListItemValue((ListType)item.listType, str, user1.CompanyID, true);

                            if (listItem == null || !listItem.IsActive || listItemsValue.Any(u => u.ListItemID == listItem.ListItemID))
                                continue;

                            listItemsValue.Add(new IoCListItem() { ListItemID = listItem.ListItemID, listType = (ListType)item.listType, Value = str});
                        }

                        // A block with no surviving values adds nothing. The type is read from the
                        // first entry, which carries the block's listType.
                        if (listItemsValue.Any())
                            ioCItems.Add(new IoCItemDto() { Type = listItemsValue.First().listType, Items = listItemsValue });
                    }

                    var res = await Import(new ImportList() { IoCItems = ioCItems, CompanyID = user.CompanyID, IsCleaning = false, IP = WorkContext.GetClientIP(), Username = user.UserName });

                    // The audit entry is written only when the import reports success.
                    if(res.result)
                        await dc.CreateLog(AuditEvent.Import, user.UserID, "", LogTranslator.LogAllUserActions["IoCList"] + " " + LogTranslator.ListIoCItems["ImportListFromText"], user.MasterID, WorkContext.GetClientIP());

                    return res.result ? Ok(new SuccessVm()) : Ok(new ErrorVm() { Message = res.message });
                }
                catch (Exception ex)
                {
                    // Errors are logged with user and master ID 0, and the exception message is
                    // returned to the caller.
                    await dc.CreateLog(AuditEvent.Error, 0, "", $"Class: {ex.TargetSite.ReflectedType.Name}: Method: {ex.TargetSite.Name}: Message: {ex.Message}", 0, WorkContext.GetClientIP());
                    return Ok(new ErrorVm() { Message = ex.Message });
                }
            }
        }
    }
}

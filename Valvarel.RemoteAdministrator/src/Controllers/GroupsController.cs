/*
 * Serves the group hierarchy that organises devices: it reads the hierarchy as a nested tree or as
 * a flat list of breadcrumb paths, creates, edits, moves and deletes groups, orders the policies
 * attached to a group, syncs a group with an LDAP directory, and flags groups for LDAP users and
 * partners. Every action first resolves the signed-in user, and most then run a page permission
 * check and ask UserHelper.CheckUserAdmin whether the caller sees all groups or only those in
 * their PermittedGroups. GetGroupArray builds the set of GroupNode records the caller may see. The
 * query string narrows that set, and GetRootGroups or GetFlattenTree turns it into the response
 * shape. Write actions build an AuditLog before any check and store it through
 * CreateAuditLogAsync, usually after setting its severity on the exit path taken.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Common.Security;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Novell.Directory.Ldap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using weltaRel.ExceptionHandler;

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// Every action needs an authenticated caller, is left out of the generated API description and
    /// runs under the rate limiting policy named "default". The controller token makes the base
    /// route api/groups.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class GroupsController : Controller
    {
        /// <summary>
        /// Single database context for the request. It is also passed into every UserHelper and
        /// GroupHelper call, so their reads and writes share this context's change tracking with
        /// the controller's own.
        /// </summary>
        private readonly ValvarelDbContext _context;
        private readonly IMapper _mapper;
        /// <summary>
        /// Builds the response for a request whose ModelState failed validation. It receives the
        /// audit log prepared for that request and the caller.
        /// </summary>
        private readonly HandleExceededInputControlHelper _inputControlHelper;

        public GroupsController(
            ValvarelDbContext context,
            IMapper mapper,
           HandleExceededInputControlHelper inputControlHelper
        )
        {
            _context = context;
            _mapper = mapper;
           _inputControlHelper = inputControlHelper;
        }

        /// <summary>
        /// Builds a breadcrumb by walking from the node up through ParentId lookups in the same
        /// array and pushing each name onto a stack. The stack then yields the names root first.
        /// For example, with A as parent of B and B as parent of C, asking for C gives "A &gt; B
        /// &gt; C". The walk stops at the first ParentId that has no node in the array, so a node
        /// whose ancestors were filtered out gets a shorter path.
        /// </summary>
        private static string GetNavigationPath(GroupNode[] groupArray, GroupNode node)
        {
            var navigation = new Stack<string>();
            var parent = node;
            while (parent != null)
            {
                navigation.Push(parent.Name);
                parent = groupArray.FirstOrDefault(x => x.Id == parent.ParentId);
            }

            return string.Join(" > ", navigation.ToArray());
        }

        /// <summary>
        /// Returns a single group as a GroupDto. An admin or broadly permitted caller can read any
        /// group; anyone else needs a direct permission on it.
        /// </summary>
        [HttpGet("{id}", Name = "GetById")]
        public async Task<IActionResult> GetById(Guid id)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, default, PageId.Devices);

            // A non-empty Message means the admin check refused the caller outright, and that text
            // becomes the 400 body. The IsAdmin and IsPermitted flags are only read after this
            // test.
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
                return BadRequest(checkUserAdminResponse.Message);

            var group = await _context.Groups
                .ProjectTo<GroupDto>(_mapper.ConfigurationProvider)
                .FirstOrDefaultAsync(x => x.Id == id);
            // A missing id answers 404 before the per-group permission test below, so the
            // permission test only ever sees existing groups.
            if (group == null) return NotFound();

            // A top-level group is reported with the fixed Root identifier instead of null. Only
            // the projected DTO changes; the stored row keeps its null parent.
            if (!group.ParentId.HasValue)
                group.ParentId = GroupIdentifiers.Root;

            // Neither admin nor broadly permitted: the caller needs a PermittedGroups entry for
            // exactly this id. A permission on an ancestor or a descendant does not count.
            if (!checkUserAdminResponse.IsAdmin
                && !checkUserAdminResponse.IsPermitted
                && user.PermittedGroups.Any(x => x.GroupId == id) == false)
                return BadRequest("PermissionError");

            return Ok(group);
        }

        /// <summary>
        /// Returns only the group's name, wrapped in a ValueObject, after the same page permission
        /// and admin-message checks as GetById.
        /// </summary>
        [HttpGet("getGroupNameById/{id}")]
        public async Task<IActionResult> GetGroupNameById(Guid id)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, default, PageId.Devices);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
                return BadRequest(checkUserAdminResponse.Message);

            var group = await _context.Groups
                .ProjectTo<GroupDto>(_mapper.ConfigurationProvider)
                .FirstOrDefaultAsync(x => x.Id == id);
            if (group == null) return NotFound();

            return Ok(new ValueObject<string>(group.Name));
        }

        /// <summary>
        /// Adds the group with the given id to the list, and before it every ancestor found by
        /// following ParentId through the same list recursively, so ancestors land ahead of their
        /// descendants. An id already present is not added twice. An id missing from the list ends
        /// the walk at that point. Example: asking for C in A &gt; B &gt; C on an empty list yields
        /// [A, B, C]; asking next for B adds nothing.
        /// </summary>
        private async Task FindGroupAsync(List<Group> groups, Guid? id, List<Group> permittedGroupList)
        {
            var group = groups.FirstOrDefault(x => x.Id == id);
            if (group == null) return;

            if (group.ParentId.HasValue)
            {
                await FindGroupAsync(groups, group.ParentId, permittedGroupList);
            }

            if (!permittedGroupList.Any(x => x.Id == id))
            {
                permittedGroupList.Add(group);
            }
        }


        /// <summary>
        /// Returns the groups the caller may see, either as one nested tree under an "All" root or,
        /// with flatten=true, as a flat list of breadcrumb-named entries. The optional
        /// globalPartnerId switches the source to the groups of that partner group's owner.
        /// forLicense and forMobileRegisterLink only mark nodes in the tree form.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Get()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, default, PageId.Devices);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

            // Missing or unparseable values count as false. globalPartnerId stays null unless it
            // parses as a Guid.
            var isForLicense = Request.Query["forLicense"].ToString().ParseBoolean().GetValueOrDefault();
            var forMobileRegisterLink = Request.Query["forMobileRegisterLink"].ToString().ParseBoolean().GetValueOrDefault();
            var partnerId = Request.Query["globalPartnerId"].ToString().ParseGuid();

            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
                return BadRequest(checkUserAdminResponse.Message);

            // A partner's tree is shown only to a user who may see the partner's group.
            if (partnerId.HasValue)
                await UserHelper.CheckUserPermittedGroupAsync(_context, user, null, new List<Guid> { partnerId.Value }, checkUserAdminResponse: checkUserAdminResponse);

            // The same node set feeds both response shapes. Only the tree form applies the type
            // and iprange filters through GetGroupArrayWithParameters; the flat form applies them
            // inside GetFlattenTree.
            var groupArray = await GetGroupArray(checkUserAdminResponse, user, partnerId);

            var flatten = Request.Query["flatten"].ToString().ParseBoolean();
            if (flatten.HasValue && flatten.Value)
            {
                var allGroups = GetFlattenTree(groupArray, user);

                // Without a partner, a restricted caller who holds permissions gets only the
                // entries they are directly permitted on. The ancestors that GetGroupArray pulled
                // in for context are dropped here. Distinct collapses the repeats that duplicate
                // permission rows would produce in the join.
                if (!partnerId.HasValue)
                {
                    if (user.PermittedGroups.Count > 0 && (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted))
                    {
                        var allGroup = allGroups.Join(user.PermittedGroups, groups => groups.Id, permitteds => permitteds.GroupId,
                                (groups, permitteds) => groups)
                            .Distinct();

                        allGroups = allGroup.ToList();
                    }
                    else
                    {
                        // Everyone else gets a leading "All" entry carrying the Root identifier,
                        // but only when the list has no entry with that id yet. For an
                        // Administrator, GetFlattenTree already added an "All" entry with an empty
                        // id, so that one does not prevent this insert.
                        if (allGroups.Any(x => x.Id == GroupIdentifiers.Root) == false)
                        {
                            var all = new GroupSummaryDto
                            {
                                Id = GroupIdentifiers.Root,
                                Name = "All"
                            };
                            allGroups.Insert(0, all);
                        }
                    }
                }
                else
                {
                    // With a partner id, the list is cut to the groups the partner group's owner
                    // is directly permitted on. If the id names no group with a defined
                    // ResellerType, the list is returned as built.
                    var partnerGroup = _context.Groups.FirstOrDefault(x => x.Id == partnerId && x.ResellerType != ResellerType.Undefined);
                    if (partnerGroup != null)
                    {
                        var partnerPermittedGroups = _context.PermittedGroups.Where(x => x.UserId == partnerGroup.UserId).ToList();
                        var allGroup = allGroups.Join(partnerPermittedGroups, groups => groups.Id, permitteds => permitteds.GroupId,
                                (groups, permitteds) => groups)
                            .Distinct();

                        allGroups = allGroup.ToList();
                    }
                }

                return Ok(allGroups);
            }
            else
            {
                // Applies the type and iprange query filters before the tree is built.
                groupArray = GetGroupArrayWithParameters(groupArray);

                if (isForLicense)
                {
                    // Every group with a LicenseId gets IsLicenseExist set on its node. Groups
                    // outside the caller's node set are skipped because no node matches them.
                    var licenseGroups = _context.Groups.Where(x => x.LicenseId != null);
                    if (licenseGroups.Any())
                    {
                        foreach (var licenseGroup in licenseGroups)
                        {
                            var group = groupArray.Where(x => x.Id == licenseGroup.Id).FirstOrDefault();
                            if (group != null)
                            {
                                group.IsLicenseExist = true;
                            }
                        }
                    }
                }

                if (forMobileRegisterLink)
                {
                    // Each group named as AssignedGroupId by any mobile register link is marked
                    // with IsMobileLinkExist, so several links to one group still mark it once.
                    var mobileRegisterLinkGroups = await _context.MobileRegisterLinks.AsNoTracking().ToListAsync();
                    if (mobileRegisterLinkGroups.Count != 0)
                    {
                        foreach (var mobileRegisterLinkGroup in mobileRegisterLinkGroups)
                        {
                            var group = groupArray.Where(x => x.Id == mobileRegisterLinkGroup.AssignedGroupId).FirstOrDefault();
                            if (group != null)
                            {
                                group.IsMobileLinkExist = true;
                            }
                        }
                    }
                }

                var rootGroups = GetRootGroups(groupArray, user, isForLicense);
                return Ok(rootGroups);
            }
        }

        /// <summary>
        /// Narrows the node set from the query string. type=static keeps only static nodes.
        /// iprange=iprange keeps static nodes plus IPRange nodes, and it applies even without
        /// type=static. A kept node whose parent was removed never has a parentless ancestor in the
        /// set, so GetRootGroups cannot reach it and it is left out of the tree.
        /// </summary>
        private GroupNode[] GetGroupArrayWithParameters(GroupNode[] groupArray)
        {
            var type = Request.Query["type"].ToString();
            var isStatic = string.Equals(type, "static", StringComparison.OrdinalIgnoreCase);
            var isIpRange = string.Equals(Request.Query["iprange"].ToString(), "iprange", StringComparison.OrdinalIgnoreCase);

            if (isStatic || isIpRange)
            {
                if (isIpRange)
                    groupArray = groupArray.Where(x => x.IsDynamic == GroupEnumeration.Static || x.Type == GroupType.IPRange).ToArray();
                else
                    groupArray = groupArray.Where(x => x.IsDynamic == GroupEnumeration.Static).ToArray();
            }
            return groupArray;
        }
        /// <summary>
        /// Builds the nested tree under an "All" root whose Id is Guid.Empty, using an explicit
        /// stack in place of recursion. Popping the root looks for nodes with a null ParentId;
        /// popping any other item looks for nodes whose ParentId is that item's Id. Each child list
        /// keeps the order of groupArray, because children are appended while their parent is
        /// processed and stack order only decides which parent is processed next.
        /// </summary>
        private GroupSummaryDto GetRootGroups(GroupNode[] groupArray, User user, bool forLicense = false)
        {
            var isAdmin = UserHelper.CheckUserAdmin(_context, user.Id).Result.IsAdmin;

            var rootGroup = new GroupSummaryDto
            {
                Name = "All",
                Children = new List<GroupSummaryDto>()
            };

            // An admin is treated as permitted on every group in the database. Anyone else is
            // permitted only on the ids in their PermittedGroups, and nodes outside those are
            // still shown but flagged with IsPermitted false.
            var allGroups = _context.Groups.Select(x => x.Id)
                .ToList();
            var permittedGroupIds = allGroups;

            if (!isAdmin)
                permittedGroupIds = user.PermittedGroups.Select(x => x.GroupId)
                    .ToList();

            // The Network entry is only added to the root's children and never pushed onto the
            // stack, so it always appears as a leaf.
            if (user.Role == UserRole.Administrator)
            {
                var networkGroup = new GroupSummaryDto
                {
                    Id = GroupIdentifiers.Network,
                    Name = "Network"
                };
                rootGroup.Children.Add(networkGroup);
            }

            var stack = new Stack<GroupSummaryDto>();
            stack.Push(rootGroup);

            do
            {
                var parent = stack.Pop();
                // Guid.Empty on the popped item marks the synthetic root, whose children are the
                // nodes with no parent.
                var parentId = parent.Id != Guid.Empty ? parent.Id : (Guid?)null;
                foreach (var node in groupArray.Where(x => x.ParentId == parentId))
                {
                    // In license mode, a non-top-level node is skipped when its group has no
                    // owning UserId in the database. A skipped node is never pushed, so its whole
                    // subtree disappears with it. Top-level nodes are always kept.
                    if (forLicense && _context.Groups.Any(x => x.Id == node.Id && x.UserId != null) == false && node.ParentId is not null) continue;
                    parent.Children ??= new List<GroupSummaryDto>();

                    // A caller with an empty permitted list sees every node flagged as permitted,
                    // as does an admin.
                    var isPermitted = permittedGroupIds.Contains(node.Id) || isAdmin || permittedGroupIds.Count() == 0;

                    var item = new GroupSummaryDto
                    {
                        Id = node.Id,
                        Name = node.Name,
                        IsDynamic = node.IsDynamic,
                        Type = node.Type,
                        IsPermitted = isPermitted,
                        IsSyncToLDAP = node.IsSyncToLDAP,
                        IsLicenseExist = node.IsLicenseExist,
                        IsMobileLinkExist = node.IsMobileLinkExist,
                        ResellerType = node.ResellerType
                    };

                    parent.Children.Add(item);
                    stack.Push(item);
                }
            } while (stack.Count > 0);

            return rootGroup;
        }

        /// <summary>
        /// Produces the flat set of nodes the caller may see. With no partner id, an admin or
        /// broadly permitted caller gets every group ordered by Ordinal. Anyone else gets their
        /// permitted groups plus all ancestors, which partner-role and partner-created users then
        /// narrow further. With a partner id, the set comes from the permitted groups of that
        /// partner group's owner instead.
        /// </summary>
        private async Task<GroupNode[]> GetGroupArray(UserHelperResponse checkUserAdminResponse, User user, Guid? partnerId)
        {
            var groupList = new List<Group>();
            var permittedGroupList = new List<Group>();
            GroupNode[] groupArray;

            var partnerGroup = new Group();
            // Loaded once without tracking, so FindGroupAsync can walk ancestors in memory instead
            // of querying per step.
            var allGroups = await _context.Groups.AsNoTracking().ToListAsync();
            if (partnerId is null)
            {
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {

                    // groupList is shared across iterations, so each Concat re-adds everything
                    // gathered so far. The Distinct below collapses those repeats; it can do so
                    // because each repeat is the same Group instance taken from allGroups.
                    foreach (var permittedGroup in user.PermittedGroups)
                    {
                        await FindGroupAsync(allGroups, permittedGroup.GroupId, groupList);
                        permittedGroupList = permittedGroupList.Concat(groupList).ToList();
                    }

                    permittedGroupList = permittedGroupList.Distinct().ToList();

                    // Every type other than Normal is reported as Dynamic, so IPRange and
                    // device-type groups count as dynamic here too.
                    var newOrderList = permittedGroupList.OrderBy(x => x.Ordinal).Select(x => new GroupNode
                    {
                        Id = x.Id,
                        ParentId = x.ParentId,
                        Name = x.Name,
                        IsDynamic = x.Type != GroupType.Normal ? GroupEnumeration.Dynamic : GroupEnumeration.Static,
                        Type = x.Type,
                        IsSyncToLDAP = x.IsSyncToLDAP,
                        ResellerType = x.ResellerType
                    }).ToArray();

                    groupArray = newOrderList;

                    // For a partner, nodes are kept if they are the partner's own reseller group,
                    // that group's parent, or carry a ResellerType not above the partner's. The
                    // parent found in the array then has its ParentId cleared, so it becomes a
                    // top-level node in the tree and its own ancestors no longer connect to it.
                    if (user.Role == UserRole.Partner)
                    {
                        partnerGroup = allGroups.FirstOrDefault(x => x.UserId == user.Id && x.ResellerType != ResellerType.Undefined);
                        if (partnerGroup is not null)
                        {
                            groupArray = groupArray.Where(x => x.Id == partnerGroup.Id ||
                                                               partnerGroup.ParentId.HasValue && x.Id == partnerGroup.ParentId ||
                                                               x.ResellerType <= partnerGroup.ResellerType).ToArray();

                            if (partnerGroup.ParentId.HasValue)
                            {

                                var parentGroup = groupArray.FirstOrDefault(x => x.Id == partnerGroup.ParentId);
                                if (parentGroup is not null && parentGroup.ParentId.HasValue)
                                {
                                    parentGroup.ParentId = null;
                                }
                            }
                        }
                    }
                    else
                    {
                        // For a user created by a partner, only groups the user is directly
                        // permitted on are kept, each with its immediate parent. Any kept node
                        // whose parent was not kept is then re-linked to its nearest kept
                        // ancestor, or made top-level if none is kept.
                        var creator = await _context.Users.FirstOrDefaultAsync(x => x.Id == user.CreatedByUserId);
                        if (creator is not null && creator.Role == UserRole.Partner)
                        {
                            var selectedGroups = new List<GroupNode>();
                            foreach (var currentGroup in groupArray)
                            {
                                if (user.PermittedGroups.Any(x => x.Group.Id == currentGroup.Id))
                                {
                                    var parentGroup = groupArray.FirstOrDefault(x => x.Id == currentGroup.ParentId);
                                    if (parentGroup is not null && !selectedGroups.Contains(parentGroup))
                                        selectedGroups.Add(parentGroup);

                                    if (!selectedGroups.Contains(currentGroup))
                                        selectedGroups.Add(currentGroup);
                                }
                            }

                            var groupsIds = selectedGroups.Select(x => x.Id).ToList();
                            // Only nodes that are top-level or whose parent was left out need
                            // re-linking, and the top-level ones are skipped at once. Example:
                            // with the chain A > B > C > D and direct permissions on A and D, the
                            // kept nodes are A, D and C (D's parent). C's parent B is missing, so
                            // the walk moves on to A, which is kept, and C gets ParentId A.
                            foreach (var node in selectedGroups.Where(x => !x.ParentId.HasValue || !groupsIds.Contains(x.ParentId.Value)))
                            {
                                if (!node.ParentId.HasValue) continue;

                                var currentNode = node;
                                var isParentFound = false;
                                while (currentNode.ParentId.HasValue)
                                {
                                    var parent = groupArray.FirstOrDefault(x => x.Id == currentNode.ParentId);
                                    if (parent is not null && groupsIds.Contains(parent.Id))
                                    {
                                        node.ParentId = parent.Id;
                                        isParentFound = true;
                                        break;
                                    }

                                    currentNode = parent;
                                    // The walk ends when an ancestor id has no node in the array.
                                    // The node then falls through to becoming top-level.
                                    if (currentNode is null) break;
                                }

                                if (!isParentFound)
                                    node.ParentId = null;
                            }

                            groupArray = selectedGroups.ToArray();
                        }
                    }
                }
                else
                {
                    groupArray = await _context.Groups.OrderBy(x => x.Ordinal).Select(x => new GroupNode
                    {
                        Id = x.Id,
                        ParentId = x.ParentId,
                        Name = x.Name,
                        IsDynamic = x.Type != GroupType.Normal ? GroupEnumeration.Dynamic : GroupEnumeration.Static,
                        Type = x.Type,
                        IsSyncToLDAP = x.IsSyncToLDAP,
                        ResellerType = x.ResellerType
                    }).ToArrayAsync();
                }
            }
            else
            {
                // The owner is found through the partner group's UserId. A null owner matches no
                // permission rows, which leaves the set empty.
                var partnerUserId = _context.Groups.FirstOrDefault(x => x.Id == partnerId)?.UserId;

                var partnerPermittedGroups = _context.PermittedGroups.Where(x => x.UserId == partnerUserId).ToList();
                foreach (var permittedGroup in partnerPermittedGroups)
                {
                    await FindGroupAsync(allGroups, permittedGroup.GroupId, groupList);
                }

                var newOrderList = groupList.OrderBy(x => x.Ordinal).Select(x => new GroupNode
                {
                    Id = x.Id,
                    ParentId = x.ParentId,
                    Name = x.Name,
                    IsDynamic = x.Type != GroupType.Normal ? GroupEnumeration.Dynamic : GroupEnumeration.Static,
                    Type = x.Type,
                    IsSyncToLDAP = x.IsSyncToLDAP,
                    ResellerType = x.ResellerType
                }).ToArray();

                groupArray = newOrderList;

                // The same reseller-level cut as for a partner caller, measured against the
                // requested partner group. If that group has an undefined ResellerType, no cut is
                // made.
                partnerGroup = allGroups.FirstOrDefault(x => x.Id == partnerId && x.ResellerType != ResellerType.Undefined);
                if (partnerGroup is not null)
                {
                    groupArray = groupArray.Where(x => x.Id == partnerGroup.Id ||
                                                        partnerGroup.ParentId.HasValue && x.Id == partnerGroup.ParentId ||
                                                        x.ResellerType <= partnerGroup.ResellerType).ToArray();

                    if (partnerGroup.ParentId.HasValue)
                    {
                        var itsParent = groupArray.FirstOrDefault(x => x.Id == partnerGroup.ParentId);
                        if (itsParent is not null && itsParent.ParentId.HasValue)
                        {
                            itsParent.ParentId = null;
                        }
                    }
                }
            }

            return groupArray;
        }
        /// <summary>
        /// Flattens the node set into one list in which each entry's Name is the full breadcrumb
        /// prefixed with "All &gt; ". The traversal starts from parentless nodes and pushes each
        /// added node's id onto a stack, so all siblings of a level are listed before the stack
        /// descends, last sibling first. Example: roots X and Y with children X1 and Y1 give the
        /// order X, Y, Y1, X1.
        /// </summary>
        private List<GroupSummaryDto> GetFlattenTree(GroupNode[] groupArray, User user)
        {
            var type = Request.Query["type"].ToString();
            var isStatic = string.Equals(type, "static", StringComparison.OrdinalIgnoreCase);
            var isIpRange = string.Equals(Request.Query["iprange"].ToString(), "iprange", StringComparison.OrdinalIgnoreCase);

            var groupList = new List<GroupSummaryDto>();

            var rootGroup = new GroupSummaryDto
            {
                Name = "All"
            };

            // Only an Administrator, and only when type=static is not set, gets the synthetic
            // "All" and Network entries. The "All" entry keeps the default empty Guid as its Id.
            if (!isStatic)
            {
                if (user.Role == UserRole.Administrator)
                {
                    groupList.Add(rootGroup);

                    var networkGroup = new GroupSummaryDto
                    {
                        Id = GroupIdentifiers.Network,
                        Name = "Network"
                    };
                    groupList.Add(networkGroup);
                }
            }

            var stack = new Stack<Guid?>();
            stack.Push(null);
            while (stack.Count > 0)
            {
                var parentId = stack.Pop();

                IEnumerable<GroupNode> nodes = null;
                // The iprange filter only takes effect together with type=static here, unlike in
                // GetGroupArrayWithParameters. A filtered-out node is never pushed, so its
                // descendants are left out as well.
                if (isStatic)
                {
                    if (isIpRange)
                    {
                        nodes = groupArray.Where(
                            x => x.ParentId == parentId && (x.IsDynamic == GroupEnumeration.Static || x.Type == GroupType.IPRange));
                    }
                    else
                    {
                        nodes = groupArray.Where(
                            x => x.ParentId == parentId && x.IsDynamic == GroupEnumeration.Static);
                    }
                }
                else
                {
                    nodes = groupArray.Where(
                        x => x.ParentId == parentId);
                }

                foreach (var node in nodes)
                {
                    // The breadcrumb is computed against the whole node array, so it shows every
                    // ancestor present in the set.
                    var path = rootGroup.Name + " > " + GetNavigationPath(groupArray, node);
                    var item = new GroupSummaryDto
                    {
                        Id = node.Id,
                        Name = path,
                        IsDynamic = node.IsDynamic,
                        Type = node.Type,
                        ParentId = node.ParentId,
                        ResellerType = node.ResellerType
                    };

                    groupList.Add(item);
                    stack.Push(node.Id);
                }
            }

            return groupList;
        }

        /// <summary>
        /// Creates a group under an optional parent. A restricted caller may only add Normal groups
        /// under a parent they are permitted on. A client-supplied GroupId is used when it parses
        /// and is not taken, and the listed policies are attached. The new group is then granted as
        /// a permission to its creator or to the parent's partner owner.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] GroupDto value)
        {
            // Guid.Empty until TryParse succeeds. A failed parse also leaves it empty, so the
            // random id from NewGuid stays in place.
            var groupId = new Guid();
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Create,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Group
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(_context, user, PageId.Devices, auditLog: auditLog);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            var isUnderPartnerGroup = false;

            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest(checkUserAdminResponse.Message);
            }

            // Any group type other than Normal is refused to a restricted caller, even under a
            // permitted parent.
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
            {
                if (!user.PermittedGroups
                    .Any(x => x.GroupId == value.ParentId) || value.Type != GroupType.Normal)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return BadRequest("PermissionError");
                }
            }

            if (Guid.TryParse(value.GroupId, out groupId))
                if (await _context.Groups.AnyAsync(x => x.Id == groupId))
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return BadRequest("AlreadyExist");
                }

            var entry = _mapper.Map<Group>(value);

            entry.Id = Guid.NewGuid();
            if (groupId != Guid.Empty) entry.Id = groupId;

            // The parent row, looked up whether or not it belongs to a partner. Its UserId decides
            // who owns the new group.
            var partnerGroup = await _context.Groups.FirstOrDefaultAsync(x => x.Id == value.ParentId);

            // For a non-partner caller, the group counts as under a partner group when the parent
            // has an owner and that owner's node set holds a reseller group. The caller's admin
            // response decides the GetGroupArray branch: an admin or broadly permitted caller gets
            // every group, while anyone else gets the owner's permitted groups and their
            // ancestors.
            if (user.Role != UserRole.Partner)
            {
                if (partnerGroup is not null && partnerGroup.UserId.HasValue)
                {
                    var partnerUser = await _context.Users.Include(x => x.PermittedGroups).FirstOrDefaultAsync(x => x.Id == partnerGroup.UserId);
                    if (partnerUser is not null)
                    {
                        var groupArray = await GetGroupArray(checkUserAdminResponse, partnerUser, null);
                        if (groupArray.Any())
                        {
                            if (groupArray.Any(x => x.ResellerType != ResellerType.Undefined))
                            {
                                isUnderPartnerGroup = true;
                            }
                        }
                    }
                }
            }
            else
            {
                entry.UserId = partnerGroup.UserId;
            }

            // In both cases the new group takes the parent group's owner as its UserId.
            if (user.Role == UserRole.Partner || isUnderPartnerGroup)
            {
                entry.UserId = partnerGroup.UserId;
            }

            // An empty Guid and null both mean a top-level group.
            if (value.ParentId == null || value.ParentId == Guid.Empty)
            {
                entry.ParentId = null;
            }
            else
            {
                // The Network entry is a synthetic node shown in the trees, not a group that can
                // take children.
                if (GroupIdentifiers.Network == entry.ParentId)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return BadRequest("network");
                }

                // Children of a dynamic parent are refused unless both the parent and the new
                // group are IPRange groups, so an IPRange group may nest under another IPRange
                // group only.
                var parentGroup = await _context.Groups
                    .FirstOrDefaultAsync(x => x.Id == entry.ParentId && x.Type != GroupType.Normal);

                if (parentGroup is not null)
                {
                    if (parentGroup.Type != GroupType.IPRange || entry.Type != GroupType.IPRange)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);
                        return BadRequest("dynamicGroup");
                    }
                }
            }

            // Every attached policy gets Ordinal 1. An unknown policy id answers 404, and since
            // nothing has been saved yet in this request, the group is not created.
            if (value.PolicyIds is not null)
            {
                foreach (var policyId in value.PolicyIds)
                {
                    var policy = await _context.Policies.FirstOrDefaultAsync(x => x.Id == policyId);
                    if (policy is null) return NotFound();

                    var groupPolicy = new GroupPolicy
                    {
                        GroupId = entry.Id,
                        PolicyId = policyId,
                        Ordinal = 1,

                    };

                    await _context.GroupPolicies.AddAsync(groupPolicy);
                }
            }

            await _context.Groups.AddAsync(entry);

            // The group and its policy links are saved before the permission grants below.
            await _context.SaveChangesAsync();

            // For a restricted caller, a partner's new group is granted to the parent group's
            // owner, a group under a partner group is granted to the caller with AddNewGroup's
            // extra flag set, and any other is granted to the caller. An admin or broadly
            // permitted caller gets no grant, but a group under a partner group is still granted
            // to its owner.
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
            {
                if (user.Role == UserRole.Partner)
                    await UserHelper.AddNewGroup(_context, partnerGroup.UserId.Value, entry.Id);
                else if (isUnderPartnerGroup)
                    await UserHelper.AddNewGroup(_context, user.Id, entry.Id, true);
                else
                    await UserHelper.AddNewGroup(_context, user.Id, entry.Id);
            }
            else if (isUnderPartnerGroup)
            {
                await UserHelper.AddNewGroup(_context, partnerGroup.UserId.Value, entry.Id);
            }

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = entry.Name;
            await _context.CreateAuditLogAsync(auditLog, user);

            return Ok();
        }

        /// <summary>
        /// Updates a group from the body. With isSync=true it also binds to the LDAP server named
        /// in the body and syncs the group's distinguished name, tracking the run as a server task.
        /// The audit log domain follows the mode chosen at the start.
        /// </summary>
        [HttpPut("{id}")]
        public async Task<IActionResult> Put(Guid id, bool isSync, [FromBody] GroupDto value)
        {
            
            var auditLog = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };

            if (isSync)
            {
                auditLog.AuditLogActionType = AuditLogActionType.Sync;
                auditLog.AuditLogDomain = AuditLogDomain.Ldap;
            }
            else
            {
                auditLog.AuditLogActionType = AuditLogActionType.Update;
                auditLog.AuditLogDomain = AuditLogDomain.Group;
            }


            var user = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(_context, user, PageId.Devices, auditLog: auditLog);

            // A missing body and a group named as its own parent are both refused with 422.
            if (value is null || id == value.ParentId)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return UnprocessableEntity();
            }

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest(checkUserAdminResponse.Message);
            }

            // A restricted caller cannot make the group top-level and must be permitted on the
            // target parent.
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
            {
                if (value.ParentId == Guid.Empty || !user.PermittedGroups
                                    .Any(x => x.GroupId == value.ParentId))
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return BadRequest("PermissionError");
                }

                var permittedGroup = user.PermittedGroups
                    .FirstOrDefault(x => x.GroupId == id);

                // The caller must also hold a permission on the group itself that they created. A
                // permission granted by someone else does not allow editing.
                if (permittedGroup is null || permittedGroup.CreatedByUserId != user.Id)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return BadRequest("PermissionError");
                }
            }

            var entry = await _context.Groups.FirstOrDefaultAsync(x => x.Id == id);
            if (entry == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }
            // Parent rules are checked whenever the body names a parent other than Guid.Empty.
            if (value.ParentId != Guid.Empty)
            {
                if (GroupIdentifiers.Network == value.ParentId)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return BadRequest("network");
                }

                // Only parents whose type is neither Normal nor IPRange are refused, so an IPRange
                // parent is accepted here whatever the edited group's type.
                var parentGroup = await _context.Groups
                    .FirstOrDefaultAsync(x => x.Id == value.ParentId && x.Type != GroupType.Normal && x.Type != GroupType.IPRange);

                if (parentGroup is not null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return BadRequest("dynamicGroup");
                }

                var newParentGroup = await _context.Groups.FirstOrDefaultAsync(x => x.Id == value.ParentId);
                // Refuses a new parent that lies inside the edited group's own subtree, because
                // the change would create a cycle.
                if (newParentGroup is not null && await CheckIfItsParent(newParentGroup, id) is not null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return UnprocessableEntity();
                }
            }

            // Kept so that a failed LDAP connect or sync can put the server link and distinguished
            // name back as they were.
            var oldValvarelServerId = entry.ValvarelServerId;
            var oldDistinguishedName = entry.DistinguishedName;
            _mapper.Map(value, entry);

            // The mapped parent uses Guid.Empty for top-level, but the row stores null.
            if (entry.ParentId == Guid.Empty) entry.ParentId = null;

            // Whatever the mapping wrote into Id, the row keeps the id from the route.
            entry.Id = id;
            // This save persists the edit before any LDAP work. If the mapping carried a new
            // server and distinguished name, the failure paths below restore the old values in
            // memory and save again.
            await _context.SaveChangesAsync();

            if (!isSync)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                auditLog.Details = entry.Name;
                await _context.CreateAuditLogAsync(auditLog, user);

                await _context.SaveChangesAsync();
                return NoContent();
            }
            // The task name follows the caller's culture: "en" gets the English name and any other
            // culture the second one.
            var taskName = user?.Culture == "en" ? "LDAP Group Sync" : "LDAP Grup Senkronizasyonu";
            // The task is saved as Started before connecting, so it stays recorded even when the
            // connection fails. Every later exit sets it to Failed or Finished.
            var serverTask = ServerTaskHelper.CreateServerTask(taskName, ServerTaskStatus.Started, ServerTaskType.LDAPGroupSync, string.Empty, user?.Id);
            serverTask.CreationTime = serverTask.ModificationTime = DateTime.UtcNow;
            await _context.ServerTasks.AddAsync(serverTask);
            await _context.SaveChangesAsync();

             // An unknown server ends the sync with 204, the task marked Failed and an error audit
             // entry.
             var server = await _context.ValvarelServers.FirstOrDefaultAsync(x => x.Id == value.ValvarelServerId);
             if (server is null)
             {
                 auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                 await _context.CreateAuditLogAsync(auditLog, user);

                 serverTask.Status = ServerTaskStatus.Failed;
                 await _context.SaveChangesAsync();
                 return NoContent();
             }

             var ldapConnection = new LdapConnection
             {
                 SecureSocketLayer = server.UseSsl
             };

             try
             {
                 // 636 and 389 are the standard LDAP ports with and without SSL, matching the
                 // SecureSocketLayer flag set on the connection.
                 ldapConnection.Connect(server.Host, server.UseSsl ? 636 : 389);
                 // The bind uses LDAP version 3 and the server's stored account, whose password is
                 // kept encrypted and only decrypted for this call.
                 ldapConnection.Bind(LdapConnection.LdapV3, server.UserName,
                     StringEncryptor.Decrypt(server.Password,
                         "ENCRYPTION_KEY_PLACEHOLDER"));
             }
             catch (Exception e)
             {
                 entry.ValvarelServerId = oldValvarelServerId;
                 entry.DistinguishedName = oldDistinguishedName;

                 // A "Connect Error" message is answered with the fixed code LdapConnectionError.
                 // Any other bind or connect failure returns the exception message itself. Both
                 // paths mark the task Failed and store a localized error text.
                 if (e.Message == "Connect Error")
                 {
                     serverTask.Status = ServerTaskStatus.Failed;
                     serverTask.ErrorMessage = ExceptionHandler.GetExceptionMessage(e, user.Culture.GetLanguageEnum());
                     await _context.SaveChangesAsync();
                     return BadRequest("LdapConnectionError");
                 }
                 serverTask.Status = ServerTaskStatus.Failed;
                 serverTask.ErrorMessage = ExceptionHandler.GetExceptionMessage(e, user.Culture.GetLanguageEnum());
                 await _context.SaveChangesAsync();
                 return BadRequest(e.Message);
             }

             // The new server link and distinguished name are set only after a successful bind,
             // because the sync reads them from the entry.
             entry.ValvarelServerId = server.Id;
             entry.DistinguishedName = value.DistinguishedName;

             var ldapSyncResult = GroupHelper.LdapSync(_context, ldapConnection, entry, user,
                 server.IsInstallAppsOnNewDevices);

             // On success the group is flagged IsSyncToLDAP and the task Finished. On failure the
             // server link and distinguished name are rolled back and the task marked Failed. The
             // response body carries the sync result either way.
             if (ldapSyncResult.Result)
             {
                 auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                 auditLog.Details = entry.Name + "|" + entry.DistinguishedName;
                 await _context.CreateAuditLogAsync(auditLog, user);

                 entry.IsSyncToLDAP = true;
                 serverTask.Status = ServerTaskStatus.Finished;
             }
             else
             {
                 entry.ValvarelServerId = oldValvarelServerId;
                 entry.DistinguishedName = oldDistinguishedName;

                 auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                 await _context.CreateAuditLogAsync(auditLog, user);
                 serverTask.Status = ServerTaskStatus.Failed;
             }

            await _context.SaveChangesAsync();
            return Ok(ldapSyncResult.Result);
        }

        /// <summary>
        /// Deletes a group and, through GroupHelper.DeleteRecursively, whatever it handles beneath
        /// it. Only a caller that IsUserHasPermissionOnGroup reports as admin for this group may
        /// proceed.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(Guid id)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Delete,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Group
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Devices, auditLog: auditLog);

            var isUserHasPermissionOnGroup = await UserHelper.IsUserHasPermissionOnGroup(_context, user, id, null, GroupPermissionType.GroupProcess);

            if (!string.IsNullOrEmpty(isUserHasPermissionOnGroup.Message))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest(isUserHasPermissionOnGroup.Message);
            }

            // Passing the message check is not enough; only callers reported as admin go on.
            if (!isUserHasPermissionOnGroup.IsAdmin)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest("PermissionError");
            }

            // Children and Devices are loaded with the group, and all groups are loaded too, for
            // DeleteRecursively to work on.
            var entry = await _context.Groups
                .Include(x => x.Children)
                .Include(x => x.Devices)
                .FirstOrDefaultAsync(x => x.Id == id);

            var groups = await _context.Groups.ToListAsync();

            if (entry == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            auditLog.Details = entry.Name;

            // A false result answers 200 with false and an error audit entry, without reaching the
            // save below.
            var isSuccess = await GroupHelper.DeleteRecursively(_context, entry, groups, this.GetRemoteIpAddressInt(), user);
            if (!isSuccess)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return Ok(false);
            }

            // Clear only empties the local list; the loaded entities stay tracked by the context
            // that is saved next.
            groups.Clear();
            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, user);

            return Ok(true);
        }

        /// <summary>
        /// Moves a group under a new parent, or to the top level when parentId is Guid.Empty.
        /// Moving under a parent owned by a partner also hands the group to that owner and rebuilds
        /// the related permission rows.
        /// </summary>
        [HttpPost("{groupId}/{parentId}/move")]
        public async Task<IActionResult> MoveGroup(Guid groupId, Guid parentId)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Move,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Group
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Devices, auditLog: auditLog);

            // A group cannot become its own parent. Deeper cycles are caught by CheckIfItsParent
            // further down.
            if (groupId == parentId)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }

            var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == groupId);
            if (group == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest(checkUserAdminResponse.Message);
            }

            // These are the same rules as in Put: a restricted caller needs permission on the
            // target parent and a self-created permission on the moved group, and cannot move it
            // to the top level.
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
            {
                if (parentId == Guid.Empty || !user.PermittedGroups
                    .Any(x => x.GroupId == parentId))
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return BadRequest("PermissionError");
                }

                var permittedGroup = user.PermittedGroups
                    .FirstOrDefault(x => x.GroupId == groupId);

                if (permittedGroup is null || permittedGroup.CreatedByUserId != user.Id)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return BadRequest("PermissionError");
                }
            }

            if (parentId == Guid.Empty)
            {
                group.ParentId = null;
            }
            else
            {
                var parentGroup = await _context.Groups
                    .FirstOrDefaultAsync(x => x.Id == parentId);
                if (parentGroup == null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return NotFound();
                }

                // A non-null result means the target parent sits inside the moved group's subtree.
                var isItsParent = await CheckIfItsParent(parentGroup, group.Id);
                if (isItsParent is not null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return BadRequest();
                }

                var isUnderPartnerGroup = false;
                // The group counts as under a partner group when the parent has an owner whose
                // node set holds a reseller group. As in Post, the caller's admin response picks
                // the GetGroupArray branch, so an admin or broadly permitted caller gets the full
                // group list here.
                if (parentGroup is not null && parentGroup.UserId.HasValue)
                {
                    var partnerUser = await _context.Users.Include(x => x.PermittedGroups).FirstOrDefaultAsync(x => x.Id == parentGroup.UserId);
                    if (partnerUser is not null)
                    {
                        var groupArray = await GetGroupArray(checkUserAdminResponse, partnerUser, null);
                        if (groupArray.Any())
                        {
                            if (groupArray.Any(x => x.ResellerType != ResellerType.Undefined))
                            {
                                isUnderPartnerGroup = true;
                            }
                        }
                    }

                    if (isUnderPartnerGroup)
                    {
                        var allUsers = await _context.Users.ToListAsync();

                        var groupPermittedGroups = await _context.PermittedGroups
                                .Where(x => x.GroupId == group.Id)
                                .ToListAsync();
                        // Users who currently hold a permission on the moved group. Nothing in the
                        // permission rebuild below runs when there are none.
                        var groupPermittedUsers = groupPermittedGroups.Select(x => x.UserId).ToList();

                        if (groupPermittedUsers.Any())
                        {
                            var allPermittedPartners = allUsers.Where(x => groupPermittedUsers.Contains(x.Id));
                            // Users with the plain User role keep their permission on the group.
                            // Every other holder's permission row is removed, including rows whose
                            // user is not found.
                            var onlyUsers = allPermittedPartners.Where(x => x.Role == UserRole.User).Select(x => x.Id).ToList();
                            var partnersPermittedGroups = groupPermittedGroups.Where(x => !onlyUsers.Contains(x.UserId));

                            _context.PermittedGroups.RemoveRange(partnersPermittedGroups);
                            _context.SaveChanges();

                            // Every PermittedUsers row that points at one of those plain users is
                            // removed, whichever user holds it, before the rows are rebuilt below.
                            var partnersPermittedUsers = _context.PermittedUsers.Where(x => onlyUsers.Contains((Guid)x.PermittedUserId)).ToList();
                            _context.PermittedUsers.RemoveRange(partnersPermittedUsers);
                            _context.SaveChanges();

                            // The moved group now belongs to the parent group's owner.
                            group.UserId = parentGroup.UserId;
                            var partners = allUsers.Where(x => x.Role == UserRole.Partner)
                                                    .Select(x => x.Id);

                            // Partners holding a PermittedUsers row over the parent's owner each
                            // get a new row over every plain user who kept the group. Example:
                            // partner P over owner O, with users U1 and U2 kept, gives the new
                            // rows P→U1 and P→U2.
                            var partnerIdsPermittedOnParentOwner = _context.PermittedUsers.Where(x => x.PermittedUserId == parentGroup.UserId && partners.Contains(x.UserId))
                            .Select(x => x.UserId).ToList();

                            if (partnerIdsPermittedOnParentOwner is not null)
                                foreach (var userId in partnerIdsPermittedOnParentOwner)
                                {
                                    foreach (var permittedUserId in onlyUsers)
                                    {
                                        var newPermittedUser = new PermittedUsers
                                        {
                                            Id = Guid.NewGuid(),
                                            UserId = userId,
                                            PermittedUserId = permittedUserId
                                        };
                                        _context.PermittedUsers.Add(newPermittedUser);
                                        await _context.SaveChangesAsync();
                                    }
                                }
                        }
                    }
                }


                // The parent link is set both by id and through the parent's Children collection
                // before the final save.
                group.ParentId = parentId;

                parentGroup.Children.Add(group);

                // The parent's owner also gets a direct permission on the moved group. That row is
                // saved before UserHelper.ProcessGroupsUpwards runs.
                if (isUnderPartnerGroup)
                {
                    var permittedGroup = new PermittedGroup
                    {
                        Id = Guid.NewGuid(),
                        GroupId = group.Id,
                        UserId = parentGroup.UserId.Value
                    };

                    _context.PermittedGroups.Add(permittedGroup);
                    _context.SaveChanges();


                    UserHelper.ProcessGroupsUpwards(_context, group);

                }
            }

            await _context.SaveChangesAsync();
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = group.Name;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok(true);
        }

        /// <summary>
        /// Walks up from the candidate parent, reading each ancestor from the database, and returns
        /// the first group on the way whose ParentId equals mainId. It returns null once a group
        /// with no parent is reached. The candidate's own id is not compared, which is why callers
        /// test groupId against parentId first. Example: for the chain A &gt; B &gt; C, asking
        /// whether C may become A's parent reaches B, whose ParentId is A, so B is returned.
        /// </summary>
        private async Task<Group> CheckIfItsParent(Group parentGroup, Guid? mainId)
        {
            if (parentGroup.ParentId is not null)
            {
                if (parentGroup.ParentId == mainId)
                {
                    return parentGroup;
                }

                var itsParent =
                    await _context.Groups.FirstOrDefaultAsync(x => x.Id == parentGroup.ParentId);

                var result = await CheckIfItsParent(itsParent, mainId);
                return result;
            }

            return null;
        }

        /// <summary>
        /// Prepends the given policies to the group's policy order. Known ids get ordinals 0 to n-1
        /// in list order, and every link already stored for the group is shifted up by n. Example:
        /// existing links at 0 and 1 plus two new policies give the new ones 0 and 1 and the old
        /// ones 2 and 3.
        /// </summary>
        [HttpPost("{groupId}/policies")]
        public async Task<IActionResult> AddPolicy(Guid groupId, [FromBody] List<Guid> policyIds)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.SetPolicy,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Group
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Devices, auditLog: auditLog);

            var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == groupId);

            if (group == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            // A null body behaves like an empty list: nothing is added, nothing shifts, and the
            // audit entry still records the group.
            if (policyIds is null) policyIds = new List<Guid>();

            var auditLogValues = new List<string>();

            var ordinal = 0;
            foreach (var policyId in policyIds)
            {
                var policy = await _context.Policies.FirstOrDefaultAsync(x => x.Id == policyId);
                // Unknown policy ids are skipped without using up an ordinal.
                if (policy is not null)
                {
                    var groupPolicy = new GroupPolicy
                    {
                        GroupId = groupId,
                        PolicyId = policy.Id,
                        Ordinal = ordinal,
                        ModificationTime = DateTime.UtcNow,
                    };

                    _context.GroupPolicies.Add(groupPolicy);

                    ordinal++;
                    auditLogValues.Add(policy.Name);
                }
            }

            // This query reads the database, so the links added above are not yet in it and only
            // the stored links are shifted.
            var groupPolicies = _context.GroupPolicies.Where(x => x.GroupId == groupId);
            foreach (var gp in groupPolicies)
            {
                gp.Ordinal += ordinal;
            }

            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = group.Name + "|" + string.Join(",", auditLogValues);
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok(true);
        }

        /// <summary>
        /// Removes one policy link from a group and closes the gap in the order. Example: links at
        /// 0, 1 and 2 with the middle one removed leave 0 and 1.
        /// </summary>
        [HttpDelete("{groupId}/policies/{policyId}")]
        public async Task<IActionResult> RemovePolicy(Guid groupId, Guid policyId)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Delete,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Group
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Devices, auditLog: auditLog);

            var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == groupId);

            if (group == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var policy = await _context.Policies.FirstOrDefaultAsync(x => x.Id == policyId);
            if (policy == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var groupPolicy = await _context.GroupPolicies.FirstOrDefaultAsync(
                x => x.PolicyId == policyId && x.GroupId == groupId);

            if (groupPolicy == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            // Every link ordered after the removed one moves up by one.
            var groupPolicies = await _context.GroupPolicies.Where(x => x.GroupId == groupId && x.Ordinal > groupPolicy.Ordinal).ToListAsync();

            foreach (var gp in groupPolicies)
                gp.Ordinal--;

            // The link is removed from both navigation collections and from the set, so none of
            // them keeps it after the save.
            group.GroupPolicies.Remove(groupPolicy);
            policy.GroupPolicies.Remove(groupPolicy);
            _context.GroupPolicies.Remove(groupPolicy);

            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = group.Name + "|" + policy.Name;
            await _context.CreateAuditLogAsync(auditLog, user);

            return Ok(true);
        }

        /// <summary>
        /// Moves a policy one step later in the group's order by trading places with the link that
        /// has the next higher ordinal. It answers false when the policy is already last.
        /// </summary>
        [HttpPost("{groupId}/moveDown")]
        public async Task<IActionResult> MovePolicyDown(Guid groupId, [FromBody] GroupPolicyDto groupPolicyDto)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.PolicyMove,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Group
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Devices, auditLog: auditLog);

            var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == groupId);

            if (group == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var policy = await _context.Policies.FirstOrDefaultAsync(x => x.Id == groupPolicyDto.PolicyId);

            if (policy == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var groupPolicy = await _context.GroupPolicies.FirstOrDefaultAsync(
                x => x.PolicyId == groupPolicyDto.PolicyId && x.GroupId == groupId);

            if (groupPolicy == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var otherPolicy = await _context.GroupPolicies.Where(
                    x => x.GroupId == groupId && x.Ordinal > groupPolicy.Ordinal)
                .OrderBy(x => x.Ordinal)
                .FirstOrDefaultAsync();

            if (otherPolicy is null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                auditLog.Details = group.Name;
                await _context.CreateAuditLogAsync(auditLog, user);
                return Ok(false);
            }

            // With consecutive ordinals this is a swap. Example: the moved link at 1 and the next
            // at 2 end at 2 and 1.
            otherPolicy.Ordinal--;
            groupPolicy.Ordinal++;

            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = group.Name;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok(true);
        }

        /// <summary>
        /// Moves a policy one step earlier in the group's order. Ordinal 0 answers false without
        /// change; otherwise the link trades places with the one that has the next lower ordinal.
        /// </summary>
        [HttpPost("{groupId}/moveUp")]
        public async Task<IActionResult> MovePolicyUp(Guid groupId, [FromBody] GroupPolicyDto groupPolicyDto)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.PolicyMove,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Group
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Devices, auditLog: auditLog);

            var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == groupId);

            if (group == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var policy = await _context.Policies.FirstOrDefaultAsync(x => x.Id == groupPolicyDto.PolicyId);

            if (policy == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var groupPolicy = await _context.GroupPolicies.FirstOrDefaultAsync(
                x => x.PolicyId == groupPolicyDto.PolicyId && x.GroupId == groupId);

            if (groupPolicy == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            if (groupPolicy.Ordinal == 0)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                auditLog.Details = group.Name;
                await _context.CreateAuditLogAsync(auditLog, user);
                return Ok(false);
            }

            var otherPolicy = await _context.GroupPolicies.Where(
                    x => x.GroupId == groupId && x.Ordinal < groupPolicy.Ordinal)
                .OrderByDescending(x => x.Ordinal)
                .FirstOrDefaultAsync();

            // When no lower link is found, only the moved link's ordinal drops by one.
            if (otherPolicy is not null)
                otherPolicy.Ordinal++;

            groupPolicy.Ordinal--;

            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = group.Name;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok(true);
        }

        /// <summary>
        /// Gives the group list for the deployment page, which requires the Deploy page permission,
        /// built from the caller's node set without query filters or partner switching.
        /// </summary>
        [HttpGet("groupsByDeployments")]
        public async Task<IActionResult> GetGroupsByDeployment()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, default, PageId.Deploy);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
                return BadRequest(checkUserAdminResponse.Message);

            var groupList = new List<GroupSummaryDto>();
            var groupArray = await GetGroupArray(checkUserAdminResponse, user, null);

            var flatten = Request.Query["flatten"].ToString().ParseBoolean();
            if (flatten.HasValue && flatten.Value)
            {
                groupList = GetFlattenTree(groupArray, user);

                // A restricted caller who holds permissions keeps only directly permitted entries.
                // Everyone else always gets an "All" entry with the Root identifier at the front,
                // without the existence check that Get makes.
                if (user.PermittedGroups.Count > 0 && (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted))
                {
                    var allGroup = groupList.Join(user.PermittedGroups, groups => groups.Id, permitteds => permitteds.GroupId,
                            (groups, permitteds) => groups);

                    groupList = allGroup.ToList();
                }
                else
                {
                    var all = new GroupSummaryDto
                    {
                        Id = GroupIdentifiers.Root,
                        Name = "All"
                    };
                    groupList.Insert(0, all);
                }

                return Ok(groupList);
            }
            else
            {
                return Ok(groupList);
            }
        }

        /// <summary>
        /// Returns the caller's tree, built as in Get's tree form, with the Linux, macOS, Android
        /// and iOS groups removed.
        /// </summary>
        [HttpGet("groupsForWindowsDevice")]
        public async Task<IActionResult> GetGroupsForWindowsDevice()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, default, PageId.Deploy);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
                return BadRequest(checkUserAdminResponse.Message);

            var groupArray = await GetGroupArray(checkUserAdminResponse, user, null);

            var rootGroups = GetRootGroups(groupArray, user, false);

            // Only direct children of the root are tested. A group of those types nested under
            // another group stays in the tree.
            rootGroups.Children.RemoveRange(rootGroups.Children
                .ToList().Where(x => x.Type == GroupType.LinuxMachines || x.Type == GroupType.MacOSMachines || x.Type == GroupType.AndroidDevices || x.Type == GroupType.IOSDevices));

            return Ok(rootGroups);
        }

        /// <summary>
        /// Returns the ids of all groups flagged for LDAP user assignment, for callers with the
        /// Users page permission.
        /// </summary>
        [HttpGet]
        [Route("getAssignedGroups")]
        public async Task<IActionResult> GetAssignedGroups()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, default, PageId.Users);
            var assignedGroups = _context.Groups.Where(x => x.IsAssignedLDAPUser == true).Select(x => x.Id);
            return Ok(assignedGroups);
        }

        /// <summary>
        /// Lists reseller groups that have an owner other than the caller, sorted by name. A caller
        /// who is not an Administrator only sees those they hold a permission on. A caller who
        /// cannot be resolved gets 400.
        /// </summary>
        [HttpGet]
        [Route("getPartnerGroups")]
        public async Task<IActionResult> GetPartnerGroups()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            if (user is not null)
            {
                var resellers = _context.Groups.Include(x => x.User)
                    .Where(x => x.ResellerType != ResellerType.Undefined && x.User != null && x.UserId != user.Id)
                    .OrderBy(x => x.Name)
                    .ProjectTo<PartnerGroupDto>(_mapper.ConfigurationProvider);

                if (user.Role != UserRole.Administrator)
                {
                    var partnerPermittedGroups = _context.PermittedGroups.Where(x => x.UserId == user.Id).Select(x => x.GroupId).ToList();
                    resellers = resellers.Where(x => partnerPermittedGroups.Contains(x.Id));
                }

                return Ok(resellers);
            }

            return BadRequest();
        }

        /// <summary>
        /// Replaces the set of groups flagged for LDAP user assignment with the ids in the body.
        /// </summary>
        [HttpPost]
        [Route("assignGrouptoLDAPUser")]
        public async Task<IActionResult> SendSelectedGroups([FromBody] GroupAssignToLdapUser groupAssignToLdapUser)

        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Assign,
                AuditLogSeverity = AuditLogSeverity.Information,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.User
            };
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Users, auditLog: auditLog);

            // The old flags are cleared and saved first, so they stay cleared even if the second
            // save fails.
            await _context.Groups.Where(x => x.IsAssignedLDAPUser).ForEachAsync(x => x.IsAssignedLDAPUser = false);
            await _context.SaveChangesAsync();

            // Ids with no matching group are ignored, and listing an id twice has no further
            // effect.
            foreach (var id in groupAssignToLdapUser.IdList)
            {
                var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == id);
                if (group is not null)
                    group.IsAssignedLDAPUser = true;
            }
            await _context.SaveChangesAsync();
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok();
        }
    }
}

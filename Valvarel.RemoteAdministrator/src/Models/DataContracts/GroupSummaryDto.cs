/*
 * Represents a group as a node of a tree, with type and state flags and an optional list of child
 * groups, and maps it from Group by name matching. ParentId and Children are left out of the JSON
 * when null.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;


namespace Valvarel.RemoteAdministrator.Models.DataContracts;
    public class GroupSummaryDto
{
    public Guid Id { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public Guid? ParentId { get; set; }

    public string Name { get; set; }

    public GroupEnumeration IsDynamic { get; set; }

    public bool IsPermitted { get; set; }
    
    public bool IsSyncToLDAP { get; set; }

    public bool IsLicenseExist { get; set; }

    public bool IsMobileLinkExist { get; set; }
    public ResellerType ResellerType { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public IList<GroupSummaryDto> Children { get; set; }

    public GroupType Type { get; set; }
        
    /// <summary>
    /// Searches descendants depth-first and returns the first match in child order. The node's own
    /// Id is never compared, and a null Children ends that branch. For a tree A→B→C,
    /// A.FindRecursive(C) tests B, then recurses into B and returns C.
    /// </summary>
    public GroupSummaryDto FindRecursive(Guid id)
    {
        if (Children == null)
        {
            return null;
        }

        foreach (var child in Children)
        {
            if (child.Id == id)
            {
                return child;
            }

            var res = child.FindRecursive(id);

            // Stops at the first match found in a child's subtree and skips the remaining
            // siblings.
            if (res != null) return res;
        }

        return null;
    }

}

public class GroupSummaryDtoProfile : Profile
{
    public GroupSummaryDtoProfile()
    {
        CreateMap<Group, GroupSummaryDto>();
    }
}

/*
 * Carries a list of GUIDs; Ids stays null unless it is assigned.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class IdGuidListDto
    {
        public List<Guid> Ids { get; set; }        
    }
}

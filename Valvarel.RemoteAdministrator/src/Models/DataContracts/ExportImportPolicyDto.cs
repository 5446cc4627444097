/*
 * Holds a policy's name, the product id and version it belongs to, and its property list for
 * export or import.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class ExportImportPolicyDto
    {
        public string Name { get; set; }

        public Guid ProductId { get; set; }
        
        public string ProductVersion { get; set; }

        public IEnumerable<PolicyPropertyDto> Properties { get; set; }
    }
}

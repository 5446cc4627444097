/*
 * Wraps a batch of URL scan log entries.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UrlScanLogBundleDto : IDataContract
    {
        public ICollection<UrlScanLogEntryDto> Entries { get; set; }

        /// <summary>
        /// This check only requires the collection to exist. An empty collection passes, and
        /// entries are not validated one by one.
        /// </summary>
        public bool Validate()
        {
            return Entries != null;
        }
    }
}

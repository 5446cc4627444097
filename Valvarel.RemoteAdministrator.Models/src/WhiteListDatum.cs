/*
 * Record of a file added to a whitelist for an agent: its file name, size, how it was added, a
 * client number and its creation time, linked through AgentId and the Agent navigation.
 */
using System;


namespace Valvarel.RemoteAdministrator.Models
{
    public class WhiteListDatum
    {
        public WhiteListDatum()
        {
        }

        #region Db Properties
        public Guid Id { get; set; }
        public int ClientId { get; set; }
        public DateTime CreationTime { get; set; }
        public string FileName { get; set; }
        public long Size { get; set; }
        public WhiteListAddingType WayOfAdding { get; set; }
        public Guid AgentId { get; set; }
        #endregion

        #region Navigation Properties
        public virtual Agent Agent { get; set; }
        #endregion

    }
}

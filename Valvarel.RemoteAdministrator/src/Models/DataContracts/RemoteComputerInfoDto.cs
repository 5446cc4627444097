/*
 * Pairs a task id with a Computer, using lowercase property names.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using System;

    public class RemoteComputerInfoDto
    {
        public Guid taskId { get; set; }

        public Computer computer { get; set; }
    }
}

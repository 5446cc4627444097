/*
 * Holds a task request for agents: optional target ids, a required task type, parameters stored as
 * JSON text limited to 2000 characters, and device and group multi-select lists. The parameterless
 * constructor keeps the property defaults, while the second constructor fills the fields from an
 * ApiClientTaskSubmissionDto and turns its parameters object into JSON text with Newtonsoft.
 */
using static Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto;
using Valvarel.RemoteAdministrator.Models;  // for Valvarel.RemoteAdministrator.Models.AgentTaskType
using Newtonsoft.Json;                     // for JsonConvert
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class TaskSubmissionDto
    {
        /// <summary>
        /// Leaves both selection lists as their empty defaults instead of null.
        /// </summary>
        public TaskSubmissionDto() { }

        public TaskSubmissionDto(ApiClientTaskSubmissionDto apiClientTaskSubmissionDto)
        {
            GroupId = apiClientTaskSubmissionDto.GroupId;
            DeviceId = apiClientTaskSubmissionDto.DeviceId;
            AgentId = apiClientTaskSubmissionDto.AgentId;
            QuarantineId = apiClientTaskSubmissionDto.QuarantineId;

            Type = apiClientTaskSubmissionDto.Type;

            // Serialize the parameters object to JSON (NewtonsoftJson)
            Parameters = JsonConvert.SerializeObject(apiClientTaskSubmissionDto.Parameters);

            // Copy the multi-select properties:
            SelectedDevices = apiClientTaskSubmissionDto.SelectedDevices;
            // These assignments replace the empty-list defaults with whatever the source holds.
            SelectedGroups = apiClientTaskSubmissionDto.SelectedGroups;

            // Select All is not carried over: it is false after this constructor whatever the
            // source sent, while IsOptionChecked is copied.
            IsAllSelected = false;
            IsOptionChecked = apiClientTaskSubmissionDto.IsOptionChecked;
        }

        public Guid? GroupId { get; set; }
        public Guid? DeviceId { get; set; }
        public Guid? AgentId { get; set; }
        public Guid? QuarantineId { get; set; }

        /// <summary>
        /// An enum is a non-nullable value type, so Required passes even for its default value.
        /// </summary>
        [Required]
        public AgentTaskType Type { get; set; }

        /// <summary>
        /// The limit applies to the serialized JSON text and is checked only when model validation
        /// runs.
        /// </summary>
        [StringLength(2000, ErrorMessage = "Parameters must be max 2000 characters.")]
        public string Parameters { get; set; }

        // multi-select
        public List<Guid> SelectedDevices { get; set; } = new();
        public List<Guid> SelectedGroups  { get; set; } = new();

        // from the "Select All" checkbox
        public bool IsAllSelected { get; set; }
        public bool IsOptionChecked { get; set; }
    }
}

/*
 * Carries one setting as a key string paired with its value string.
 */
using Valvarel.RemoteAdministrator.Models;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class SettingEntryDto
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}

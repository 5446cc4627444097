namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// The public API caller's key and the console user who created it (Guid.Empty when no stored
    /// key matches).
    /// </summary>
    public class ApiKeyDto
    {
        public string Key { get; set; }
        public Guid CreatedByUserId { get; set; }

        public ApiKeyDto()
        {
        }

        public ApiKeyDto(string key)
        {
            Key = key;
        }
    }
}

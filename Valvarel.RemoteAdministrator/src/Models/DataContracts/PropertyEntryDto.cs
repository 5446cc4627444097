namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// Holds Property Entry
    /// </summary>
    public class PropertyEntryDto
    {
        /// <summary>
        /// Gets or sets the value for the policy setting
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets one of the value from <see cref="PolicyPropertyState"/>
        /// </summary>
        public PolicyPropertyState State { get; set; }
    }
}

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// Structure for holding policy properties
    /// </summary>
    public class PolicyPropertyDto
    {
        public PolicyPropertyDto()
        {
        }

        /// <summary>
        /// Copies State, Name and Value as they are. Value is typed object here but is taken from
        /// the entity.
        /// </summary>
        public PolicyPropertyDto(PolicyProperty source)
        {
            this.State = source.State;
            this.Name = source.Name;
            this.Value = source.Value;
        }

        /// <summary>
        /// Gets or sets one of the value from <see cref="PolicyPropertyState"/>
        /// </summary>
        public PolicyPropertyState State { get; set; }

        /// <summary>
        /// Gets or sets the value for the policy setting
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Gets or sets the name of the policy setting
        /// </summary>
        public string Name { get; set; }
    }
}

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using System;

    /// <summary>
    /// Represents for getting policy logs
    /// </summary>
    public class PolicyLogDto
    {
        public DateTime ModificationTime { get; set; }

        /// <summary>
        /// Gets or sets an id of user who modifed the policy
        /// </summary>
        public Guid? ModifedByUserId { get; set; }

        /// <summary>
        /// Gets or sets name for the policy log
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the old value of the policy log
        /// </summary>
        public ChangeValue OldValue { get; set; } = new ChangeValue();

        /// <summary>
        /// Gets or sets the new value of the policy log
        /// </summary>
        public ChangeValue NewValue { get; set; } = new ChangeValue();

        /// <summary>
        /// One side of a logged change, holding the value together with its property state.
        /// </summary>
        public class ChangeValue
        {
            public string Value { get; set; }

            public PolicyPropertyState State { get; set; }
        }
    }
}

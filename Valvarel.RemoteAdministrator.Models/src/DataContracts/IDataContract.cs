namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// Interface IDataContract
    /// </summary>
    public interface IDataContract
    {
        /// <summary>
        /// Validates this instance.
        /// </summary>
        /// <returns></returns>
        bool Validate();
    }
}

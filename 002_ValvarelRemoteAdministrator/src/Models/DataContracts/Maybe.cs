namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>A single value sent as an object ({ "value": ... }) rather than as a bare string.</summary>
    public class Maybe<T>
    {
        public Maybe(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}

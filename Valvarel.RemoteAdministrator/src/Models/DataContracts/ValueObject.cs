namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// One value answered as an object, { "value": ... }.
    /// </summary>
    public class ValueObject<T>
    {
        public T Value { get; set; }

        public ValueObject(T value)
        {
            Value = value;
        }
    }
}

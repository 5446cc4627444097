namespace Valvarel.RemoteAdministrator.Models;

public enum ResellerType
{
    /// <summary>
    /// The values are powers of two, so they can be combined. Full is 15.
    /// </summary>
    Undefined = 0,
    POS = 1,
    AuthorizedReseller = 2,
    Wholesaler = 4,
    Distributor = 8,
    /// <summary>
    /// Undefined is 0 and adds nothing to the OR.
    /// </summary>
    Full = Undefined | POS | AuthorizedReseller | Wholesaler | Distributor,
    /// <summary>
    /// A group kept for another user (a reseller's customer); outside Full.
    /// </summary>
    AnotherUser = 16
}

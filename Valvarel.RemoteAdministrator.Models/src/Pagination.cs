/*
 * Page-size choices stored as indexes 0–3 rather than sizes: Pagination25 is 1 and Pagination100
 * is 3.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum Pagination
{
    Pagination10=0,
    Pagination25=1,
    Pagination50=2,
    Pagination100=3,
}

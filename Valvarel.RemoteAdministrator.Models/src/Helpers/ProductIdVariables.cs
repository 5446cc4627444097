/*
 * Holds the endpoint and mobile product identifiers as static strings.
 */
namespace Valvarel.RemoteAdministrator.Models.Helpers;

public class ProductIdVariables
{
    public static string EndpointProductId = "D55A2AAF-307C-4617-8BB5-BF16068C9D79";

    public static string MobileProductId = "tr.com.valvarel.mobilesecurity";
}

using Microsoft.AspNetCore.Mvc;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class PoliciesController : Controller
    {
    }
}

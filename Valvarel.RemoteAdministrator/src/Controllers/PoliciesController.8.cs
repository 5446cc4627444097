using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class PoliciesController : Controller
    {
    }
}

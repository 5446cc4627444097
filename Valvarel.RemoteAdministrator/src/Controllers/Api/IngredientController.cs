/*
 * Exposes ingredient endpoints under a fixed API route by closing the generic controller over the
 * ingredient entity, its view model and its list view model. The class body is empty, so every
 * action and its behavior come from GenericController and change there for all controllers that
 * share it.
 */
using System.Linq.Expressions;
using AutoMapper;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Common.Constants;
using Valvarel.RemoteAdministrator.Common.Enums;
using Valvarel.RemoteAdministrator.Common.Exceptions;
using Valvarel.RemoteAdministrator.Common.Services;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.Custom.ErrosDictionary;
using Valvarel.RemoteAdministrator.Models.Models;
using Valvarel.RemoteAdministrator.ViewModels;
using Valvarel.RemoteAdministrator.ViewModels.Common;
using Valvarel.RemoteAdministrator.ViewModels.Common.Enums;
using Valvarel.RemoteAdministrator.ViewModels.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Controllers.Api
{
    /// <summary>
    /// ApiController requires attribute routing, which this route supplies, and returns 400
    /// responses on model validation failures before an action runs.
    /// </summary>
    [Route("api/ingredients")]
    [ApiController]
    public class IngredientController : GenericController<IngredientModel, IngredientVM, IngredientListVM>
    {
    }
}

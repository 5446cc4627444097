/*
 * Serves user pages by closing GenericMainController over the user entity, its view model and its
 * list view model, adding no members. Unlike the API controller, it declares no route or
 * ApiController attribute, so any routing or validation comes from the base class or the app's
 * configuration.
 */
using System.Linq.Expressions;
using AutoMapper;
using Valvarel.RemoteAdministrator.Common.Constants;
using Valvarel.RemoteAdministrator.Common.Enums;
using Valvarel.RemoteAdministrator.Common.Services;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.Enums;
using Valvarel.RemoteAdministrator.Models.Models;
using Valvarel.RemoteAdministrator.ViewModels;
using Valvarel.RemoteAdministrator.ViewModels.Common;
using Valvarel.RemoteAdministrator.ViewModels.Common.Enums;
using Valvarel.RemoteAdministrator.ViewModels.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Valvarel.RemoteAdministrator.Common;
using Microsoft.AspNetCore.Authorization;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public class UsersController : GenericMainController<UserModel, UserVM, UserListVM>
    {
    }
}

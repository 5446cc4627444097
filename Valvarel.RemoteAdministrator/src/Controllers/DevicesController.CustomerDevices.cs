/*
 * Exposes device endpoints for moving devices between groups and customers, listing and searching
 * them, importing them from an uploaded spreadsheet and exporting a filtered list as an Excel
 * workbook. Every action first loads the calling user through the users service, because the
 * device and server services scope their work to that user. All and Export share the same
 * filter-building steps: column search values from a data-table request become optional customer,
 * direct-access, online and server-name filters, which narrow the device set before it is paged or
 * rendered. Export then passes the rows to ExportToBytes, which writes a fixed nine-column sheet.
 */
using System.Linq.Expressions;
using Valvarel.RemoteAdministrator.Common.Attributes;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.Request;
using Valvarel.RemoteAdministrator.Models.Response;
using Valvarel.RemoteAdministrator.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using OfficeOpenXml;
using Valvarel.RemoteAdministrator.Services.ExcelManager;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public partial class DevicesController : Controller
    {
        /// <summary>
        /// Injected services; the constructor rejects a null for any of them, so the actions never
        /// check these fields before use.
        /// </summary>
        private readonly IUsersService _usersService;
        private readonly IDevicesService _devicesService;
        private readonly IValvarelServersService _serversService;
        private readonly ILogger<DevicesController> _logger;

        #region SingleService
        /// <summary>
        /// Throws ArgumentException naming the missing dependency, so a misregistered service fails
        /// when the controller is built rather than partway through a request.
        /// </summary>
        public DevicesController(IDevicesService devicesService,
            IUsersService usersService,
            IValvarelServersService serversService,
            ILogger<DevicesController> logger)
        {
            _usersService = usersService ?? throw new ArgumentException(nameof(usersService));
            _devicesService = devicesService ?? throw new ArgumentException(nameof(devicesService));
            _serversService = serversService ?? throw new ArgumentException(nameof(serversService));
            _logger = logger ?? throw new ArgumentException(nameof(logger));
        }
        #endregion

        #region Api
        /// <summary>
        /// Moves one device into the group in request.GroupId, using the servers under the caller's
        /// department. An InvalidOperationException from the service becomes 409 with its message.
        /// Any other failure is logged and becomes 422.
        /// </summary>
        [Authorize(Policy = PolicyNamesEnum.IGNORE_CUSTOMER_CLAIM)]
        [HttpPost("{id}/movetogroup"), RequestSizeLimit(5_000_000), RequestFormLimits(MultipartBodyLengthLimit = 5_000_000), ValidateModel]
        public async Task<IActionResult> MoveToGroup(Guid id, [FromForm(Name = "model")] DeviceMoveRequest request)
        {
            try
            {
                // The caller is loaded with tracking, and its DepartmentId selects which servers
                // are handed to the move.
                var user = await _usersService.GetByIdAsync(CurrentUserId, asTracking: true);
                var _serverDtos = await _serversService.GetAllbyCustomerParentIdAsync(user.DepartmentId, asTracking: false);

                await _devicesService.MoveToGroupAsync(id, request.GroupId, currentUserId: CurrentUserId, _serverDtos);
                return Ok();
            }
            catch (InvalidOperationException ex)
            {
                return Conflict(ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MoveToGroup DevicesController");
                return UnprocessableEntity();
            }
        }

        /// <summary>
        /// Same flow as MoveToGroup, but targets request.CustomerId and passes the whole user
        /// object to the service instead of only the id.
        /// </summary>
        [Authorize(Policy = PolicyNamesEnum.IGNORE_CUSTOMER_CLAIM)]
        [HttpPost("{id}/movetocustomer"), RequestSizeLimit(5_000_000), RequestFormLimits(MultipartBodyLengthLimit = 5_000_000), ValidateModel]
        public async Task<IActionResult> MoveToCustomer(Guid id, [FromForm(Name = "model")] DeviceMoveRequest request)
        {
            try
            {
                var user = await _usersService.GetByIdAsync(CurrentUserId!, asTracking: true);
                var _serverDtos = await _serversService.GetAllbyCustomerParentIdAsync(user!.DepartmentId, asTracking: false);

                await _devicesService.MoveToCustomerAsync(id, request.CustomerId, user: user, serversDto: _serverDtos);
                return Ok();
            }
            catch (InvalidOperationException ex)
            {
                return Conflict(ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MoveToCustomer DevicesController");
                return UnprocessableEntity();
            }
        }

        /// <summary>
        /// Returns one page of devices for a data-table grid as JSON. Filters are read from the
        /// column search values, applied to the user-scoped device set, and then paging and sorting
        /// are left to GetAll.
        /// </summary>
        [Authorize(Policy = PolicyNamesEnum.IGNORE_CUSTOMER_CLAIM)]
        [HttpPost("all"), RequestSizeLimit(5_000_000), RequestFormLimits(MultipartBodyLengthLimit = 5_000_000)]
        public async Task<IActionResult> All([FromForm(Name = "model")] DataTableRequestQuery query,
            CancellationToken cancellationToken)
        {
            try
            {
                var masterUser = await _usersService.GetByIdAsync(CurrentUserId!, asTracking: false);
                // Returns 404 when the current user id no longer resolves, before any filter is
                // parsed.
                if (masterUser == null) return NotFound();

                #region Filters

                // Stays null unless the DirectAccess column has a non-blank search value, so an
                // absent filter is kept apart from an explicit false.
                bool? directAccess = null;

                // TryParse && isActive maps "true" to true and both "false" and unparsable text
                // such as "abc" to false. A filter value that is present therefore always yields a
                // non-null flag.
                if (query.columns!.Any(x => x.name == "DirectAccess" && !string.IsNullOrWhiteSpace(x.search!.value)))
                    directAccess = bool.TryParse(query.columns!.Where(x => x.name == "DirectAccess").Select(x => x.search!.value).First(), out var isActive) && isActive;

                bool? isOnline = null;

                // Same parsing as DirectAccess: "True" gives true, and any other non-blank text
                // gives false.
                if (query.columns!.Any(x => x.name == "IsOnline" && !string.IsNullOrWhiteSpace(x.search!.value)))
                    isOnline = bool.TryParse(query.columns!.Where(x => x.name == "IsOnline").Select(x => x.search!.value).First(), out var isActive) && isActive;

                Guid? customerId = null;
                List<string>? valvarelServerNames = null;

                // For a master user with reportServerFilterValues set, the CustomerName search is
                // turned into server names. For everyone else it is parsed as a customer Guid.
                if (query.columns!.Any(x => x.name == "CustomerName" && !string.IsNullOrWhiteSpace(x.search!.value)))
                {
                    var values = query.columns!.Where(x => x.name == "CustomerName").Select(x => x.search!.value).First();

                    if (masterUser.IsMaster && !string.IsNullOrEmpty(query.reportServerFilterValues))
                    {
                        // An empty first CustomerName value falls back to the comma list: "s1,s2"
                        // becomes ["s1","s2"]. Otherwise only that single value is used as a
                        // server name.
                        if (string.IsNullOrEmpty(values))
                        {
                            valvarelServerNames = query.reportServerFilterValues!.Split(",").ToList();
                        }
                        else
                        {
                            valvarelServerNames = new List<string>() { values };
                        }
                    }
                    else
                        customerId = masterUser != null && !string.IsNullOrWhiteSpace(values) && Guid.TryParse(values, out var guidId) ? guidId : null;
                }

                #endregion

                #region _devices
                // Server names, when present, go to the service query. The remaining filters are
                // added afterwards by composing Where clauses.
                var _devices = await _devicesService.GetAsync(masterUser!, id: null,
                    ignoreQueryFilters: false, asTracking: false, includeProperties: new(), chomarserverNames: valvarelServerNames);

                // Each filter below adds another Where, so they combine with AND; a null filter
                // adds nothing.
                var search = _devices.AsQueryable();

                if (customerId.HasValue)
                {
                    search = search.Where(x => x.CustomerId == customerId.Value);
                }

                if (directAccess != null)
                {
                    search = search.Where(x => x.DirectAccess == directAccess);
                }

                if (isOnline != null)
                {
                    search = search.Where(x => x.IsOnline == isOnline);
                }

                #endregion

                // Logs the whole request object as structured data before the paged query runs.
                _logger.LogInformation("REQUEST DATA: Valvarel Devices all: {@query}", query);

                var response = await _devicesService.GetAll(masterUser!, search, query, cancellationToken);

                return Json(response);

            }
            catch (OperationCanceledException ex)
            {
                _logger.LogError(ex, "All DevicesController EXCEPTION OperationCanceledException");
                return BadRequest(new { message = $"Connection problem via wi-fi network. Please try again." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "All DevicesController");
                return UnprocessableEntity();
            }
        }

        /// <summary>
        /// Returns the caller's devices whose Name contains request.DeviceName as a substring,
        /// wrapped as { data = [...] }. An empty DeviceName matches every device.
        /// </summary>
        [HttpPost("search"), RequestSizeLimit(5_000_000), RequestFormLimits(MultipartBodyLengthLimit = 5_000_000), ValidateModel]
        public async Task<IActionResult> Search([FromForm(Name = "model")] DeviceSearchRequest request)
        {
            try
            {
                var user = await _usersService.GetByIdAsync(CurrentUserId, asTracking: false);

                // No customer or group restriction is passed, so the result covers every device
                // the service lets this user see.
                var devices = await _devicesService.GetAsync(user!, id: null, asTracking: false,
                    ignoreQueryFilters: false, includeProperties: new(), customerId: null, groupId: null);

                var result = devices.Where(x => x.Name!.Contains(request.DeviceName!)).ToList();

                return Ok(new { data = result });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Search DevicesController");
                return UnprocessableEntity();
            }
        }



        /// <summary>
        /// Moves a device to a customer and a group in one call. Unlike the other move actions it
        /// carries only the class-level Authorize, and it answers 404 when the caller cannot be
        /// loaded.
        /// </summary>
        [HttpPost("{id}/moveto"), RequestSizeLimit(5_000_000), RequestFormLimits(MultipartBodyLengthLimit = 5_000_000), ValidateModel]
        public async Task<IActionResult> MoveTo(Guid id, [FromForm(Name = "model")] DeviceMoveRequest request)
        {
            try
            {
                var user = await _usersService.GetByIdAsync(CurrentUserId, asTracking: true);
                if (user == null) return NotFound();

                await _devicesService.MoveToAsync(id, request.CustomerId, request.GroupId, user: user!);
                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MoveTo DevicesController");
                return UnprocessableEntity();
            }
        }


        /// <summary>
        /// Imports devices from an uploaded spreadsheet. The file is buffered into a files record
        /// and handed to the service together with the target customer and group.
        /// </summary>
        [Authorize(Policy = PolicyNamesEnum.IGNORE_CUSTOMER_CLAIM)]
        [HttpPost("uploaddevices")]
        [RequestSizeLimit(5_000_000), RequestFormLimits(MultipartBodyLengthLimit = 5_000_000)]
        public async Task<IActionResult> AddDevices(IFormFile file, [FromForm(Name = "model")] DeviceUploadRequest request, CancellationToken cancellationToken)
        {
            try
            {
                // Query filters are ignored and the Department navigation is included, so the
                // caller is found even when normal filters would hide it.
                var currentUser = await _usersService.GetByIdAsync(CurrentUserId, asTracking: true, ignoreQueryFilters: true, includeProperties: new() { nameof(User.Department) });
                if (currentUser == null) return NotFound();

                // With neither target given, the import goes to the caller's own department:
                // CustomerId null and GroupId null make CustomerId equal DepartmentId.
                if (request.CustomerId == null && request.GroupId == null)
                {
                    request.CustomerId = currentUser.DepartmentId;
                }

                // filename keeps only the text before the first dot, so "devices.v2.xlsx" becomes
                // "devices". contentType is fixed no matter what was uploaded.
                var memoryStreamData = new files
                {
                    filename = file.FileName.Split(".")[0],
                    contentType = "application/xlsx",
                    FileContents = new byte[file.OpenReadStream().Length],
                    FileSize = file.OpenReadStream().Length
                };

                // The upload is copied into a MemoryStream only to learn its length. The bytes
                // themselves are then read from a fresh stream into a buffer of that size, which
                // replaces the placeholder array.
                MemoryStream ms = new();
                file.OpenReadStream().CopyTo(ms);
                var content = new byte[ms.Length];
                await file.OpenReadStream().ReadAsync(content, cancellationToken: cancellationToken);
                memoryStreamData.FileContents = content;

                await _devicesService.AddCustomerDevicesFromDataBaseAsync(memoryStreamData, currentUser, request.CustomerId, request.GroupId, cancellationToken);

                return Ok();
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogError(ex, "AddDevices DevicesController EXCEPTION OperationCanceledException");
                return BadRequest(new { message = $"Connection problem via wi-fi network. Please try again." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AddDevices DevicesController");
                return UnprocessableEntity();
            }
        }

        /// <summary>
        /// Builds the same filtered device set as All and returns it as an Excel workbook download.
        /// It returns null when the user is missing and rethrows after logging, instead of mapping
        /// errors to status codes.
        /// </summary>
        [HttpPost("exports")]
        [RequestSizeLimit(5_000_000), RequestFormLimits(MultipartBodyLengthLimit = 5_000_000)]
        public async Task<FileResult?> Export([FromForm(Name = "model")] DataTableRequestQuery query,
            CancellationToken token)
        {
            try
            {
                var masterUser = await _usersService.GetByIdAsync(CurrentUserId!, asTracking: false);
                if (masterUser == null) return null!;

                #region Filters
                // The filter region repeats All exactly, so the export contains the same rows the
                // grid shows for this request.
                bool? directAccess = null;

                if (query.columns!.Any(x => x.name == "DirectAccess" && !string.IsNullOrWhiteSpace(x.search!.value)))
                    directAccess = bool.TryParse(query.columns!.Where(x => x.name == "DirectAccess").Select(x => x.search!.value).First(), out var isActive) && isActive;

                bool? isOnline = null;

                if (query.columns!.Any(x => x.name == "IsOnline" && !string.IsNullOrWhiteSpace(x.search!.value)))
                    isOnline = bool.TryParse(query.columns!.Where(x => x.name == "IsOnline").Select(x => x.search!.value).First(), out var isActive) && isActive;

                Guid? customerId = null;
                List<string>? valvarelServerNames = null;

                if (query.columns!.Any(x => x.name == "CustomerName" && !string.IsNullOrWhiteSpace(x.search!.value)))
                {
                    var values = query.columns!.Where(x => x.name == "CustomerName").Select(x => x.search!.value).First();

                    if (masterUser.IsMaster && !string.IsNullOrEmpty(query.reportServerFilterValues))
                    {
                        if (string.IsNullOrEmpty(values))
                        {
                            valvarelServerNames = query.reportServerFilterValues!.Split(",").ToList();
                        }
                        else
                        {
                            valvarelServerNames = new List<string>() { values };
                        }
                    }
                    else
                        customerId = masterUser != null && !string.IsNullOrWhiteSpace(values) && Guid.TryParse(values, out var guidId) ? guidId : null;
                }
                #endregion

                #region _devices
                var _devices = await _devicesService.GetAsync(masterUser!, id: null,
                    ignoreQueryFilters: false, asTracking: false, includeProperties: new(), chomarserverNames: valvarelServerNames);

                var search = _devices.AsQueryable();

                if (customerId.HasValue)
                {
                    search = search.Where(x => x.CustomerId == customerId.Value);
                }

                if (directAccess != null)
                {
                    search = search.Where(x => x.DirectAccess == directAccess);
                }

                if (isOnline != null)
                {
                    search = search.Where(x => x.IsOnline == isOnline);
                }
                #endregion

                // The values from Needforgot and Execute are passed to GetAll as natija and
                // datalength, with isAction true and exceltopdf false, to select the export form
                // of the results.
                Models.Custom _custom = new();
                var entecutiongroup = _custom.Needforgot();
                var actions = _custom.Execute();
                var dataresult = await _devicesService.GetAll(masterUser!, devices: search, query: query, exceltopdf: false, natija: entecutiongroup, datalength: actions, isAction: true, cancellationToken: token);
                // The workbook bytes come from the results list, one row per device, in the order
                // GetAll returns them.
                var bytes = ExportToBytes(dataresult.results);
                // The Guid prefix gives each download a distinct name, for example
                // "<guid>-Devices.xls".
                return  File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"{Guid.NewGuid()}-Devices.xls");

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Export DevicesController");
                throw;
            }
        }

        /// <summary>
        /// Only true renders as "Yes"; false and null both render as "No".
        /// </summary>
        public string CheckChange(bool? check)
        {
            return check == true ? "Yes" : "No";
        }

        /// <summary>
        /// Writes a single "DeviceSheet" worksheet. Row 1 holds headers taken from the keys of the
        /// first result, and rows 2 onward hold one result each. Exactly nine key/value pairs per
        /// result are read, by position, into columns A to I. An empty list throws on datas[0], and
        /// a result with fewer than nine pairs throws on First().
        /// </summary>
        byte[] ExportToBytes(List<Models.DataTable> datas)
        {
            byte[] result;

            using (var memoryStream = new MemoryStream())
            {
                using (var package = new ExcelPackage(memoryStream))
                {
                    ExcelWorksheet worksheet = package.Workbook.Worksheets.Add("DeviceSheet");

                    // Headers come only from datas[0], so every row is assumed to list its keys in
                    // the same order. Each of the nine columns is set to width 40.
                    worksheet.Cells[$"A1"].Value = datas[0].data.Select(x => x.key).First();
                    worksheet.Column(1).Width = 40;
                    worksheet.Cells[$"B1"].Value = datas[0].data.Select(x => x.key).Skip(1).First();
                    worksheet.Column(2).Width = 40;
                    worksheet.Cells[$"C1"].Value = datas[0].data.Select(x => x.key).Skip(2).First();
                    worksheet.Column(3).Width = 40;
                    worksheet.Cells[$"D1"].Value = datas[0].data.Select(x => x.key).Skip(3).First();
                    worksheet.Column(4).Width = 40;
                    worksheet.Cells[$"E1"].Value = datas[0].data.Select(x => x.key).Skip(4).First();
                    worksheet.Column(5).Width = 40;
                    worksheet.Cells[$"F1"].Value = datas[0].data.Select(x => x.key).Skip(5).First();
                    worksheet.Column(6).Width = 40;
                    worksheet.Cells[$"G1"].Value = datas[0].data.Select(x => x.key).Skip(6).First();
                    worksheet.Column(7).Width = 40;
                    worksheet.Cells[$"H1"].Value = datas[0].data.Select(x => x.key).Skip(7).First();
                    worksheet.Column(8).Width = 40;
                    worksheet.Cells[$"I1"].Value = datas[0].data.Select(x => x.key).Skip(8).First();
                    worksheet.Column(9).Width = 40;
                    int a = 0;
                    // Row j holds datas[j - 2], tracked by a; for 3 results, rows 2, 3 and 4 are
                    // filled from datas[0], datas[1] and datas[2].
                    for (int j = 2; j < datas.Count + 2; j++)
                    {
                        worksheet.Cells[$"A{j}"].Value = datas[a].data.Select(x => x.value).First().ToString();
                        worksheet.Cells[$"B{j}"].Value = datas[a].data.Select(x => x.value).Skip(1).First().ToString();
                        worksheet.Cells[$"C{j}"].Value = datas[a].data.Select(x => x.value).Skip(2).First().ToString();
                        // Columns D, E, F and H are treated as booleans: the value's text goes
                        // through Convert.ToBoolean, so "True" becomes "Yes" and "False" becomes
                        // "No". Text that is not a boolean throws FormatException.
                        worksheet.Cells[$"D{j}"].Value = CheckChange(Convert.ToBoolean(datas[a].data.Select(x => x.value).Skip(3).First().ToString()));
                        worksheet.Cells[$"E{j}"].Value = CheckChange(Convert.ToBoolean(datas[a].data.Select(x => x.value).Skip(4).First().ToString()));
                        worksheet.Cells[$"F{j}"].Value = CheckChange(Convert.ToBoolean(datas[a].data.Select(x => x.value).Skip(5).First().ToString()));
                        worksheet.Cells[$"G{j}"].Value = datas[a].data.Select(x => x.value).Skip(6).First().ToString();
                        worksheet.Cells[$"H{j}"].Value = CheckChange(Convert.ToBoolean(datas[a].data.Select(x => x.value).Skip(7).First().ToString()));
                        worksheet.Cells[$"I{j}"].Value = datas[a].data.Select(x => x.value).Skip(8).First().ToString();
                        a++;
                    }


                    package.Save();
                }

                // ToArray copies the buffer before memoryStream is disposed, so the returned array
                // outlives the stream.
                result = memoryStream.ToArray();
            }

            return result;
        }
        #endregion
    }
}

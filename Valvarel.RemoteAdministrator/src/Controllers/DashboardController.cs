/*
 * Serves the dashboard's JSON endpoints: CPU and memory counters, threat and device statistics,
 * license widgets and a thirty-day threat series, all read through the injected database context
 * and mapper. Most endpoints first resolve the signed-in user and run a page permission check and
 * an admin check. They then narrow an entity query by group ids. Partner group ids from the
 * request are used when any are returned; otherwise the user's own permitted groups are used,
 * unless the user is admin or permitted. The thirty-day endpoint stores its result as a serialized
 * setting, slides and refreshes that cached series on later calls, and builds it from raw SQL only
 * when no usable cache is found. Results go out as parallel label and data lists, or through the
 * shared data-table helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Data.Common;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Native;
using Valvarel.RemoteAdministrator.Common.Core;
using System.Runtime.InteropServices;

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user except the UTC time check, which opts out with
    /// AllowAnonymous. The route prefix is taken from the controller name, and the actions are left
    /// out of API explorer output.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class DashboardController : Controller
    {
        /// <summary>
        /// One context serves all queries of a request. The thirty-day endpoint and GetDayByDay
        /// change entities tracked on it, and its SaveChangesAsync calls persist whatever it is
        /// tracking at that moment.
        /// </summary>
        private readonly ValvarelDbContext _context;
        /// <summary>
        /// Its configuration provider is what ProjectTo uses to turn entity queries into DTO
        /// queries, so the mapping runs inside the database query rather than on loaded entities.
        /// </summary>
        private readonly IMapper _mapper;

        /// <summary>
        /// Both dependencies come from the container and nothing else is set up here, so each
        /// action builds its own queries from scratch.
        /// </summary>
        public DashboardController(ValvarelDbContext context, IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
        }

        /// <summary>
        /// Returns a fixed greeting with no database access. The method contains no await, so it
        /// completes synchronously despite being async.
        /// </summary>
        [HttpGet("hello")]
        public async Task<IActionResult> HelloJson()
        {
            return Ok(new
            {
                Value = @"Hello, World!"
            });
        }

        /// <summary>
        /// Reads the version of the entry assembly, not of this controller's assembly, and returns
        /// it as a dotted string.
        /// </summary>
        [HttpGet("getAppVersion")]
        public async Task<IActionResult> GetAppVersion()
        {
            return Ok(new
            {
                Value = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()
            });
        }

        [HttpGet("charts/{name}")]
        public async Task<IActionResult> GetChartData(string name)
        {
            // Only the name DailyThreats, compared case-insensitively, selects a data source. Any
            // other name leaves this null and the request ends with 404.
            ChartDataSource labelsAndData = null;

            if (string.Equals(name, "DailyThreats", StringComparison.OrdinalIgnoreCase))
            {
                labelsAndData = new DailyThreatsChartDataSource(_context);
            }

            if (labelsAndData == null)
            {
                return NotFound();
            }
            // Labels are read as a property and the data sets are awaited from the source; both go
            // back together as one object with labels and dataSets.
            var labels = labelsAndData.Labels;
            var dataSets = await labelsAndData.GetDataAsync();

            return Ok(new { labels, dataSets });
        }

        [HttpGet("counters/cpu")]
        public async Task<IActionResult> GetCpuUsageCounter()
        {
            // CheckUser runs on the found user before the admin check. This endpoint answers a
            // failed admin check with Forbid, unlike the threat endpoints, which return 400 with
            // the message. A non-empty message counts as failure here even for an admin.
            var loggedInUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUser(_context, loggedInUser);
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, loggedInUser.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message) || !checkUserAdminResponse.IsAdmin)
            {
                return Forbid();
            }

            // Each global CPU sample is rounded up to a whole percent, so 12.1 becomes 13 and 0.2
            // becomes 1. The process samples are rounded the same way.
            int[] theData = SystemInfo.GlobalCpuUsageCounter().GetValues().Select(x => (int)Math.Ceiling(x)).ToArray();
            // Fill with data.
            int[] cmraData = SystemInfo.ProcessCpuUsageCounter().GetValues().Select(x => (int)Math.Ceiling(x)).ToArray();
            // The process series is capped, sample by sample, at the global series, so the process
            // line never plots above the total: a process value of 14 against a total of 13
            // becomes 13. The loop indexes theData by the process array's length, so the global
            // counter must yield at least as many samples.
            for (int i = 0; i < cmraData.Length; i++)
            {
                if (cmraData[i] > theData[i])
                {
                    cmraData[i] = theData[i];
                }
            }
            // Two named series are sent in the order TotalUsage then CMRA, and the client receives
            // them in that order.
            var array = new object[]
            {
                new
                {
                    title = "TotalUsage",
                    data = theData
                },
                new
                {
                    title = "CMRA",
                    data = cmraData
                }
            };
            // The labels are thirty empty strings, one per expected sample, so the chart draws its
            // points without captions.
            var items = new
            {
                labels = new
                {
                    values = Enumerable.Repeat(string.Empty, 30).ToArray()
                },
                dataProperties = array
            };

            return Ok(items);
        }

        [HttpGet("counters/memory")]
        public async Task<IActionResult> GetMemoryUsageCounter()
        {
            // Same user, CheckUser and admin gate as the CPU counter, again answered with Forbid
            // when it fails.
            var loggedInUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUser(_context, loggedInUser);
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, loggedInUser.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message) || !checkUserAdminResponse.IsAdmin)
            {
                return Forbid();
            }

            // dwLength must hold the structure size before the call, as GlobalMemoryStatusEx
            // requires, or the call fails.
            var memInfo = new Kernel32.MEMORYSTATUSEX
            {
                dwLength = (uint)Marshal.SizeOf(typeof(Kernel32.MEMORYSTATUSEX))
            };

            // Default total memory size to 1 bytes (to avoid DivideByZero exception)
            ulong totalMemorySize = 1;
            // If the native call fails, totalMemorySize stays at 1, and the process percentages
            // below are computed against that single unit.
            if (Kernel32.GlobalMemoryStatusEx(ref memInfo))
            {
                totalMemorySize = memInfo.ullTotalPhys;
            }

            // The global counter is already a percentage and is only rounded up. The process value
            // is turned into a share of physical memory: 100 times the value over the total, in
            // the same unit, rounded up. For example, 512 out of 8192 gives 6.25, which becomes 7.
            int[] theData = SystemInfo.GlobalMemoryUsageCounter().GetValues().Select(x => (int)Math.Ceiling(x)).ToArray();
            // Fill with data.
            int[] cmraData = SystemInfo.ProcessMemoryUsageCounter().GetValues().Select(x => (int)Math.Ceiling(100 * x / totalMemorySize)).ToArray();
            // Same two-series shape as the CPU counter, so the client can draw either counter with
            // one chart layout.
            var array = new object[]
            {
                new
                {
                    title = "TotalUsage",
                    data = theData
                },
                new
                {
                    title = "CMRA",
                    data = cmraData
                }
            };
            // As with CPU, thirty blank labels accompany the two series.
            var items = new
            {
                labels = new
                {
                    values = Enumerable.Repeat(string.Empty, 30).ToArray()
                },
                dataProperties = array
            };

            return Ok(items);
        }

        [HttpGet("threats/latest")]
        public async Task<IActionResult> GetLatestThreats()
        {
            // The user must pass the permission check for the threat logs page before any query is
            // built.
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ThreadLogs);

            // A non-empty message from the admin check ends the request with 400. Its IsAdmin and
            // IsPermitted flags decide the group filtering further down.
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            // The base query covers all file scan entries with their agents. It is narrowed below
            // before anything is read.
            IQueryable<FileScanLogEntry> fileScanLogEntryQuery = _context.FileScanLogEntries.Include(x => x.Agent);

            var partnerPermittedGroupIds = new List<Guid>();
            try
            {
                // Partner group ids are read from the request. Any exception there becomes a 400
                // carrying its message. The cast requires the helper to return a List<Guid> at run
                // time.
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            // When the request yields partner group ids, they narrow the query even for admins.
            // Otherwise only users who are neither admin nor permitted are narrowed to their own
            // permitted groups. A null expression from the helper leaves the query as it was.
            if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
            {
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {
                    Expression<Func<FileScanLogEntry, bool>> whereExpression = ExpressionHelper.FileScanLogEntryCreateWhereExpressionForGroupId
                        (_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);
                    if (whereExpression != null)
                    {
                        fileScanLogEntryQuery = fileScanLogEntryQuery.Where(whereExpression);
                    }
                }
            }
            else
            {
                Expression<Func<FileScanLogEntry, bool>> whereExpression = ExpressionHelper.FileScanLogEntryCreateWhereExpressionForGroupId
                    (_context, partnerPermittedGroupIds, user?.Culture);
                if (whereExpression != null)
                {
                    fileScanLogEntryQuery = fileScanLogEntryQuery.Where(whereExpression);
                }
            }

            // The ten newest entries by DetectedAt are projected in the database into nested
            // threat, device and agent objects, so only those columns are read.
            var latestThreats = await fileScanLogEntryQuery.OrderByDescending(x => x.DetectedAt).Take(10)
                .Select(x => new
                {
                    x.Id,
                    x.DetectedAt,
                    Threat = new
                    {
                        Id = x.ThreatId,
                        x.Threat.Name
                    },
                    Device = new
                    {
                        Id = x.Agent.DeviceId,
                        x.Agent.Device.Name,
                        Agent = new
                        {
                            Id = x.AgentId,
                            x.Agent.Type
                        }
                    }
                })
                .ToArrayAsync();

            return Ok(latestThreats);
        }

        [HttpGet("threats/top")]
        public async Task<IActionResult> GetTopThreats()
        {
            // Get logged-in user and control permission
            var user = await this.FindAuthenticatedUserAsync(_context);
            // Returns two totals, file scan entries and URL scan entries, each narrowed by the
            // same partner-or-own-groups rule as the latest-threats endpoint.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ThreadLogs);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            // AsNoTracking is used because the entries are only counted and never changed.
            var fileScanLogEntryQuery = _context.FileScanLogEntries.Include(x => x.Agent).AsNoTracking();

            var partnerPermittedGroupIds = new List<Guid>();
            try
            {
                // The partner id lookup is read once and reused for both the file and URL filters;
                // an exception from it ends the request with 400.
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
            {
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {
                    Expression<Func<FileScanLogEntry, bool>> whereExpression = ExpressionHelper.FileScanLogEntryCreateWhereExpressionForGroupId
                  (_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);
                    if (whereExpression != null)
                    {
                        fileScanLogEntryQuery = fileScanLogEntryQuery.Where(whereExpression);
                    }
                }
            }
            else
            {
                Expression<Func<FileScanLogEntry, bool>> whereExpression = ExpressionHelper.FileScanLogEntryCreateWhereExpressionForGroupId
                    (_context, partnerPermittedGroupIds, user?.Culture);
                if (whereExpression != null)
                {
                    fileScanLogEntryQuery = fileScanLogEntryQuery.Where(whereExpression);
                }
            }

            // LongCountAsync keeps the count as a long, matching the List<long> the totals are
            // sent in.
            var fileCount =  await fileScanLogEntryQuery.LongCountAsync();

            // The URL query repeats the same branch with the URL-specific expression builder, so
            // both totals cover the same set of groups.
            var urlScanLogEntryQuery = _context.UrlScanLogEntries.Include(x => x.Agent).AsNoTracking();

            if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
            {
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {
                    Expression<Func<UrlScanLogEntry, bool>> whereExpression = ExpressionHelper.UrlScanLogEntryCreateWhereExpressionForGroupId
                    (_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);
                    if (whereExpression != null)
                    {
                        urlScanLogEntryQuery = urlScanLogEntryQuery.Where(whereExpression);
                    }
                }
            }
            else
            {
                Expression<Func<UrlScanLogEntry, bool>> whereExpression = ExpressionHelper.UrlScanLogEntryCreateWhereExpressionForGroupId
                    (_context, partnerPermittedGroupIds, user?.Culture);
                if (whereExpression != null)
                {
                    urlScanLogEntryQuery = urlScanLogEntryQuery.Where(whereExpression);
                }
            }

            var urlCount = await urlScanLogEntryQuery.LongCountAsync();

            // labels and dataProperties are parallel lists: index 0 pairs File with the file
            // count, and index 1 pairs Url with the URL count.
            var labels = new List<string>()
            {
                "File",
                "Url"
            };

            var dataProperties = new List<long>() {
                fileCount,
                urlCount
            };

            var items = new
            {
                labels,
                dataProperties
            };

            return Ok(items);
        }


        [HttpGet("threats/top/datatable")]
        public async Task<IActionResult> GetTopThreatsDatatable()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            // This endpoint does not read partner group ids. Only users who are neither admin nor
            // permitted are narrowed, and then only to their own permitted groups.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ThreadLogs);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            IQueryable<FileScanLogEntry> fileScanLogEntryQuery = _context.FileScanLogEntries.Include(x => x.Agent);

            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
            {
                Expression<Func<FileScanLogEntry, bool>> whereExpression = ExpressionHelper.FileScanLogEntryCreateWhereExpressionForGroupId
                    (_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);
                if (whereExpression != null)
                {
                    fileScanLogEntryQuery = fileScanLogEntryQuery.Where(whereExpression);
                }
            }

            IQueryable<UrlScanLogEntry> urlScanLogEntryQuery = _context.UrlScanLogEntries.Include(x => x.Agent);

            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
            {
                Expression<Func<UrlScanLogEntry, bool>> whereExpression = ExpressionHelper.UrlScanLogEntryCreateWhereExpressionForGroupId
                    (_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);
                if (whereExpression != null)
                {
                    urlScanLogEntryQuery = urlScanLogEntryQuery.Where(whereExpression);
                }
            }

            // Each side groups by threat name and modification time, counts the entries in each
            // group and keeps the ten groups with the largest counts.
            var left = fileScanLogEntryQuery.GroupBy(x => new { Name = x.Threat.Name, ModificationTime = x.Threat.ModificationTime })
                .Select(x => new { x.Key.Name, x.Key.ModificationTime, Count = x.Count() })
                .OrderByDescending(x => x.Count)
                .Take(10);
            // The union of the two top-ten lists drops rows that match in name, time and count.
            // The final ten are chosen by the newest ModificationTime, not by count, so a file
            // threat seen 500 times but modified long ago can be pushed out by URL threats
            // modified later.
            var right = urlScanLogEntryQuery.GroupBy(x => new { Name = x.Threat.Name, ModificationTime = x.Threat.ModificationTime })
                .Select(x => new { x.Key.Name, x.Key.ModificationTime, Count = x.Count() })
                .OrderByDescending(x => x.Count)
                .Take(10);

            //return both file and url datas order by ModificationTime
            var dataTable = await DataTableQuery.ExecuteAsync(this, left.Union(right).OrderByDescending(x => x.ModificationTime).Take(10), x => x, false);

            return Ok(dataTable);
        }

        [HttpGet("fileThreats/top/datatable")]
        public async Task<IActionResult> GetTopFileThreatsDatatable()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            // Same permission, admin-message and own-group narrowing as the combined table, with
            // no partner ids.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ThreadLogs);
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }
            IQueryable<FileScanLogEntry> fileScanLogEntryQuery = _context.FileScanLogEntries.Include(x => x.Agent);
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
            {
                var whereExpression = ExpressionHelper.FileScanLogEntryCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);
                if (whereExpression != null)
                {
                    fileScanLogEntryQuery = fileScanLogEntryQuery.Where(whereExpression);
                }
            }

            // File threats are grouped by name alone, so entries whose threats share a name but
            // differ in modification time are counted together. The ten highest counts are
            // returned as Name and Count.
            var dataTable = await DataTableQuery.ExecuteAsync(this,
                fileScanLogEntryQuery.GroupBy(x => x.Threat.Name).Select(x => new { Name = x.Key, Count = x.Count() }).OrderByDescending(x => x.Count).Take(10),
                x => x, false);

            return Ok(dataTable);
        }
        [HttpGet("threats/top/firewall/datatable")]
        public async Task<IActionResult> GetTopFirewallThreatsDatatable()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ThreadLogs);
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            // Only URL scan entries are read here, narrowed for users who are neither admin nor
            // permitted.
            IQueryable<UrlScanLogEntry> urlScanLogEntryQuery = _context.UrlScanLogEntries.Include(x => x.Agent);

            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
            {
                Expression<Func<UrlScanLogEntry, bool>> whereExpression =
                    ExpressionHelper.UrlScanLogEntryCreateWhereExpressionForGroupId
                    (_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);
                if (whereExpression != null)
                {
                    urlScanLogEntryQuery = urlScanLogEntryQuery.Where(whereExpression);
                }
            }
            // Groups by name and modification time but orders by ModificationTime, so the ten most
            // recently modified threats are returned with their counts, not the ten most frequent.
            var dataTable = await DataTableQuery.ExecuteAsync(this,
                urlScanLogEntryQuery.GroupBy(x => new { x.Threat.Name, x.Threat.ModificationTime })
                    .Select(x => new { x.Key.Name, x.Key.ModificationTime, Count = x.Count() })
                    .OrderByDescending(x => x.ModificationTime)
                    .Take(10),
                x => x, false);

            return Ok(dataTable);
        }

        [HttpGet("agentStats")]
        public async Task<IActionResult> GetAgentStats()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            // Permission is checked against the devices page, since the statistics are computed
            // over devices rather than scan entries.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            // Devices are filtered with the same partner-or-own-groups rule used for threats,
            // through the device expression builder.
            IQueryable<Device> deviceQuery = _context.Devices;

            var partnerPermittedGroupIds = new List<Guid>();
            try
            {
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
            {
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {
                    var whereExpression = ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);
                    if (whereExpression != null)
                    {
                        deviceQuery = deviceQuery.Where(whereExpression);
                    }
                }
            }
            else
            {
                var whereExpression = ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, partnerPermittedGroupIds, user?.Culture);
                if (whereExpression != null)
                {
                    deviceQuery = deviceQuery.Where(whereExpression);
                }
            }

            // total counts every device left after filtering. It is needed to work out the Other
            // slice, which the top-ten query alone cannot give.
            var total = await deviceQuery.CountAsync();
            // Devices are grouped by PlatformName, and the ten platforms with the most devices are
            // kept with their counts.
            var topOsStats = deviceQuery.GroupBy(g => g.PlatformName).Select(x => new { Count = x.Count(), Name = x.Key })
                .OrderByDescending(x => x.Count).Take(10);

            var topPlatforms = await topOsStats.ToArrayAsync();
            // Labels and counts stay parallel, with Other appended last as total minus the sum of
            // the top ten. For 50 devices whose top ten sum to 42, Other is 8; with ten or fewer
            // platforms, Other is 0.
            var labels = new List<string>(topPlatforms.Select(x => x.Name))
            {
                "Other"
            };

            var dataProperties = new List<int>(topPlatforms.Select(x => x.Count))
            {
                total - topPlatforms.Sum(x => x.Count),
            };

            var items = new
            {
                labels,
                dataProperties
            };

            return Ok(items);
        }

        [HttpGet("licensesDetails")]
        public async Task<IActionResult> GetLicensesDetails()
        {
            var settingsHelper = new SettingsHelper();
            // When the license table is empty, ManageRemoteLicense is awaited before reading. The
            // rest of the action runs whether or not that call added any rows.
            if (!_context.Licenses.Any())
            {
                await settingsHelper.ManageRemoteLicense(_context);
            }

            var loggedInUser = await this.FindAuthenticatedUserAsync(_context);
            // Licenses are ordered by user count, largest first. The query is not materialised, so
            // each Any, Count and the foreach below run it again against the database.
            var licenses = _context.Licenses.OrderByDescending(x => x.UserCount).AsNoTracking();
            var partnerPermittedUserIds = new List<Guid?>();
            try
            {
                // Partner user ids are read from the request. Any exception becomes 400, and the
                // cast requires a List<Guid?> at run time.
                partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            // Without partner ids, a user with the Partner role sees only licenses created by
            // users listed for them in PermittedUsers, and other roles see all licenses. With
            // partner ids, only licenses created by those users are kept.
            if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
            {
                if (loggedInUser.Role == UserRole.Partner)
                {
                    // The permitted ids are loaded into a list first, and the license filter then
                    // tests CreatedByUserId against that list with Contains.
                    var permittedUsers = _context.PermittedUsers.Where(x => x.UserId == loggedInUser.Id).Select(x => x.PermittedUserId).ToList();
                    licenses = licenses.Where(x => permittedUsers.Contains(x.CreatedByUserId));
                }
            }
            else
            {
                licenses = licenses.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId));
            }

            List<LicenseWidgetItem> responseItems = new List<LicenseWidgetItem>();

            // The first item, added only when some license is visible, is a status summary with no
            // Name. Active counts approved and not disabled; Passive counts every disabled license
            // whatever its status; Expired counts expired and not disabled. A license with another
            // status that is not disabled falls in none of the three.
            if (licenses.Any())
            {
                var labels = new List<string>();
                var dataProperties = new List<long>();
                labels.Add("Active");
                labels.Add("Passive");
                labels.Add("Expired");

                dataProperties.Add(licenses.Where(x => x.Status == LicenseStatus.Approved && !x.IsDisabled).Count());
                dataProperties.Add(licenses.Where(x => x.IsDisabled).Count());
                dataProperties.Add(licenses.Where(x => x.Status == LicenseStatus.Expired && !x.IsDisabled).Count());


                responseItems.Add(new LicenseWidgetItem()
                {
                    Labels = labels,
                    Data = dataProperties
                });
            }

            // All per-license items share this single label list instance, in the order total,
            // used, available.
            var datasetItemLabels = new List<string>();
            datasetItemLabels.Add("TotalLicenseCount");
            datasetItemLabels.Add("UsedLicenseCount");
            datasetItemLabels.Add("AvailableLicenseCount");

            // One item is added per visible license, in the user-count order above, with values in
            // the same order as the shared labels. With no visible license, the response is an
            // empty list.
            foreach (var license in licenses)
            {
                var dataset = new List<long>();
                dataset.Add(license.UserCount);
                dataset.Add(license.UsedLicenseCount);
                dataset.Add(license.AvailableLicenseCount);

                responseItems.Add(new LicenseWidgetItem()
                {
                    Name = license.Name,
                    Labels = datasetItemLabels,
                    Data = dataset
                });
            }

            return Ok(responseItems);
        }

        [HttpGet("threatsinlastmonth")]
        public async Task<IActionResult> GetThreatsInLastMonth()
        {
            // Get logged-in user and control permission
            var user = await this.FindAuthenticatedUserAsync(_context);
            // Permission is checked against the threat logs page; no admin check is made on this
            // endpoint.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ThreadLogs);
            // A partner settings row for this user, loaded with its user and that user's permitted
            // groups, selects the per-partner cache. Without such a row, the global setting stored
            // under DashboardLastThirtyDays is used.
            var settingsForPartnerUser = await _context.SettingsForPartnerUser.Include(x => x.User).ThenInclude(x => x.PermittedGroups).FirstOrDefaultAsync(x => x.UserId == user.Id);

            // Dates are whole UTC days. The labels run over thirty days from today minus 30
            // through yesterday: if today is day D, they cover D-30 to D-1.
            var todaysDate = DateTime.UtcNow.Date;
            var reportInterval = todaysDate.AddDays(-30);

            var yesterdayDate = todaysDate.AddDays(-1);
            var dateLabelArray = Enumerable.Range(0, 30).Select(x => reportInterval.AddDays(x)).ToArray();

            // yesterday holds the cached JSON text, not a date. It stays empty when no cache row
            // or value is found.
            var yesterday = string.Empty;
            SettingTypeForPartner settingsForPartner = null;
            Setting setting = null;
            if (settingsForPartnerUser != null)
            {
                // The partner settings JSON is deserialized to reach its thirty-day field. The
                // whole object is kept so that it can be written back with the updated series.
                settingsForPartner = JsonConvert.DeserializeObject<SettingTypeForPartner>(settingsForPartnerUser.Value);
                yesterday = settingsForPartner.DashboardLastThirtyDays;
            }
            else
            {
                setting = _context.Settings.FirstOrDefault(x => x.Key == "DashboardLastThirtyDays");
                if (setting != null) yesterday = setting.Value;
            }

            // Cached path: the series is slid forward, today's slot is recounted, the result is
            // saved back and returned. The SQL path below runs only when no cached text exists or
            // it deserializes to null.
            if (yesterday != string.Empty)
            {
                var threatLogsDayByDay = JsonConvert.DeserializeObject<ThreatLogByDay>(yesterday);
                if (threatLogsDayByDay != null)
                {

                    // The newest cached day decides whether the window must slide. Each day since
                    // then drops the oldest entry of all three lists and appends a zero slot for
                    // that day, so the lists keep equal length and end at today. The lists must
                    // not be empty, or Max and RemoveAt(0) will throw.
                    var lastUpdatedDay = threatLogsDayByDay.CreationDateTime.Max(x => x.Date).Date;
                    // If the newest cached day is D-2, the loop runs twice. It appends D-1 and
                    // then D, each with zero counts, and drops the two oldest days.
                    while (todaysDate > lastUpdatedDay)
                    {
                        lastUpdatedDay = lastUpdatedDay.AddDays(1);
                        threatLogsDayByDay.AffectedDeviceCount.RemoveAt(0);
                        threatLogsDayByDay.AffectedDeviceCount.Add(0);
                        threatLogsDayByDay.ReportCount.RemoveAt(0);
                        threatLogsDayByDay.ReportCount.Add(0);
                        threatLogsDayByDay.CreationDateTime.RemoveAt(0);
                        threatLogsDayByDay.CreationDateTime.Add(lastUpdatedDay);
                    }
                    // Today's slot is recounted over all entries for the global cache. For a
                    // partner cache it is recounted only when that partner has permitted groups; a
                    // partner with none keeps the zero added by the slide.
                    if (settingsForPartnerUser == null)
                    {
                        threatLogsDayByDay = await GetDayByDay(todaysDate, threatLogsDayByDay, user: null);
                    }
                    else if (settingsForPartnerUser.User.PermittedGroups.Any())
                    {
                        threatLogsDayByDay = await GetDayByDay(todaysDate, threatLogsDayByDay, user: settingsForPartnerUser.User);
                    }

                    // The slid series is stored back where it was read, so a later day slides on
                    // from today.
                    if (settingsForPartnerUser == null)
                    {
                        // setting cannot be null here, because the cached text on this branch was
                        // read from it.
                        setting.Value = JsonConvert.SerializeObject(threatLogsDayByDay);
                    }
                    else
                    {
                        // The series is serialized into the partner object, which is then
                        // serialized again into the row's Value, so the series is stored as a JSON
                        // string inside JSON.
                        settingsForPartner.DashboardLastThirtyDays = JsonConvert.SerializeObject(threatLogsDayByDay);
                        settingsForPartnerUser.Value = JsonConvert.SerializeObject(settingsForPartner);
                    }
                    // One SaveChangesAsync persists whichever setting row was changed above.
                    await _context.SaveChangesAsync();

                    // The labels are the cached dates, which after the slide end at today. The SQL
                    // path below labels its series up to yesterday instead.
                    var items2 = new
                    {
                        labels = new
                        {
                            title = "Time",
                            dataType = "date",
                            values = threatLogsDayByDay.CreationDateTime.ToArray(), //date list
                        },
                        dataProperties = new object[]
                        {
                            new
                            {
                                title = "DeviceCount",
                                data = threatLogsDayByDay.AffectedDeviceCount.ToArray() // count array
                            },
                            new
                            {
                                title = "SeenCount",
                                data = threatLogsDayByDay.ReportCount.ToArray() // count array
                            }
                        }
                    };
                    return Ok(items2);
                }
            }

            // Both bounds are formatted with the database culture and placed into the SQL text as
            // string literals, so the server must read them in that format.
            var startDate = reportInterval.ToString(new System.Globalization.CultureInfo(ValvarelWebHost.GetDatabaseCultureFormat()));
            var endDate = yesterdayDate.ToString(new System.Globalization.CultureInfo(ValvarelWebHost.GetDatabaseCultureFormat()));

            // Returns one row for each calendar day with file scan entries between the two bounds,
            // inclusive. Each row gives the day, the number of entries and the number of distinct
            // devices, reached through agents, that reported that day. Days without entries
            // produce no row.
            IEnumerable<TemporaryDashboardData> temporaryCatchingFilesList = _context.Database.GetModelFromQuery<TemporaryDashboardData>(@$"DECLARE @p0 DateTime = '{startDate}'
DECLARE @p1 DateTime = '{endDate}'
-- EndRegion
SELECT [t2].[value2] AS [Time], (
    SELECT COUNT(*)
    FROM (
        SELECT NULL AS [EMPTY]
        FROM [FileScanLogEntries] AS [t3]
        INNER JOIN [Agents] AS [t4] ON [t4].[Id] = [t3].[AgentId]
        WHERE ((([t2].[value2] IS NULL) AND (CONVERT(DATE, [t3].[DetectedAt]) IS NULL)) OR (([t2].[value2] IS NOT NULL) AND (CONVERT(DATE, [t3].[DetectedAt]) IS NOT NULL) AND ([t2].[value2] = CONVERT(DATE, [t3].[DetectedAt])))) AND (@p0 <= CONVERT(DATE, [t3].[DetectedAt])) AND (CONVERT(DATE, [t3].[DetectedAt]) <= @p1)
        GROUP BY [t4].[DeviceId]
        ) AS [t5]
    ) AS [AffectedDeviceCount], [t2].[value] AS [ReportCount]
FROM (
    SELECT COUNT(*) AS [value], [t1].[value] AS [value2]
    FROM (
        SELECT CONVERT(DATE, [t0].[DetectedAt]) AS [value], [t0].[DetectedAt]
        FROM [FileScanLogEntries] AS [t0]
        ) AS [t1]
    WHERE (@p0 <= CONVERT(DATE, [t1].[DetectedAt])) AND (CONVERT(DATE, [t1].[DetectedAt]) <= @p1)
    GROUP BY [t1].[value]
    ) AS [t2]
ORDER BY [t2].[value2]");


            // The same per-day query is run against URL scan entries, giving one row per day with
            // URL detections.
            IEnumerable<TemporaryDashboardData> temporaryCatchingUrlList = _context.Database.GetModelFromQuery<TemporaryDashboardData>(@$"DECLARE @p0 DateTime = '{startDate}'
DECLARE @p1 DateTime = '{endDate}'
-- EndRegion
SELECT [t2].[value2] AS [Time], (
    SELECT COUNT(*)
    FROM (
        SELECT NULL AS [EMPTY]
        FROM [UrlScanLogEntries] AS [t3]
        INNER JOIN [Agents] AS [t4] ON [t4].[Id] = [t3].[AgentId]
        WHERE ((([t2].[value2] IS NULL) AND (CONVERT(DATE, [t3].[DetectedAt]) IS NULL)) OR (([t2].[value2] IS NOT NULL) AND (CONVERT(DATE, [t3].[DetectedAt]) IS NOT NULL) AND ([t2].[value2] = CONVERT(DATE, [t3].[DetectedAt])))) AND (@p0 <= CONVERT(DATE, [t3].[DetectedAt])) AND (CONVERT(DATE, [t3].[DetectedAt]) <= @p1)
        GROUP BY [t4].[DeviceId]
        ) AS [t5]
    ) AS [AffectedDeviceCount], [t2].[value] AS [ReportCount]
FROM (
    SELECT COUNT(*) AS [value], [t1].[value] AS [value2]
    FROM (
        SELECT CONVERT(DATE, [t0].[DetectedAt]) AS [value], [t0].[DetectedAt]
        FROM [UrlScanLogEntries] AS [t0]
        ) AS [t1]
    WHERE (@p0 <= CONVERT(DATE, [t1].[DetectedAt])) AND (CONVERT(DATE, [t1].[DetectedAt]) <= @p1)
    GROUP BY [t1].[value]
    ) AS [t2]
ORDER BY [t2].[value2]");

            // Thirty slots, one per label date, are used only when the file query did not return
            // exactly thirty rows.
            TemporaryDashboardData[] catchThirtyDays = new TemporaryDashboardData[30];

            // When the count differs from thirty, the rows are spread onto the thirty label dates,
            // with zero counts for dates that have no row. With exactly thirty rows, the rows are
            // used as returned, in date order.
            if (temporaryCatchingFilesList.Count() != 30)
            {
                for (int i = 0; i < catchThirtyDays.Length; i++)
                {
                    // The array is new, so every slot is null on first visit and receives a
                    // placeholder before its date and counts are set.
                    if (catchThirtyDays[i] == null)
                    {
                        catchThirtyDays[i] = new TemporaryDashboardData
                        {
                            Time = dateLabelArray[0], // Initialize property if not exist
                            AffectedDeviceCount = 0,   // Initialize property if not exist
                            ReportCount = 0            // Initialize property if not exist
                        };
                    }
                    // A file row is matched to a label by calendar date only; if no row matches,
                    // both counts for that day become 0.
                    var result = temporaryCatchingFilesList.FirstOrDefault(x => x.Time.Date == dateLabelArray[i].Date);
                    catchThirtyDays[i].Time = dateLabelArray[i];
                    catchThirtyDays[i].AffectedDeviceCount = result?.AffectedDeviceCount ?? 0;
                    catchThirtyDays[i].ReportCount = result?.ReportCount ?? 0;
                }
                temporaryCatchingFilesList = catchThirtyDays.ToList();
            }

            // The URL rows are matched to the label dates, giving 30 values in label order with
            // zero for days that have no URL entries.
            var urlRowsByLabel = dateLabelArray.Select(d => temporaryCatchingUrlList.FirstOrDefault(x => x.Time.Date == d.Date)).ToArray();
            // The arrays start at zero. File values are added first and URL values second, so each
            // day holds the sum of both sources.
            var AffectedDeviceCount = new int[30];
            Array.Clear(AffectedDeviceCount, 0, AffectedDeviceCount.Length);
            // SetDataToRightIndex adds a shorter source into the end of the array; the
            // thirty-value file and URL sources fill every slot one to one.
            SetDataToRightIndex(AffectedDeviceCount, temporaryCatchingFilesList.Select(x => x.AffectedDeviceCount).ToArray());
            SetDataToRightIndex(AffectedDeviceCount, urlRowsByLabel.Select(x => x?.AffectedDeviceCount ?? 0).ToArray());
            var ReportCount = new int[30];
            Array.Clear(ReportCount, 0, ReportCount.Length);
            SetDataToRightIndex(ReportCount, temporaryCatchingFilesList.Select(x => x.ReportCount).ToArray());
            SetDataToRightIndex(ReportCount, urlRowsByLabel.Select(x => x?.ReportCount ?? 0).ToArray());

            var items = new
            {
                labels = new
                {
                    title = "Time",
                    dataType = "date",
                    values = dateLabelArray //date list
                },
                dataProperties = new object[]
                {
                    new
                    {
                        title = "DeviceCount",
                        data = AffectedDeviceCount.ToArray()
                    },
                    new
                    {
                        title = "SeenCount",
                        data = ReportCount.ToArray()
                    }
                }
            };
            // The computed series is stored as a new global Setting under DashboardLastThirtyDays,
            // with the label dates and both count arrays, so a later call takes the cached path. A
            // partner caller's own cache row is not written here.
            await _context.Settings.AddAsync(new Setting()
            {
                Key = "DashboardLastThirtyDays",
                Value = JsonConvert.SerializeObject(new { CreationDateTime = items.labels.values, AffectedDeviceCount, ReportCount })
            });
            await _context.SaveChangesAsync();

            return Ok(items);
        }

        /// <summary>
        /// Recounts only today's entries and overwrites the last slot of each list. All other slots
        /// come back unchanged.
        /// </summary>
        private async Task<ThreatLogByDay> GetDayByDay(DateTime todaysDate, ThreatLogByDay threatLogsDayByDay, User user = null)
        {

            // Today's file and URL entries are loaded into memory with their agent and device,
            // matched on the date part of DetectedAt.
            var files = _context.FileScanLogEntries
            .Include(x => x.Agent)
            .ThenInclude(x => x.Device)
            .Where(x => todaysDate.Date == x.DetectedAt.Date)
            .ToList();
            var urls = _context.UrlScanLogEntries
                .Include(x => x.Agent)
                .ThenInclude(x => x.Device)
                .Where(x => todaysDate.Date == x.DetectedAt.Date)
                .ToList();
            if (user != null)
            {
                // An entry is kept if its device's group is permitted, or if the device is matched
                // by the device group expression. A device with no group is kept only through the
                // device group expression.
                var list = user.PermittedGroups.Select(x => x.GroupId).ToList();
                // These are the ids of devices matched by the group expression for the user's
                // permitted group ids and culture.
                var device = _context.Devices
                    .Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, list, user?.Culture))
                    .Select(x => x.Id)
                    .ToList();
                // When that expression matches no device, only the direct group-id test decides
                // which entries are kept.
                if (device.Any())
                {
                    files = files.Where(x => (x.Agent.Device.GroupId.HasValue && list.Contains(x.Agent.Device.GroupId.Value)) || device.Contains(x.Agent.DeviceId)).ToList();
                    urls = urls.Where(x => (x.Agent.Device.GroupId.HasValue && list.Contains(x.Agent.Device.GroupId.Value)) || device.Contains(x.Agent.DeviceId)).ToList();
                }
                else
                {
                    files = files.Where(x => x.Agent.Device.GroupId.HasValue && list.Contains(x.Agent.Device.GroupId.Value)).ToList();
                    urls = urls.Where(x => x.Agent.Device.GroupId.HasValue && list.Contains(x.Agent.Device.GroupId.Value)).ToList();
                }
            }

            // Every loaded entry falls on today, so the grouping yields at most one group;
            // FirstOrDefault takes it, or null, which counts as zero. AffectedDeviceCount counts
            // distinct device ids and ReportCount counts entries: entries from devices A, A, B, C
            // and C give 3 and 5.
            var dayByDayDataInFiles = files.GroupBy(x => x.DetectedAt.Date)
                .Select(x =>
                    new
                    {
                        ModificationTime = x.Key,
                        AffectedDeviceCount = x.GroupBy(d => d.Agent.DeviceId).Select(c => c.Key).Count(),
                        ReportCount = x.Select(c => c.Agent.DeviceId).Count()
                    })
                .FirstOrDefault();
            var affectedDeviceCount = dayByDayDataInFiles?.AffectedDeviceCount ?? 0;
            var reportCount = dayByDayDataInFiles?.ReportCount ?? 0;
            var dayByDayDataInUrls = urls.GroupBy(x => x.DetectedAt.Date)
                .Select(x =>
                    new
                    {
                        ModificationTime = x.Key,
                        AffectedDeviceCount = x.GroupBy(d => d.Agent.DeviceId).Select(c => c.Key).Count(),
                        ReportCount = x.Select(c => c.Agent.DeviceId).Count()
                    })
                .FirstOrDefault();
            // File and URL counts are added together, so a device that reported both kinds is
            // counted once in each.
            affectedDeviceCount += dayByDayDataInUrls?.AffectedDeviceCount ?? 0;
            reportCount += dayByDayDataInUrls?.ReportCount ?? 0;
            var AffectedDeviceCountArray = threatLogsDayByDay.AffectedDeviceCount.ToArray();
            var ReportCountArray = threatLogsDayByDay.ReportCount.ToArray();
            // Index 29 is the thirtieth slot, so both lists must hold at least thirty values. The
            // Equals test only decides whether to write; the slot always ends up holding today's
            // count.
            if (!AffectedDeviceCountArray[29].Equals(affectedDeviceCount))
            {
                AffectedDeviceCountArray[29] = affectedDeviceCount;
            }
            if (!ReportCountArray[29].Equals(reportCount))
            {
                ReportCountArray[29] = reportCount;
            }
            threatLogsDayByDay.AffectedDeviceCount = AffectedDeviceCountArray.ToList();
            threatLogsDayByDay.ReportCount = ReportCountArray.ToList();
            return threatLogsDayByDay;
        }

        /// <summary>
        /// Adds arrayWillReplace into the end of theArray. With lengths 30 and 28, the offset is 2
        /// and values go into indexes 2 to 29, leaving 0 and 1 unchanged. The source must not be
        /// longer than the target, or the offset turns negative.
        /// </summary>
        private static void SetDataToRightIndex(int[] theArray, int[] arrayWillReplace)
        {
            var arrayDiff = theArray.Length - arrayWillReplace.Length;
            for (int i = 0; i < arrayWillReplace.Length; i++)
            {
                theArray[arrayDiff + i] += arrayWillReplace[i];
            }

        }

        [HttpGet("lasttenthreats")]
        public async Task<IActionResult> Get()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            // Same threat-log permission check, admin message gate and partner-or-own-groups
            // filtering as the latest-threats endpoint, applied to both file and URL entries.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ThreadLogs);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            IQueryable<FileScanLogEntry> fileScanLogEntries = _context.FileScanLogEntries.AsNoTracking().Include(x => x.Agent);

            var partnerPermittedGroupIds = new List<Guid>();
            try
            {
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
            {
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {
                    Expression<Func<FileScanLogEntry, bool>> whereExpression = ExpressionHelper.FileScanLogEntryCreateWhereExpressionForGroupId
                    (_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);
                    if (whereExpression != null)
                    {
                        fileScanLogEntries = fileScanLogEntries.Where(whereExpression);
                    }
                }
            }
            else
            {
                Expression<Func<FileScanLogEntry, bool>> whereExpression = ExpressionHelper.FileScanLogEntryCreateWhereExpressionForGroupId
                    (_context, partnerPermittedGroupIds, user?.Culture);
                if (whereExpression != null)
                {
                    fileScanLogEntries = fileScanLogEntries.Where(whereExpression);
                }
            }

            // Each source keeps its own ten newest before projection, so the ten newest overall
            // are always among the twenty rows that get combined.
            var fileScanLogEntryDtoQuery = fileScanLogEntries.OrderByDescending(x => x.DetectedAt).Take(10).
             ProjectTo<ThreatLogTableDto>(_mapper.ConfigurationProvider);

            IQueryable<UrlScanLogEntry> urlScanLogEntries = _context.UrlScanLogEntries.AsNoTracking().Include(x => x.Agent);

            if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
            {
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {
                    Expression<Func<UrlScanLogEntry, bool>> whereExpression = ExpressionHelper.UrlScanLogEntryCreateWhereExpressionForGroupId
                    (_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);
                    if (whereExpression != null)
                    {
                        urlScanLogEntries = urlScanLogEntries.Where(whereExpression);
                    }
                }
            }
            else
            {
                Expression<Func<UrlScanLogEntry, bool>> whereExpression = ExpressionHelper.UrlScanLogEntryCreateWhereExpressionForGroupId
                    (_context, partnerPermittedGroupIds, user?.Culture);
                if (whereExpression != null)
                {
                    urlScanLogEntries = urlScanLogEntries.Where(whereExpression);
                }
            }
            // URL entries are projected to the same DTO type, which the union below requires.
            var urlScanLogEntryDtoQuery = urlScanLogEntries.OrderByDescending(x => x.DetectedAt).Take(10).
               ProjectTo<ThreatLogTableDto>(_mapper.ConfigurationProvider);

            // The union drops DTO rows that are identical, reorders by DetectedAt and keeps ten,
            // then runs as one database query.
            var response = await fileScanLogEntryDtoQuery.Union(urlScanLogEntryDtoQuery).OrderByDescending(x => x.DetectedAt).Take(10).ToListAsync();

            return Ok(response);
        }

        [HttpGet("protectionStatus")]
        public async Task<IActionResult> GetDeviceWithoutProtection()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            // Permission is checked against the devices page, and the devices are narrowed by the
            // same partner-or-own-groups rule.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            // Agents are included because all three counts below look at each device's agents.
            IQueryable<Device> devices = _context.Devices.Include(x => x.Agents);

            var partnerPermittedGroupIds = new List<Guid>();
            try
            {
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
            {
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {
                    Expression<Func<Device, bool>> deviceWhereExpression = ExpressionHelper.DevicesCreateWhereExpressionForGroupId
                        (_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);
                    if (deviceWhereExpression != null)
                    {
                        devices = devices.Where(deviceWhereExpression);
                    }
                }
            }
            else
            {
                Expression<Func<Device, bool>> deviceWhereExpression = ExpressionHelper.DevicesCreateWhereExpressionForGroupId
                    (_context, partnerPermittedGroupIds, user?.Culture);
                if (deviceWhereExpression != null)
                {
                    devices = devices.Where(deviceWhereExpression);
                }
            }

            // A device with no agents satisfies All trivially, so it is not unprotected.
            // Unprotected means at least one agent not Running; protectedCount is every device
            // with any agent.
            var unprotectedCount = devices.Where(d => !d.Agents.All(a => a.State == AgentState.Running)).Count();
            var protectedCount = devices.Where(d => d.Agents.Any()).Count();
            var notInstalled = devices.Where(d => d.Agents.Count == 0).Count();

            // The Protected slice is protectedCount minus unprotected, which leaves the devices
            // whose agents all run. For 10 devices, 2 without agents, 3 with a stopped agent and 5
            // all running, the values are 3, 5 and 2.
            var items = new
            {
                labels = new List<string>()
                {
                    "Unprotected",
                    "Protected",
                    "NotInstalled"
                },
                dataProperties = new List<int>()
                {
                    unprotectedCount,
                    protectedCount - unprotectedCount,
                    notInstalled,
                }
            };
            return Ok(items);
        }


        [AllowAnonymous]
        [HttpGet("checkUtcTime")]
        public async Task<IActionResult> CheckUtcTime()
        {
            // Callable without signing in; it returns whatever the time helper reports, unchanged.
            var result = await TimeHelper.CheckUtcTime();

            return Ok(result);
        }
        [HttpGet("{type}/lastConnections")]
        public async Task<IActionResult> GetLastConnections(DeviceLastConnectionType type)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            // Permission is checked against the devices page, and a non-empty admin message ends
            // the request with 400.
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            // Both cut-off times come from GeneralVariables and are read once, so the three
            // buckets share the same boundaries.
            var oneDayTime = GeneralVariables.GetOneDayAgo();
            var fourteenDaysTime = GeneralVariables.GetFourTeenDaysAgo();
            IQueryable<Device> query;

            // Devices are bucketed by LastSeenTime: at or after the one-day mark; at or after the
            // fourteen-day mark but before the one-day mark; or before the fourteen-day mark.
            // Distinct collapses a device that appears once per agent. Any other enum value
            // returns 400.
            switch (type)
            {
                case DeviceLastConnectionType.OneDay:
                    query = _context.Agents.Include(x => x.Device).Select(x => x.Device)
                        .Where(x => x.LastSeenTime >= oneDayTime).Distinct();
                    break;
                case DeviceLastConnectionType.FourteenDays:
                    query = _context.Agents.Include(x => x.Device).Select(x => x.Device)
                        .Where(x => x.LastSeenTime >= fourteenDaysTime && x.LastSeenTime < oneDayTime).Distinct();
                    break;
                case DeviceLastConnectionType.MoreThanFourteenDays:
                    query = _context.Agents.Include(x => x.Device).Select(x => x.Device)
                        .Where(x => x.LastSeenTime < fourteenDaysTime).Distinct();
                    break;
                default:
                    return BadRequest();
            }

            var partnerPermittedGroupIds = new List<Guid>();
            try
            {
                // Group filtering is applied after bucketing, using the partner ids when present
                // and otherwise the user's own groups for users who are neither admin nor
                // permitted.
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
            {
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {
                    Expression<Func<Device, bool>> whereExpression = ExpressionHelper.DevicesCreateWhereExpressionForGroupId
                        (_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);
                    if (whereExpression != null)
                    {
                        query = query.Where(whereExpression);
                    }
                }
            }
            else
            {
                Expression<Func<Device, bool>> whereExpression = ExpressionHelper.DevicesCreateWhereExpressionForGroupId
                    (_context, partnerPermittedGroupIds, user?.Culture);
                if (whereExpression != null)
                {
                    query = query.Where(whereExpression);
                }
            }

            // The filtered devices are projected to DeviceListDto in the database and handed to
            // the shared data-table helper, which returns the response object.
            var items = await DataTableQuery.ExecuteAsync(
                this,
                query.ProjectTo<DeviceListDto>(_mapper.ConfigurationProvider),
                x => x, false);
            return Ok(items);
        }
    }
}

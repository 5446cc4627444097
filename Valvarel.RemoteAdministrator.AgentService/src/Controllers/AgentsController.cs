/*
 * An ASP.NET Core API controller for device agents. Both POST actions require the "Agent" policy.
 * Registration checks that a user may add devices and is under the device limit. It then verifies
 * the password by binding to each configured LDAP server in turn. On the first successful bind,
 * FindDeviceAsync matches an existing device or a new one is created. The device gets an agent of
 * the requested type, its identifiers are synchronized, last-seen data is stamped and everything
 * is saved. The command-line log action appends log rows for the device that owns the given agent.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.AgentService.Data;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using weltaRel.ExceptionHandler;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Novell.Directory.Ldap;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Data;

namespace Valvarel.RemoteAdministrator.AgentService.Controllers
{
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Authorize]
    public partial class AgentsController : Controller
    {
        private readonly ValvarelDbContext _context;
        private readonly IMapper _mapper;
        private SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        public AgentsController(ValvarelDbContext context, IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
        }

        /// <summary>
        /// Tries progressively looser identifier matches and returns the first device found, or
        /// null when the input has none of the four known identifier types. Example: the input has
        /// hardware serial A, software serial B, name PC1 and FQDN PC1.corp, and a stored device
        /// has A, B and name PC2. The first two queries fail on the name, the third finds it by B,
        /// and it is returned because its hardware serial A agrees.
        /// </summary>
        private async Task<Device> FindDeviceAsync(IEnumerable<DeviceIdentifierDto> deviceIdentifiers)
        {
            if (deviceIdentifiers == null) { return null; }
            // The order fixes the sequence in which filters are added. Only the first identifier
            // of each type is used; extra duplicates of a type are ignored.
            var identifierTypes = new DeviceIdentifierType[]
            {
            DeviceIdentifierType.HardwareSerialNumber,
            DeviceIdentifierType.SoftwareSerialNumber,
            DeviceIdentifierType.ComputerName,
            DeviceIdentifierType.FullyQualifiedDomainName
            };
            // The Agents and DeviceIdentifiers includes let callers, and the later hardware serial
            // comparison, read those collections without further loading.
            IQueryable<Device> baseQuery = _context.Devices.Include(x => x.Agents).Include(x => x.DeviceIdentifiers).AsQueryable();
            var validDeviceIdentifiers = new List<DeviceIdentifierDto>();
            foreach (var identifierType in identifierTypes)
            {
                var deviceIdentifier = deviceIdentifiers.FirstOrDefault(x => x.Type == identifierType);
                if (deviceIdentifier != null) { validDeviceIdentifiers.Add(deviceIdentifier); }
            }
            if (validDeviceIdentifiers.Count == 0) { return null; }
            foreach (var deviceIdentifier in validDeviceIdentifiers)
            {
                // Each foreach iteration captures its own deviceIdentifier, so every filter keeps
                // its own type and value. Stacked Where calls require all of them to match.
                baseQuery = baseQuery.Where(d => d.DeviceIdentifiers.Any(x => x.Type == deviceIdentifier.Type && x.Value == deviceIdentifier.Value));
            }
            var device = await baseQuery.FirstOrDefaultAsync();
            if (device == null)
            {
                // These null results are kept so the domain name and then the computer name can be
                // dropped in turn; removing a null entry leaves the list unchanged.
                var deviceName = validDeviceIdentifiers.FirstOrDefault(x => x.Type == DeviceIdentifierType.ComputerName);
                var deviceDomainName = validDeviceIdentifiers.FirstOrDefault(x => x.Type == DeviceIdentifierType.FullyQualifiedDomainName);
                validDeviceIdentifiers.Remove(deviceDomainName);
                // A fresh query is built because the previous one still carries the dropped
                // identifier's filter.
                baseQuery = _context.Devices.Include(x => x.Agents).Include(x => x.DeviceIdentifiers).AsQueryable();
                foreach (var deviceIdentifier in validDeviceIdentifiers)
                {
                    baseQuery = baseQuery.Where(d => d.DeviceIdentifiers.Any(x => x.Type == deviceIdentifier.Type && x.Value == deviceIdentifier.Value));
                }
                device = await baseQuery.FirstOrDefaultAsync();
                if (device != null) { return device; }
                validDeviceIdentifiers.Remove(deviceName);
                baseQuery = _context.Devices.Include(x => x.Agents).Include(x => x.DeviceIdentifiers).AsQueryable();
                // Read before the next loop because the hardware serial is not used as a filter
                // below, only for the acceptance check afterwards.
                var hardwareSerialNumber = validDeviceIdentifiers.FirstOrDefault(x => x.Type == DeviceIdentifierType.HardwareSerialNumber);
                foreach (var deviceIdentifier in validDeviceIdentifiers)
                {
                    // At this stage only the software serial number narrows the query.
                    if (deviceIdentifier.Type == DeviceIdentifierType.SoftwareSerialNumber)
                    {
                        baseQuery = baseQuery.Where(d => d.DeviceIdentifiers.Any(x => x.Type == deviceIdentifier.Type && x.Value == deviceIdentifier.Value));
                    }
                }
                device = await baseQuery.FirstOrDefaultAsync();
                if (device != null)
                {
                    // A software-serial match is accepted unless both the incoming and the stored
                    // hardware serials are non-empty and differ.
                    if (string.IsNullOrEmpty(hardwareSerialNumber?.Value)) { return device; }
                    var storedHardwareSerialNumber = device.DeviceIdentifiers.FirstOrDefault(x => x.Type == DeviceIdentifierType.HardwareSerialNumber);
                    if (storedHardwareSerialNumber == null || string.IsNullOrEmpty(storedHardwareSerialNumber.Value)) { return device; }
                    if (storedHardwareSerialNumber.Value == hardwareSerialNumber.Value) { return device; }
                }
                baseQuery = _context.Devices.Include(x => x.Agents).Include(x => x.DeviceIdentifiers).AsQueryable();
                // Last fallback, with a single identifier chosen by priority. The FQDN is used
                // only when it is present and differs from the computer name. Otherwise the
                // hardware serial is used, and then the software serial.
                if (deviceDomainName != null && deviceDomainName.Value != deviceName?.Value)
                {
                    baseQuery = baseQuery.Where(d => d.DeviceIdentifiers.Any(x => x.Type == DeviceIdentifierType.FullyQualifiedDomainName && x.Value == deviceDomainName.Value));
                    device = await baseQuery.FirstOrDefaultAsync();
                }
                else if (!string.IsNullOrEmpty(hardwareSerialNumber?.Value))
                {
                    baseQuery = baseQuery.Where(d => d.DeviceIdentifiers.Any(x => x.Type == DeviceIdentifierType.HardwareSerialNumber && x.Value == hardwareSerialNumber.Value));
                    device = await baseQuery.FirstOrDefaultAsync();
                }
                else
                {
                    var softwareSerialNumber = validDeviceIdentifiers.FirstOrDefault(x => x.Type == DeviceIdentifierType.SoftwareSerialNumber);
                    if (!string.IsNullOrEmpty(softwareSerialNumber?.Value))
                    {
                        baseQuery = baseQuery.Where(d => d.DeviceIdentifiers.Any(x => x.Type == DeviceIdentifierType.SoftwareSerialNumber && x.Value == softwareSerialNumber.Value));
                        device = await baseQuery.FirstOrDefaultAsync();
                    }
                }
            }
            return device;
        }

        [Authorize(Policy = "Agent")]
        [HttpGet]
        [Route("hello")]
        public IActionResult Hello()
        {
            // Returns the caller's claims as type and value pairs.
            return Ok(User.Claims.Select(c => new { Type = c.Type, Value = c.Value }));
        }

        [Authorize(Policy = "Agent")]
        [HttpPost("RegisterWithValvarelAccount")]
        public async Task<IActionResult> RegisterWithValvarelAccount([FromBody] DeviceRegisterValvarelAccountDto deviceRegisterValvarelAccountDto)
        {
            // The user is looked up by name with Devices loaded so the registration limit can be
            // counted.
            var user = await _context.Users
                .Include(x => x.Devices)
                .FirstOrDefaultAsync(x => x.Name == deviceRegisterValvarelAccountDto.Username);
            bool isSucceeded = false;
            if (user != null && user.IsRegisterDeviceEnable &&
                user.IsActive && !string.IsNullOrEmpty(user.DistinguishedName))
            {
                var setting = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "MaxDeviceRegistrationRight");
                // A missing or non-numeric setting falls back to the default. With a limit of 3, a
                // user who already has 3 devices gets isSucceeded false.
                if (!int.TryParse(setting?.Value, out var maxDeviceRegistrationRight))
                {
                    maxDeviceRegistrationRight = GeneralVariables.MaxDeviceRegistrationRightRestore;
                }
                if (user.Devices.Count() >= maxDeviceRegistrationRight)
                {
                    return Ok(new { isSucceeded = false });
                }
                // The password arrives base64-encoded and is decoded to text before the LDAP bind.
                var asBytes = Convert.FromBase64String(deviceRegisterValvarelAccountDto.Password);
                deviceRegisterValvarelAccountDto.Password = Encoding.ASCII.GetString(asBytes);
                var adServers = await _context.ValvarelServers.Where(x => x.Type == ValvarelServerType.LDAPServer).ToListAsync();
                foreach (var adServer in adServers)
                {
                    try
                    {
                        LdapConnection connection = new LdapConnection { SecureSocketLayer = adServer.UseSsl };
                        // Ports 636 and 389 are the standard LDAPS and LDAP ports.
                        connection.Connect(adServer.Host, adServer.UseSsl ? 636 : 389);
                        // A successful bind with the user's distinguished name and the supplied
                        // password is what proves the credentials. The first server that accepts
                        // ends the loop.
                        connection.Bind(user.DistinguishedName, deviceRegisterValvarelAccountDto.Password);
                        isSucceeded = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any connect or bind failure moves on to the next server. If every server
                        // fails, isSucceeded stays false.
                        ExceptionHandler.GetExceptionMessage(ex, user.Culture.GetLanguageEnum());
                        isSucceeded = false;
                    }
                }
                if (isSucceeded)
                {
                    var device = await FindDeviceAsync(deviceRegisterValvarelAccountDto.DeviceIdentifiers);
                    if (device == null)
                    {
                        device = new Device() { Id = Guid.NewGuid() };
                    }
                    // Registration assigns the device to the authenticated user, including a
                    // device matched from an earlier registration.
                    device.UserId = user.Id;
                    // A device keeps at most one agent per type. An existing one is reused and its
                    // fields are updated below.
                    var agent = device.Agents.FirstOrDefault(x => x.Type == deviceRegisterValvarelAccountDto.Type);
                    if (agent == null)
                    {
                        agent = new Agent() { Id = Guid.NewGuid(), Type = deviceRegisterValvarelAccountDto.Type };
                        device.Agents.Add(agent);
                    }
                    DeviceIdentifierSynchronizer deviceIdentifierSynchronizer = new DeviceIdentifierSynchronizer(device);
                    // Stored identifiers are reconciled with the submitted ones, and a null list
                    // is treated as empty.
                    deviceIdentifierSynchronizer.Sync(deviceRegisterValvarelAccountDto?.DeviceIdentifiers ?? new List<DeviceIdentifierDto>(), device.DeviceIdentifiers);
                    // The remote address is stored twice: as an integer in HostAddress and as a
                    // string in OldHostAddress.
                    var hostAddressInt = this.GetRemoteIpAddressInt();
                    var dateTimeUtcNow = DateTime.UtcNow;
                    agent.LastSeenTime = dateTimeUtcNow;
                    agent.HostAddress = hostAddressInt;
                    device.LastSeenTime = dateTimeUtcNow;
                    device.HostAddress = hostAddressInt;
                    device.OldHostAddress = this.GetRemoteIPAddress();
                    // The subnet mask comes from the network adapter whose IPv4 address equals the
                    // caller's address. It is an empty string when no adapter matches.
                    agent.Subnet = device.NetworkAdapters.FirstOrDefault(x => x.IPv4Address == device.OldHostAddress)?.IPv4SubnetMask ?? "";
                    if (device.Architecture == DeviceArchitecture.Universal)
                    {
                        // A Universal architecture is replaced by AArch64.
                        device.Architecture = DeviceArchitecture.AArch64;
                    }
                    // The name is derived after synchronization so that it reflects the updated
                    // identifiers.
                    device.Name = Diagnostics.DeviceInfo.GetDeviceName(device.DeviceIdentifiers);
                    await _context.Devices.AddAsync(device);
                    await _context.SaveChangesAsync();
                }
            }
            return Ok(new { isSucceeded = isSucceeded });
        }

        [Authorize(Policy = "Agent")]
        [HttpPost("{agentId}/logs/commandLine")]
        public async Task<IActionResult> SetDeviceCommandLineLogs(Guid agentId, [FromBody] List<CLLogsRequest> cLLogs)
        {
            // A missing body is rejected before any database access.
            if (cLLogs == null) { return BadRequest(); }
            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.Id == agentId);
            if (agent != null)
            {
                foreach (var cLLog in cLLogs)
                {
                    // Each entry becomes a row tied to the agent's device rather than to the agent
                    // itself.
                    CLLog registeredLog = new CLLog() { DeviceId = agent.DeviceId, Application = cLLog.Application, Command = cLLog.Command };
                    await _context.CLLogs.AddAsync(registeredLog);
                }
            }
            else
            {
                return BadRequest();
            }
            // All rows are saved in one call. An empty list saves nothing and still returns true.
            await _context.SaveChangesAsync();
            return Ok(true);
        }
    }
}

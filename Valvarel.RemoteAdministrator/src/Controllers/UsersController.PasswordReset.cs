using System.Security.Cryptography;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Security;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Common.Core;
using static Valvarel.RemoteAdministrator.Common.Core.Logging;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Common.Security;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Hubs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;


namespace Valvarel.RemoteAdministrator.Controllers;

[ApiExplorerSettings(IgnoreApi = true)]
[Authorize]
[Route("api/[controller]")]
[EnableRateLimiting("default")]
public partial class UsersController : Controller
{
    private readonly ValvarelDbContext _context;
    private readonly IMapper _mapper;
    private IHubContext<SessionManagementHub> _hub;
    private readonly GenerateResetTokenHelper _tokenHelper;
    private readonly HandleExceededInputControlHelper _inputControlHelper;

    public UsersController(ValvarelDbContext context, IMapper mapper, IHubContext<SessionManagementHub> hub,  GenerateResetTokenHelper tokenHelper, HandleExceededInputControlHelper inputControlHelper)
    {
        _context = context;
        _mapper = mapper;
        _hub = hub;
        _tokenHelper = tokenHelper;
        _inputControlHelper = inputControlHelper;
    }

    [HttpGet]
    public async Task<IActionResult> Get()
    {

        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.Users);
        var filter = Request.Query["filter"];
        var filterRole = (UserRole)(ObjectParser.ParseInt(Request.Query["role"]) ?? 0); // Filtreleme roluAdı
        var filterResellerType = (ResellerType)(ObjectParser.ParseInt(Request.Query["resellerType"]) ?? 0);
        IQueryable<UserListDto> query;

        if (currentUser is null || currentUser.Name != GeneralVariables.DefaultRemoteAdmin)
        {
            query = _context.Users
                .Include(x=>x.Devices)
                .Where(x => x.IsVisible && !x.IsDeleted)
                .ProjectTo<UserListDto>(_mapper.ConfigurationProvider);

            if (currentUser.Role == UserRole.Partner)
            {
                var permittedUsers = _context.PermittedUsers
                    .Where(x => x.UserId == currentUser.Id)
                    .Select(x => x.PermittedUserId)
                    .ToList();

                query = query.Where(x => permittedUsers.Contains(x.Id));
            }
            else
            {
                query = query.Where(x => !x.Name.Equals(GeneralVariables.DefaultRemoteAdmin));

            }

        }
        else
        {
            query = _context.Users
                .Include(x=>x.Devices)
                .Where(x => !x.IsDeleted)
                .ProjectTo<UserListDto>(_mapper.ConfigurationProvider);
        }

        if (filterRole != UserRole.Undefined) 
        {
            query = query.Where(x => x.UserRole == filterRole);
        }

            if (filterResellerType != ResellerType.Undefined) 
        {
            query = query.Where(x => x.ResellerType == filterResellerType);
        }

        List<Guid?> partnerPermittedUserIds = new List<Guid?>();
        try
        {
            partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
       

        if (partnerPermittedUserIds is not null && partnerPermittedUserIds.Any())
        {
            query = query.Where(x => partnerPermittedUserIds.Contains(x.Id));
        }

        var totalCount = await query.CountAsync();

         var dataTableQueryResult = await DataTableQuery.ExecuteAsync(
            this,
            query,
            x => x,
            totalCount);

        return Ok(dataTableQueryResult);
    }


    [HttpGet("registeredDevices/{id}")]
    public async Task<IActionResult> GetRegisteredDevices(Guid id)
    {
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.Users);
        var user = await _context.Users.Include(x => x.Devices).FirstOrDefaultAsync(x => x.Id == id);

        if (user is null) return NotFound();

        if (currentUser.Role == UserRole.Partner)
        {
            var permittedUsers = _context.PermittedUsers
                .Where(x => x.UserId == currentUser.Id)
                .Select(x => x.PermittedUserId)
                .ToList();

            if (user.Role == UserRole.User || !permittedUsers.Contains(id))
            {
                return NotFound();
            }
        }

        var userDevices = user.Devices.Select(x => new
        {
            x.Id,
            x.Name,
            x.HostAddressIpAddress,
            x.PlatformType,
            x.PlatformName,
            x.PlatformVersion,
            x.Architecture,
            x.LastSeenTime
        });

        return Ok(userDevices);
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> Get(Guid id)
    {
        // Get the current authenticated user
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        // Check if the authenticated user has permission to view
        try 
        {
            UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.Users);
        }
        // If the authenticated user does not have permission, it checks if it is their account
        catch
        {
            if (currentUser.Id != id)
            {
                return Forbid();
            }
        }
        

        // Fetch the requested user based on the id and IsDeleted condition
        var user = await _context.Users
            .Include(x => x.PermittedGroups)
            .Where(x => !x.IsDeleted)
            .FirstOrDefaultAsync(x => x.Id == id);

        if (user is null)
        {
            return NotFound();
        }

        // If the authenticated user is a reseller
        if (currentUser.Role == UserRole.Partner)
        {
            // List the users allowed for this reseller
            var permittedUsers = _context.PermittedUsers
                .Where(x => x.UserId == currentUser.Id)
                .Select(x => x.PermittedUserId)
                .ToList();

            // Check if the user sought is in the list of those allowed for the reseller
            if (user.Role == UserRole.User || !permittedUsers.Contains(id))
            {
                return NotFound();
            }
        }

        // Map the result to the DTO model and return the result
        var userDto = _mapper.Map<UserDto>(user);
        
        userDto.LoginUserRestrictionDto = user.LoginUserRestriction != null
        ? JsonConvert.DeserializeObject<LoginUserRestrictionDto>(user.LoginUserRestriction)
        : null;

        return Ok(userDto);
    }

        [HttpGet("default")]
    public async Task<IActionResult> GetDefaultUser()
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Users);

        var userDto = new UserDto
        {
            SumOfPageId = PageId.Dashboard | PageId.Profile | PageId.Settings,
            WritePermissionId = PageId.Dashboard | PageId.Profile | PageId.Settings,
            IsLoginEnable = true,
            IsSingleSession = false,
            IsVerified = false,
            Is2FAEnabled = false,
            DistinguishedName = null,
            ThemeMode = ThemeMode.Dark,
            ExpireTime = ExpiredTimeFlag.Seven 
        };
        return Ok(userDto);
    }

    // Left out of the build: a create written against another design (a TokenGeneratorKey and
    // SecurityStamp on User, ConfigurationHelper settings, a nullable user Id) that nothing here
    // declares; the console creates users through CreateUser (UsersController.Create.cs).
#if USERS_POST_OTHER_DESIGN
    [HttpPost]
    public async Task<IActionResult> Post([FromBody] UserDto userDto)
    {
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.Users);
        var auditLog = new AuditLog
        {
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogActionType = AuditLogActionType.Create,
            AuditLogSeverity = AuditLogSeverity.Information,
            AuditLogDomain = AuditLogDomain.User
        };

        if (!ModelState.IsValid) {
            return await _inputControlHelper.HandleAsync(ModelState, auditLog);
        } 

        var user = _mapper.Map<User>(userDto);

        if (!UserHelper.IsPhoneNatoValid(_context, userDto.Phone, user.Id)) {
            return BadRequest(user.Culture == "tr" ? "Telefon Formatı Yanlış" : "Wrong Phone Format");
        }

        if (!UserHelper.IsEmailValid(_context, userDto.Email, user.Id)) {
            return BadRequest(user.Culture == "tr" ? "Email Formatı Yanlış" : "Wrong Email Format");
        }
        var settings = await ConfigurationHelper.GetConfigSettingsAsync<GeneralSettings>(_context);

        using var rng = RandomNumberGenerator.Create();
        user.TokenGeneratorKey =
            Convert.ToBase64String(rng.GenerateUnbiasedBytes(
                TokenGenerator.TokenKeyDataSize));

        var userPasswordSecurityEntity = (await ConfigurationHelper.GetConfigSettingsAsync<UserPasswordSecurity>(_context)) ?? new UserPasswordSecurity();
        // Default Password
        userDto.Password = TokenGenerator.GenerateToken(100);
        userDto.ConfirmPassword = userDto.Password;

        // Security Stamp for Password Change
        user.SecurityStamp = TokenGenerator.GenerateToken(32);

        // Password Encrypting
        var (isValidPassword, errorMessage) = PasswordPolicyHelper.CheckPasswordForPolicy(user, userDto.Password, userPasswordSecurityEntity, _context);
        if (!isValidPassword)
        {   
            return BadRequest(errorMessage);
        }

        var entity = _mapper.Map<User>(userDto);
        entity.TokenGeneratorKey = user.TokenGeneratorKey;
        entity.SecurityStamp = user.SecurityStamp;

        var checkUser = await _context.Users
            .FirstOrDefaultAsync(x => x.Name == entity.Name && !x.IsDeleted && (!entity.Id.HasValue || x.Id != entity.Id));

        if (checkUser is not null) return BadRequest("Entity already exist.");

        entity.Password = PasswordHasher.HashPassword(userDto.Password);

        var addedUser = await _context.Users.AddAsync(entity);

        await _context.SaveChangesAsync();

        auditLog.Details = addedUser.Entity.Name  ?? "";

        await _context.CreateAuditLogAsync(auditLog);

        return Ok(entity.Id);
    }
#endif

    private string GenerateSecurePassword(int length = 12)
    {
        var randomBytes = new byte[length];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(randomBytes);
        }

        char[] validChars = "ABCDEFGHJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!@$?_-".ToCharArray();
        var password = randomBytes.Select(b => validChars[b % validChars.Length]);

        return new string(password.ToArray());
    }

    [HttpPost("generateResetLink")]
    public async Task<IActionResult> GenerateResetLink(Guid userId)
    {
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.Users);

        var user = await _context.Users.FirstOrDefaultAsync(x => x.Id == userId);
        if (user is null) return NotFound("User not found.");

        var newPassword = GenerateSecurePassword();
        user.Password = PasswordHasher.HashPassword(newPassword);

        var resetToken = await _tokenHelper.GenerateResetTokenAsync(user.Id, 24);
        var protocol = "http";
        var scheme = ValvarelWebHost.GetValvarelHost();
        var webHost = ValvarelWebHost.GetHostAndPort();
        if (CertificatesHelper.IsHttpsEnable()) protocol = "https";
        var resolvedWebHost = webHost ?? "";

        var resetLink = $"{resolvedWebHost}/new-password?userId={user.Id}&token={resetToken}";

        _context.Users.Update(user);
        await _context.SaveChangesAsync();

        await SessionHelper.TerminateUserSessionsAsync(user.Id, _hub);

        return Ok(new { resetLink });
    }

    private async Task<string> GenerateShortLivedTokenAsync(Guid userId)
    {
        var tokenId = Guid.NewGuid();
        var creationTime = DateTime.UtcNow;
        var expireTime = creationTime.AddMinutes(5);

        var token = new UserToken
        {
            Id = tokenId,
            UserId = userId,
            CreationTime = creationTime,
            ExpireTime = expireTime
        };

        _context.UserTokens.Add(token);
        await _context.SaveChangesAsync();
        return tokenId.ToString();
    }

    private async Task<bool> ValidateAndConsumeTokenAsync(Guid userId, string token)
    {
        if (!Guid.TryParse(token, out var tokenId))
            return false;

        var tokenEntity = await _context.UserTokens
            .FirstOrDefaultAsync(x => x.UserId == userId && x.Id == tokenId);

        if (tokenEntity == null || tokenEntity.ExpireTime < DateTime.UtcNow || tokenEntity.IsUsed)
            return false;

        tokenEntity.IsUsed = true;
        _context.UserTokens.Update(tokenEntity);
        await _context.SaveChangesAsync();

        return true;
    }

    [AllowAnonymous]
    [HttpGet("resetPassword")]
    public async Task<IActionResult> ResetPassword(Guid userId, string token)
    {
        var auditLog = new AuditLog
        {
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogActionType = AuditLogActionType.ResetPassword,
            AuditLogSeverity = AuditLogSeverity.Information,
            AuditLogDomain = AuditLogDomain.User
        }; 
        
        var isValid = await ValidateAndConsumeTokenAsync(userId, token);
        if (!isValid)
        {
            await _context.CreateAuditLogAsync(auditLog);
            return BadRequest("Invalid or expired token.");
        }

        var user = await _context.Users.FirstOrDefaultAsync(x => x.Id == userId);
        if (user is null)
        {
            await _context.CreateAuditLogAsync(auditLog);
            return NotFound("User not found.");
        }

        auditLog.AuditLogActionType = AuditLogActionType.ResetPasswordLinkUsed;
        auditLog.Details = user.Name  ?? "";

        await _context.CreateAuditLogAsync(auditLog, performedOnUser:user);

        var shortLivedToken = await GenerateShortLivedTokenAsync(userId);
        return Ok(new { message = "Token validated successfully.", userId, token = shortLivedToken });
    }


    [AllowAnonymous]
    [HttpPost("resetPassword")]
    public async Task<IActionResult> ResetPassword([FromBody] ResetPasswordModel model)
    {
        var auditLog = new AuditLog
        {
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogActionType = AuditLogActionType.ResetPasswordLinkUsedFailed,
            AuditLogSeverity = AuditLogSeverity.Information,
            AuditLogDomain = AuditLogDomain.User
        }; 

        // Handle exceeded length violations
        if (!ModelState.IsValid)
        {
            return await _inputControlHelper.HandleAsync(ModelState, auditLog);
        } 

        var user = await _context.Users.FirstOrDefaultAsync(x => x.Id == model.UserId);

        if (user is null) return NotFound("User not found.");

        if (model.NewPassword.Contains(user.Name, StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest(user.Culture == "tr" ? "Şifre kullanıcı adını içeremez." : "Password cannot contain the username.");
        }

        if (model.NewPassword != model.ConfirmPassword)
        {
            return BadRequest(user.Culture == "tr" ? "Yeni şifre ve onay şifresi eşleşmiyor." : "New password and confirmation password do not match.");
        }

        var passwordPolicy = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "PasswordPolicySettings");
        if (passwordPolicy != null)
        {
            var policyError = ValidatePassword(model.NewPassword, JsonConvert.DeserializeObject<PasswordPolicyDto>(passwordPolicy.Value), user.Culture);
            if (!string.IsNullOrEmpty(policyError))
            {
                return BadRequest(policyError);
            }
        }

        var hashedPassword = PasswordHasher.HashPassword(model.NewPassword);
        if (user.Password == hashedPassword)
        {
            return BadRequest(user.Culture == "tr" ? "Yeni şifre mevcut şifre ile aynı olamaz." : "New password cannot be the same as the current password.");
        }

        var isValid = await ValidateAndConsumeTokenAsync(model.UserId, model.Token);
        if (!isValid)
        {
            return BadRequest(user.Culture == "tr" ? "Geçersiz, süresi dolmuş veya zaten kullanılmış jeton." : "Invalid, expired, or already used token.");
        }

        user.Password = PasswordHasher.HashPassword(model.NewPassword);
        user.LastPasswordChange = DateTime.UtcNow;
        _context.Users.Update(user);
        await _context.SaveChangesAsync();

       
        auditLog.Details = user.Name  ?? "";

        await _context.CreateAuditLogAsync(auditLog, performedOnUser: user);

        return Ok(new { message = "Password reset successfully." });
    }

}

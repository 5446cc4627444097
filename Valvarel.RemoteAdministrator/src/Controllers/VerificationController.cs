/*
 * Handles anonymous email verification, second-factor login and password-reset link requests over
 * HTTP POST. Apart from input-control anomalies, every answer is HTTP 200 with an encrypted body
 * carrying an ApiResultCode, so the outcome lives in that code rather than the status. One-time
 * codes and per-email failed-attempt counters go through RedisHelper: send-code stores a code
 * under the plain email, verify-code checks it, and verify-2fa reads a code under a
 * "2FA:"-prefixed key. A successful 2FA check records a session, issues a JWT and sets cookies,
 * while SendResetLink throttles on recent UserToken rows, generates a reset token and mails a
 * link.
 */
using System;
using System.Net.Mail;
using System.Security.Claims;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Controllers;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Options;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Services;
using Microsoft.AspNetCore.DataProtection;
using Valvarel.RemoteAdministrator.Configuration;
using Microsoft.Extensions.Caching.Distributed;
using System.Net.Http.Headers;
using Valvarel.RemoteAdministrator.Common;

namespace Valvarel.RemoteAdministrator.Controllers
{
	/// <summary>
	/// Authorize covers the class, but every action here overrides it with AllowAnonymous. The
	/// "default" rate-limit policy still applies to each action, separately from the per-email
	/// attempt counters below.
	/// </summary>
	[Authorize, Route("api/[controller]"), ApiExplorerSettings(IgnoreApi = true)]
	[EnableRateLimiting("default")]
	public class VerificationController : Controller
	{
		/// <summary>
		/// The EF Core context is used for user lookups, sessions, tokens and audit logs, and is
		/// also handed to UserVerificationService so both work through the same context.
		/// </summary>
		private readonly ValvarelDbContext _context;
		/// <summary>
		/// Holds the instance from IOptions.Value; Verify2FA writes ValidFor on it before issuing a
		/// token.
		/// </summary>
		private readonly JwtIssuerOptions _jwtOptions;
		private readonly GenerateResetTokenHelper _tokenHelper;
		/// <summary>
		/// Receives invalid ModelState together with the partly filled audit log and, where known,
		/// the user, and its result is returned as the action's response.
		/// </summary>
		private readonly HandleExceededInputControlHelper _inputControlHelper;

		public VerificationController(
			ValvarelDbContext context,
			IOptions<JwtIssuerOptions> jwtOptions,
			GenerateResetTokenHelper tokenHelper,
			HandleExceededInputControlHelper inputControlHelper
		)
		{

			_context = context;
			_jwtOptions = jwtOptions.Value;
			// ThrowIfInvalidOptions runs at construction, so any exception it raises surfaces when
			// the controller is created for a request, before the action runs.
			AuthenticationHelper.ThrowIfInvalidOptions(_jwtOptions);
			_tokenHelper = tokenHelper;
			_inputControlHelper = inputControlHelper;
		}

		/// <summary>
		/// Stores a fresh code for ten minutes, keyed by the raw email string, then mails it; the
		/// result code reports only whether MailSender reported success.
		/// </summary>
		[HttpPost("send-code")]
		[AllowAnonymous]
		public async Task<IActionResult> SendVerificationCode([FromBody] EmailRequest request)
		{
			var auditLog = new AuditLog
			{
				HostAddress = this.GetRemoteIpAddressInt()
			};

			// A null body or blank email is rejected before ModelState is consulted, so these
			// requests never reach the input-control audit path.
			if (request == null || string.IsNullOrWhiteSpace(request.Email))
			{
				return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.ApiBadRequest
					})
				));
			}

			// Handle input value control anomaly
			if (!ModelState.IsValid)
				return await _inputControlHelper.HandleAsync(ModelState, auditLog);

			var code = VerificationCodeGenerator.GenerateCode();

			// The code is stored before sending, so a failed send still leaves a usable code
			// cached, and a repeat request calls SetVerificationCode again under the same key.
			RedisHelper.SetVerificationCode(request.Email, code, TimeSpan.FromMinutes(10));

			// Only the exact string "en" selects the English subject; null, empty or "en-US" get
			// the other one. The same culture value goes to the template and mail helpers.
			var subject = request.Culture == "en" ? "Verification Code" : "Doğrulama Kodu";
			var htmlContent = await EmailTemplateHelper.GetVerificationEmailTemplateAsync(request.Culture, code);

			var isSent = await MailSender.SendAsync(request.Email, subject, htmlContent, request.Culture);
			if (isSent)
			{
				return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.HttpReqResult200
					})
				));
			}
			else
			{
				return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.ApiInternalServerError
					})
				));
			}
		}

		/// <summary>
		/// Compares a code from send-code with the cached one and, on a match, updates the
		/// signed-in user's verification for the requested email.
		/// </summary>
		[HttpPost("verify-code")]
		[AllowAnonymous]
		public async Task<IActionResult> VerifyCode([FromBody] VerifyEmailRequest request)
		{
			// The authenticated user is looked up before the null check, so the lookup runs even
			// for empty bodies; the user is later passed to HandleAsync and used after a code
			// match.
			var user = await this.FindAuthenticatedUserAsync(_context);
			if (request == null)
			{
				return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.ApiBadRequest
					})
				));
			}

			var auditLog = new AuditLog
			{
				HostAddress = this.GetRemoteIpAddressInt()
			};

			// Handle input value control anomaly
			if (!ModelState.IsValid)
				return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
			// Brute-force protection
			var attemptKey = $"VerifyCodeAttempts:{request.Email}";
			var attempts = RedisHelper.GetAttemptCount(attemptKey);
			// Checked before the code is read: after six counted misses in the window, the seventh
			// and later requests get 429 even with the right code, and the cached code is left in
			// place.
			if (attempts >= 6)
			{
				return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.HttpReqResult429
					})
				));
			}

			var cachedCode = RedisHelper.GetVerificationCode(request.Email);
			// A code that expired, was never sent or was already used returns 410 without counting
			// an attempt.
			if (cachedCode == null)
			{
				return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.HttpReqResult410
					})
				));
			}

			// Plain string equality, so case and any whitespace must match exactly.
			if (cachedCode == request.Code)
			{
				// The code and counter are cleared before the database update, so if the update
				// throws the client gets 500 and needs a new code.
				RedisHelper.RemoveVerificationCode(request.Email);
				RedisHelper.ResetAttemptCount(attemptKey);

				try
				{
					var userVerificationService = new UserVerificationService(_context);

					// The update runs for an unverified user, or for a verified user whose stored
					// email differs from the requested one; a verified user confirming the same
					// email changes nothing and still gets 200.
					if (!user.IsVerified)
					{
						await userVerificationService.UpdateUserVerificationAsync(user.Id, request.Email, true, this.GetRemoteIpAddressInt());
					}
					else if (user.Email != request.Email)
					{
						await userVerificationService.UpdateUserVerificationAsync(user.Id, request.Email, true, this.GetRemoteIpAddressInt());
					}
				}
				catch (Exception)
				{
					return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.ApiInternalServerError
					})
				));
				}

				return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.HttpReqResult200
					})
				));
			}

			// Only a wrong code reaches here; each one bumps the per-email counter with a
			// ten-minute expiry and returns 401.
			RedisHelper.IncrementAttempt(attemptKey, TimeSpan.FromMinutes(10));

			return Ok(new ApiResponse<string>(
				EncryptionHelper.EncryptResponse(new
				{
					code = (int)ApiResultCode.HttpReqResult401
				})
			));
		}

		/// <summary>
		/// Completes a second-factor login for the user named by request.Id. Once the code matches,
		/// the steps run in order because the cookies need the issued token and the saved
		/// UserToken.
		/// </summary>
		[HttpPost("verify-2fa")]
		[AllowAnonymous]
		public async Task<IActionResult> Verify2FA([FromBody] VerifyEmailRequest request)
		{
			if (request == null || string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Code))
			{
				return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.ApiBadRequest
					})
				));
			}
			var auditLog = new AuditLog
			{
				HostAddress = this.GetRemoteIpAddressInt()
			};
			// Handle input value control anomaly
			if (!ModelState.IsValid)
				return await _inputControlHelper.HandleAsync(ModelState, auditLog);
			// A separate prefix means 2FA failures and email-verification failures for the same
			// address are counted apart.
			var attemptKey = $"Verify2FAAttempts:{request.Email}";
			var attempts = RedisHelper.GetAttemptCount(attemptKey);

			if (attempts >= 6)
			{
				return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.HttpReqResult429
					})
				));
			}
			// The user is found by Id, not email; deleted or inactive users get 401, and the email
			// comparison below ties that Id to the address whose code is checked.
			var user = await _context.Users.Where(u => u.Id == request.Id && !u.IsDeleted && u.IsActive)
				.FirstOrDefaultAsync();
			if (user == null)
			{
				return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.HttpReqResult401
					})
				));
			}

			// A mismatch returns 403 without counting an attempt.
			if (user.Email != request.Email)
			{
				return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.ApiForbidden
					})
				));
			}

			var cachedCode = RedisHelper.GetVerificationCode("2FA:" + request.Email);
			// A missing and a wrong code are treated alike: both count an attempt and both return
			// 410, whereas verify-code returns 401 for a wrong one.
			if (cachedCode == null || cachedCode != request.Code)
			{
				RedisHelper.IncrementAttempt(attemptKey, TimeSpan.FromMinutes(10));
				return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.HttpReqResult410
					})
				));
			}

			// The code is consumed only after a match, and the attempt counter is reset with it.
			RedisHelper.RemoveVerificationCode("2FA:" + request.Email);
			RedisHelper.ResetAttemptCount(attemptKey);

			// The role passed is the UserRole constant, not user.Role; user.Role only appears in
			// the response body.
			var claimsIdentity = AuthenticationHelper.GetClaimsIdentity(user.Id, user.Name, AuthenticationHelper.UserRole);
			var identity = new UserIdentity
			{
				User = user,
				ClaimsIdentity = claimsIdentity
			};

			// The session is only added to the context here and is written by the SaveChangesAsync
			// below, together with the token row and any culture change.
			var userSession = new UserSession
			{
				UserName = user.Name,
				HostAddress = this.GetRemoteIpAddressInt(),
				SessionResult = UserSessionResult.Success
			};

			await _context.UserSessions.AddAsync(userSession);

			// The lifetime comes from the user's ExpireTime. It is set on the shared options
			// before IssueTokenAsync, and the same minute count sets the access_token cookie
			// expiry.
			var validForMinutes = AuthenticationHelper.GetUserExpireTimeMinute(identity.User.ExpireTime);
			_jwtOptions.ValidFor = TimeSpan.FromMinutes(validForMinutes);

			var token = await AuthenticationHelper.IssueTokenAsync(identity.ClaimsIdentity, _jwtOptions, validForMinutes);
			var userToken = new UserToken
			{
				ExpireTime = _jwtOptions.Expiration,
				UserId = identity.User.Id
			};



			// One instance is added both to the user's collection and to the DbSet.
			identity.User.UserTokens.Add(userToken);

			_context.UserTokens.Add(userToken);

			// Users with no culture get "tr", which is saved below and used for the culture cookie
			// and the response.
			if (string.IsNullOrEmpty(identity.User.Culture))
			{
				identity.User.Culture = "tr";
			}
			await _context.SaveChangesAsync();

			// With HTTPS enabled, both auth cookies are Secure with SameSite=Strict; otherwise
			// they go over plain HTTP with Lax. Both are HttpOnly and scoped to the configured
			// host.
			var env = CertificatesHelper.IsHttpsEnable();
			this.Response.Cookies.Append("access_token", $"{token.AccessToken}", new CookieOptions
			{
				HttpOnly = true,
				Secure = env,
				SameSite = env ? SameSiteMode.Strict : SameSiteMode.Lax,
				Expires = DateTime.UtcNow.AddMinutes(validForMinutes),
				Domain = ValvarelWebHost.GetValvarelHost(),
				Path = "/"
			});
			// Carries the UserToken Id, read after SaveChangesAsync, and lasts seven days
			// independently of the access-token lifetime.
			this.Response.Cookies.Append("refresh_id", $"{userToken.Id}", new CookieOptions
			{
				HttpOnly = true,
				Secure = env,
				SameSite = env ? SameSiteMode.Strict : SameSiteMode.Lax,
				Expires = DateTime.UtcNow.AddDays(7),
				Domain = ValvarelWebHost.GetValvarelHost(),
				Path = "/"
			});

			// With only HttpOnly set and no Expires, this is a session cookie using the default
			// domain and path.
			this.Response.Cookies.Append("culture", identity.User.Culture, new CookieOptions
			{
				HttpOnly = true,
			});

			return Ok(new ApiResponse<string>(
				EncryptionHelper.EncryptResponse(new
				{
					code = (int)ApiResultCode.HttpReqResult200,
					culture = identity.User.Culture,
					favoritePageId = identity.User.SumOfPageId,
					isFirstLogin = identity.IsFirstLogin,
					writePermission = identity.User.WritePermissionId,
					userName = identity.User.Name,
					role = identity.User.Role,
					themeMode = identity.User.ThemeMode
				})
			));


		}

		/// <summary>
		/// Each failure path logs the prefilled audit entry before answering, so unknown,
		/// unverified, throttled and undelivered requests are all recorded.
		/// </summary>
		[HttpPost("send-reset-link")]
		[AllowAnonymous]
		public async Task<IActionResult> SendResetLink([FromBody] EmailRequest request)
		{
			// Prefilled as a Warning-level reset failure with the email as details; later paths
			// raise the severity or switch the action type before saving.
			var auditLog = new AuditLog
			{
				HostAddress = this.GetRemoteIpAddressInt(),
				AuditLogActionType = AuditLogActionType.ResetPasswordViaEmailFailure,
				AuditLogSeverity = AuditLogSeverity.Warning,
				Details = request.Email ?? "",
				AuditLogDomain = AuditLogDomain.ForgotPassword
			};
			// Handle input value control anomaly
			if (!ModelState.IsValid)
				return await _inputControlHelper.HandleAsync(ModelState, auditLog);
			// Exact email match among active, non-deleted users; an unknown address logs the entry
			// without a user and returns ApiNotFound.
			var user = await _context.Users
				.Where(u => u.Email == request.Email && !u.IsDeleted && u.IsActive)
				.FirstOrDefaultAsync();

			if (user == null)
			{
				await _context.CreateAuditLogAsync(auditLog);

				return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.ApiNotFound
					})
				));
			}
			// Unverified users cannot reset by email; the failure is logged against the user.
			if (!user.IsVerified)
			{
				await _context.CreateAuditLogAsync(auditLog, user);

				return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.ApiForbidden
					})
				));
			}

			// Check if a token was created for the user in the last two minutes
			var existingToken = await _context.UserTokens
				.Where(t => t.UserId == user.Id && t.CreationTime > DateTime.UtcNow.AddMinutes(-2))
				.FirstOrDefaultAsync();

			// Any UserToken whose CreationTime falls in the last two minutes blocks the request,
			// which may include rows added by Verify2FA. For example, a request 90 seconds after
			// such a row is refused, while one after three minutes passes.
			if (existingToken != null)
			{
				await _context.CreateAuditLogAsync(auditLog, user);

				return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.ApiTooManyRequests
					})
				));
			}

			// Generate a new reset token
			var token = await _tokenHelper.GenerateResetTokenAsync(user.Id);

			// Build the reset link
			var hostName = ValvarelWebHost.GetValvarelHost();
			var hostAndPort = ValvarelWebHost.GetHostAndPort();
			var scheme = CertificatesHelper.IsHttpsEnable() ? "https" : "http";
			// When GetHostAndPort returns null, pageHost is empty and the link becomes a relative
			// path starting at /new-password, with userId and token inserted as-is into the query.
			var pageHost = hostAndPort != null ? $"{hostAndPort}" : "";
			var resetLink = $"{pageHost}/new-password?userId={user.Id}&token={token}";// Link to frontend reset password page

			// Send email with reset link
			var subject = request.Culture == "en" ? "Password Reset Request" : "Şifre Sıfırlama Talebi";
			var htmlContent = await EmailTemplateHelper.GetResetPasswordTemplateAsync(request.Culture, resetLink);

			var isSent = await MailSender.SendAsync(request.Email, subject, htmlContent, request.Culture);
			// On a failed send, the entry is raised to Critical before logging and the client gets
			// 500.
			if (!isSent)
			{
				auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
				await _context.CreateAuditLogAsync(auditLog, user);

				return Ok(new ApiResponse<string>(
					EncryptionHelper.EncryptResponse(new
					{
						code = (int)ApiResultCode.ApiInternalServerError
					})
				));
			}


			// The same entry is reused with its action switched to ResetPassword, keeping Warning
			// severity and the email details.
			auditLog.AuditLogActionType = AuditLogActionType.ResetPassword;
			await _context.CreateAuditLogAsync(auditLog, user);

			return Ok(new ApiResponse<string>(
				EncryptionHelper.EncryptResponse(new
				{
					code = (int)ApiResultCode.HttpReqResult200
				})
			));
		}
	}
}

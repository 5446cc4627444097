using System;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Helpers;

public static class PasswordHelper
{
	public static IActionResult ValidatePasswordRules(User user, UserDto userDto, DbContext context)
	{
		// The old password is checked before anything else, so a wrong old password always yields
		// that message even if the new one is also invalid.
		PasswordVerificationResult passwordVerificationResult = new PasswordHasher<User>().VerifyHashedPassword(user, user.Password, userDto.OldPassword);
		if (passwordVerificationResult == PasswordVerificationResult.Failed)
		{
			// Any culture other than exactly "tr" receives the English text.
			return new BadRequestObjectResult((user.Culture == "tr") ? "Eski şifreniz yanlış." : "Old password is incorrect.");
		}
		if (!string.IsNullOrEmpty(userDto.Password) && userDto.Password != userDto.ConfirmPassword)
		{
			return new BadRequestObjectResult((user.Culture == "tr") ? "Yeni şifre ve onay şifresi eşleşmiyor." : "New password and confirmation password do not match.");
		}
		// This equality check runs even when the new password is empty, since the confirmation
		// check above is skipped for an empty password.
		if (userDto.OldPassword == userDto.Password)
		{
			return new BadRequestObjectResult((user.Culture == "tr") ? "Yeni şifre, eski şifreyle aynı olamaz." : "New password cannot be the same as the old password.");
		}
		// Comparison ignores case, so for a name such as "Ali" the password "xALIx" is rejected.
		userDto.Password ??= string.Empty;
		if (userDto.Password.Contains(user.Name, StringComparison.OrdinalIgnoreCase))
		{
			return new BadRequestObjectResult((user.Culture == "tr") ? "Şifre kullanıcı adını içeremez." : "Password cannot contain the username.");
		}
		return new OkResult();
	}
}

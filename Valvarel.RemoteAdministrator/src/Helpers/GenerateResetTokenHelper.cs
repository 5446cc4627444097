/*
 * Creates a password reset token by inserting a UserToken row and saving it at once, then returns
 * the row's new Guid id as the token string.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Helpers;
public class GenerateResetTokenHelper
{
    private readonly ValvarelDbContext _context;

    public GenerateResetTokenHelper(ValvarelDbContext context)
    {
        _context = context;
    }

    public async Task<string> GenerateResetTokenAsync(Guid userId, int expireHours = 24)
    {
        Guid tokenId = Guid.NewGuid();
        var creationTime = DateTime.UtcNow;
        // With the default of 24, a token created at 10:00 UTC expires at 10:00 UTC the next day.
        var expireTime = creationTime.AddHours(expireHours);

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
}

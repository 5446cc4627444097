using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// <c>FileWhitelistEntry.Create</c>, which the file whitelist's force-add calls: a new entry from the request, owned
    /// by the user who adds it, with its id already set so that device and group links can point at it before the save
    /// (the context stamps its creation and modification times on the save).
    /// </summary>
    public static class FileWhitelistEntryFactory
    {
        extension(FileWhitelistEntry)
        {
            public static FileWhitelistEntry Create(Guid userId, FilelistEntryDto value)
            {
                return new FileWhitelistEntry
                {
                    Id = Guid.NewGuid(),
                    UserId = userId,
                    CreatedByUserId = userId,
                    Description = value.Description,
                    Fingerprint = value.Fingerprint,
                    Size = value.Size
                };
            }
        }
    }
}

/*
 * Carries only a refresh token's last access time, stored as a long.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class RefreshTokenDto
    {
        public long LastAccessTime { get; set; }






    }






}

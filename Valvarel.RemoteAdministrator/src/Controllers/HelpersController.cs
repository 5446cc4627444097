/*
 * Accepts one uploaded file and returns its name, size and a lowercase hex hash, after looking up
 * the signed-in user and checking their permission for the IoC list page. The iocType route
 * segment picks the hash: Sha256 gives SHA-256, and every other value falls through to MD5. The
 * whole file is copied into memory before hashing.
 */
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class HelpersController:Controller
    {
        private readonly ValvarelDbContext _context;

        public HelpersController(ValvarelDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// 20 * 1024 * 1024 = 20,971,520 bytes is the largest request body this action accepts.
        /// </summary>
        [RequestSizeLimit(20 * 1024 * 1024)]
        [HttpPost("calculateHashAndSize/{iocType}")]
        public async Task<IActionResult> CalculateMD5AndSize(IoCType iocType)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            var requiredPageId = PageId.IoCList;
            UserHelper.CheckUserPermission(_context, user, PageId.IoCList, requiredPageId, null);

            // Only the first uploaded file is used; any further files are ignored.
            var file = Request.Form.Files.Any() ? Request.Form.Files[0] : null;

            // A missing or zero-length upload returns 400 with UploadErrorType.Empty, so no hash
            // is computed.
            if (file == null || file.Length <= 0)
            {
                return BadRequest(UploadErrorType.Empty);
            }

            var fileBytes = default(Byte[]);

            using (var stream = new MemoryStream())
            {
                await file.CopyToAsync(stream);
                fileBytes = stream.ToArray();
            }

            var hashAndSize = new HashAndSize();
            hashAndSize.FileSize = file.Length;
            hashAndSize.FileName = file.FileName;

            if (iocType == IoCType.Sha256)
            {
                using (var sha256 = SHA256.Create())
                {
                    var hashBytes = sha256.ComputeHash(fileBytes);
                    // BitConverter gives "AB-CD-…"; stripping dashes and lowercasing turns
                    // SHA-256's 32 bytes into 64 hex characters.
                    hashAndSize.FileHash = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                }
            }
            else
            {
                using (var md5 = MD5.Create())
                {
                    var hashBytes = md5.ComputeHash(fileBytes);
                    // MD5's 16 bytes become 32 hex characters.
                    hashAndSize.FileHash = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                }
            }

            return Ok(hashAndSize);
        }
    }
}

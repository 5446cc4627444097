/*
 * A MIME type rule made of an action, a path and its type list. Types starts empty, so callers can
 * add to it without a null check.
 */
using System.Collections.Generic;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class MimeTypeDto
    {
        public MimeTypeAction Action { get; set; }
        public string Path { get; set; }
        public List<string> Types { get; set; } = new List<string>();
    }
}

/*
 * Eleven upload error reasons with explicit values 1–11, and 0 Undefined when no reason is set.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum UploadErrorType
{
    Undefined = 0,
    Empty = 1,
    Incompatible = 2,
    UploadFailed = 3,
    CorruptedFile = 4,
    NotFound = 5,
    SizeExceeded = 6,
    InvalidLicense = 7,
    UploadWebsiteFailed = 8,
    WrongPassword = 9,
    PreviouslyEntered = 10,
    PreviouslyEnteredLicense = 11
}

/*
 * Numeric result codes: OK is zero, ServerFault is negative, None is a separate sentinel far below
 * it, and the rest are positive.
 */
namespace WakeService.Common
{
    public enum ErrorCode
    {
        None = -999,
        ServerFault = -1,
        OK = 0,
        AppNotAuthorized = 1,
        MissingApiKeyId = 2,
        MediaTypeNotSupported = 3,
        ServiceUnavailable = 4,
        UnsupportedCapabilities = 11,
        BadFormat = 12,
        SessionNotFound = 13,
        NotWakeable = 14,
        PermissionDenied = 15,
        UnparseableSessionId = 16,
        PartialContent = 17
    }
}

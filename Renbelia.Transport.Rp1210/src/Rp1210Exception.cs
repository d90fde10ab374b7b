/*
 * Carries an RP1210 error code and an optional sub-error and builds its message from them, e.g.
 * operation 'Send', code 5, sub-error 0 and empty driver text give 'Send failed: RP1210 error 5'.
 */
namespace Renbelia.Transport.Rp1210;

public sealed class Rp1210Exception : Exception
{
    public short ErrorCode { get; }
    public int SubErrorCode { get; }

    public Rp1210Exception(string operation, short errorCode, string driverMessage, int subErrorCode = 0)
        : base($"{operation} failed: RP1210 error {errorCode}"
               + (subErrorCode != 0 ? $" (sub-error {subErrorCode})" : "")
               + (string.IsNullOrWhiteSpace(driverMessage) ? "" : $" - {driverMessage.Trim()}"))
    {
        ErrorCode = errorCode;
        SubErrorCode = subErrorCode;
    }
}

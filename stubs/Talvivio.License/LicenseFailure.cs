// Stand-in for the maker's licence library, which is not served: the reasons a licence is refused.
// This build carries no key, so "no key" is the one failure a real bundle gets; NoKey and
// Incompatible are two names for it (the credential and the licence callers name it each their way).
namespace Talvivio;

public enum LicenseFailure
{
    Empty,
    BadSignature,
    WrongProduct,
    Expired,
    MaintenanceExpired,
    Incompatible,
    NoKey = Incompatible,
}

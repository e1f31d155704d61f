// Stand-in for the maker's licence library, which is not served: the refusal, with its reason.
namespace Talvivio;

public class LicenseException : Exception
{
    public LicenseFailure Reason { get; }

    public LicenseException(LicenseFailure reason, string message) : base(message)
    {
        Reason = reason;
    }
}

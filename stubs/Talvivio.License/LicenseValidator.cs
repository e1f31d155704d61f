// Stand-in for the maker's licence library, which is not served. It carries NO key, so it can
// check no signature and refuses every licence and credential: an empty text as Empty, anything
// else as the "no key" failure.
namespace Talvivio;

public static class LicenseValidator
{
    public static LicenseInfo Validate(string bundle, string product)
    {
        if (string.IsNullOrWhiteSpace(bundle))
        {
            throw new LicenseException(LicenseFailure.Empty, "the licence text is empty");
        }
        throw new LicenseException(LicenseFailure.NoKey, "this build carries no key to check a " + product + " licence");
    }
}

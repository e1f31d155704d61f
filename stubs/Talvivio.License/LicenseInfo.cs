// Stand-in for the maker's licence library, which is not served: what a checked licence says.
// Without a key nothing is ever checked, so nothing ever fills one.
namespace Talvivio;

public class LicenseInfo
{
    public string Holder { get; set; }
    public string Email { get; set; }
    public string Kind { get; set; }
    public string LicenseId { get; set; }
    public int Seats { get; set; }
    public DateTime MaintenanceExpiry { get; set; }
    public bool IsMachineBound { get; set; }
    public string Machine { get; set; }
    public bool Perpetual { get; set; }
}

/*
 * Carries a free-plan registration reply: status, used and remaining counts, plan, limit (default
 * one), and a license key.
 */
namespace ZenlaNex;

public sealed class FreeRegistrationResponse
{
    public string Status { get; set; } = "";
    public int Used { get; set; }
    public int Remaining { get; set; }
    public string Plan { get; set; } = "free";
    public int Limit { get; set; } = 1;
    public string License_Key { get; set; } = "";
}

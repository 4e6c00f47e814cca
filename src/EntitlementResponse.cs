/*
 * Shapes a reply about a migration job's entitlement: a success flag, a job id and status, usage
 * counts, plan, limit, billing mode and checkout links. When fields are not set, the defaults
 * describe a free plan with a limit of one and a non-null empty summary.
 */
namespace ZenlaNex;

public sealed class EntitlementResponse
{
    public bool Ok { get; set; }
    public string Job_Id { get; set; } = "";
    public string Status { get; set; } = "";
    public EntitlementSummary Entitlement { get; set; } = new EntitlementSummary();
}

public sealed class EntitlementSummary
{
    public int Used { get; set; }
    public int Reserved { get; set; }
    public int Remaining { get; set; }
    public bool Can_Migrate { get; set; }
    public bool Paid { get; set; }
    public string Plan { get; set; } = "free";
    public int Limit { get; set; } = 1;
    public string Billing_Mode { get; set; } = "";
    public string Technician_Checkout_Url { get; set; } = "";
    public string Msp_Checkout_Url { get; set; } = "";
}

// Stand-in for the maker's relay, licence and entitlement service: in-memory migration allowances
// (status, reserve, consume, release); allowances exist only through GrantAllowance; not the real service.
using System.Text.Json;

namespace ZenlaNex.Relay;

public sealed partial class RelayServer
{
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.Ordinal);

    private sealed class Account
    {
        public int Limit, Used;
        public readonly HashSet<string> Reserved = new(StringComparer.Ordinal), Consumed = new(StringComparer.Ordinal);
        public int Remaining => Math.Max(0, Limit - Used - Reserved.Count);
    }

    /// <summary>The only way an allowance exists: sets the installation's limit to this many migrations.</summary>
    public void GrantAllowance(string installationId, int migrations)
    {
        lock (_gate) AccountFor(installationId).Limit = Math.Max(0, migrations);
    }

    public int Used(string installationId)
    {
        lock (_gate) return _accounts.TryGetValue(installationId, out var a) ? a.Used : 0;
    }

    public int Reserved(string installationId)
    {
        lock (_gate) return _accounts.TryGetValue(installationId, out var a) ? a.Reserved.Count : 0;
    }

    private (int, object) Entitlement(string action, Dictionary<string, JsonElement> body)
    {
        if (action is not ("status" or "reserve" or "consume" or "release")) throw new RelayError(404, "unknown route");
        var id = Required(body, "installationId");
        lock (_gate)
        {
            if (action == "status") return (200, Summary(_accounts.TryGetValue(id, out var known) ? known : new Account()));
            var job = Required(body, "jobId");
            var a = AccountFor(id);
            string status;
            switch (action)
            {
                case "reserve":
                    // Reserving the same job again is a no-op; a new job, or another restore of a
                    // consumed one, needs a free migration.
                    if (!a.Reserved.Contains(job) && a.Remaining <= 0) throw new RelayError(402, "no migrations remaining; the stand-in grants none by itself");
                    a.Reserved.Add(job);
                    status = "reserved";
                    break;
                case "consume":
                    // A repeated consume of the same job is not counted twice.
                    if (a.Reserved.Remove(job)) { a.Used++; a.Consumed.Add(job); }
                    else if (!a.Consumed.Contains(job)) throw new RelayError(409, "job is not reserved");
                    status = "consumed";
                    break;
                default:
                    status = a.Reserved.Remove(job) ? "released" : "not_reserved";
                    break;
            }
            return (200, new { ok = true, job_id = job, status, entitlement = Summary(a) });
        }
    }

    private Account AccountFor(string installationId)
    {
        if (!_accounts.TryGetValue(installationId, out var a)) _accounts[installationId] = a = new Account();
        return a;
    }

    // An installation without an allowance has registered no free migration, and the stand-in lets none register.
    private static object Summary(Account a) => new
    {
        used = a.Used, reserved = a.Reserved.Count, remaining = a.Remaining, can_migrate = a.Remaining > 0,
        paid = false, plan = a.Limit > 0 ? "free" : "unregistered", limit = a.Limit, billing_mode = "stand-in", technician_checkout_url = "", msp_checkout_url = "",
    };
}

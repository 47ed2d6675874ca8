using Garlalor.Core.Support;

namespace Garlalor.Core.Billing;

/// <summary>The relay's answer to "may this account use the paid features", as the window shows it.</summary>
public sealed record Entitlement(bool Active, string? Plan, DateTimeOffset? Until);

/// <summary>
/// Asks the relay for the signed-in account's subscription. A RelayException is not caught here:
/// the bridge answers it as an error.
/// </summary>
public sealed class EntitlementChecker(RelayClient relay)
{
    public async Task<Entitlement> CurrentAsync(CancellationToken cancellationToken = default) =>
        await relay.GetAsync<Entitlement>("/api/entitlement", cancellationToken) ?? new Entitlement(false, null, null);
}

using System.Net;
using TelsaRel.App.Models;

namespace TelsaRel.App.Services;

/// <summary>
/// A refusal has its message in Reason and no subnets. An allowed decision has an empty Reason and
/// lists each requested network once, in request order.
/// </summary>
public sealed record DiscoverySafetyDecision(bool IsAllowed, string Reason, IReadOnlyList<string> NormalizedSubnets);

/// <summary>
/// Decides whether a discovery scan may run: the kind of scan is switched on, the subnets are valid CIDR, local to
/// this machine or allowed in the settings (unless external networks are allowed), they hold no more addresses than
/// one scan may probe, and a full scan comes no sooner than <see cref="DiscoverySettings.MinFullScanIntervalMinutes"/>
/// after the last full scan this process allowed.
/// </summary>
public static class NetworkDiscoverySafetyPolicy
{
    /// <summary>
    /// Shared by every caller in the process. The lock keeps two concurrent full scans from both
    /// passing the interval check.
    /// </summary>
    private static readonly object Gate = new();
    private static DateTimeOffset? _lastFullScanUtc;

    /// <summary>
    /// Checks run in order and the first failure is returned.
    /// </summary>
    public static DiscoverySafetyDecision Evaluate(DiscoverySettings settings, DiscoveryScanRequest request, DateTimeOffset now)
    {
        // Origins not listed here depend only on AutoScanEnabled. A manual scan ignores
        // AutoScanEnabled.
        var switchedOn = request.Origin switch
        {
            DiscoveryRequestOrigin.Manual => request.Profile == DiscoveryScanProfile.Full ? settings.ManualFullScanEnabled : settings.ManualFastScanEnabled,
            DiscoveryRequestOrigin.Startup => settings.AutoScanEnabled && settings.ScanOnStartup,
            DiscoveryRequestOrigin.NetworkChanged => settings.AutoScanEnabled && settings.ScanOnNetworkChange,
            _ => settings.AutoScanEnabled
        };
        if (!settings.FeatureEnabled || !switchedOn)
        {
            return Refuse("Этот вид поиска устройств выключен в настройках.");
        }

        var subnets = new List<(IPAddress Network, int Prefix, string Cidr)>();
        foreach (var subnet in request.Subnets)
        {
            if (!NetworkAdapterDiscoveryService.TryParseCidr(subnet, out var network, out var prefix, out var cidr))
            {
                return Refuse($"Подсеть «{subnet}» указана не в формате CIDR, например 192.168.1.0/24.");
            }

            if (subnets.All(item => item.Cidr != cidr))
            {
                subnets.Add((network, prefix, cidr));
            }
        }

        if (subnets.Count == 0)
        {
            return Refuse("Не указана подсеть для поиска.");
        }

        // The locality check runs only when external networks are not allowed and the restriction
        // is on. Either setting alone turns it off.
        if (!settings.AllowExternalNetworks && settings.RestrictToLocalAndAllowedSubnets)
        {
            var permitted = new List<(IPAddress Network, int Prefix)>();
            foreach (var cidr in NetworkAdapterDiscoveryService.GetLocalIPv4Networks().Select(local => local.Cidr).Concat(settings.AllowedSubnets))
            {
                // Allowed entries that do not parse are skipped rather than refusing the request.
                if (NetworkAdapterDiscoveryService.TryParseCidr(cidr, out var network, out var prefix, out _))
                {
                    permitted.Add((network, prefix));
                }
            }

            foreach (var subnet in subnets)
            {
                if (!permitted.Any(allowed => NetworkAdapterDiscoveryService.Contains(allowed.Network, allowed.Prefix, subnet.Network, subnet.Prefix)))
                {
                    return Refuse($"Подсеть {subnet.Cidr} не относится к локальной сети этого компьютера и не разрешена в настройках поиска.");
                }
            }
        }

        var limit = request.Origin == DiscoveryRequestOrigin.Manual ? settings.MaxAddressesPerManualScan : settings.MaxAddressesPerAutoScan;
        // For example, two /24 subnets count 508 addresses.
        var addressCount = subnets.Sum(subnet => NetworkAdapterDiscoveryService.CountHosts(subnet.Prefix));
        if (addressCount > limit)
        {
            return Refuse($"Слишком большой диапазон: {addressCount} адресов, а за один поиск можно проверить не больше {limit}.");
        }

        if (request.Profile == DiscoveryScanProfile.Full)
        {
            lock (Gate)
            {
                var interval = TimeSpan.FromMinutes(settings.MinFullScanIntervalMinutes);
                // With no earlier full scan there is no wait. With a 30-minute interval and a last
                // scan at 10:00, the next one is allowed from 10:30.
                if (_lastFullScanUtc is { } last && now - last < interval)
                {
                    return Refuse($"Полный поиск можно запускать не чаще раза в {settings.MinFullScanIntervalMinutes} мин. Следующий — после {(last + interval).ToLocalTime():HH:mm}.");
                }

                // The time is recorded when the scan is allowed, not when it ends. This is the
                // last check, so a refused request never starts the interval.
                _lastFullScanUtc = now;
            }
        }

        return new DiscoverySafetyDecision(true, "", subnets.Select(subnet => subnet.Cidr).ToList());
    }

    private static DiscoverySafetyDecision Refuse(string reason) => new(false, reason, []);
}

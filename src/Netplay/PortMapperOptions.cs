namespace ASE.Netplay;

/// <summary>
/// Settings for opening a UDP port on the local gateway (router) via NAT-PMP, PCP or UPnP IGD
/// over SSDP.
/// </summary>
public sealed class PortMapperOptions
{
    /// <summary>NAT-PMP / PCP server port on the gateway.</summary>
    public int PmpPort = 5351;

    /// <summary>UPnP SSDP multicast destination.</summary>
    public System.Net.IPEndPoint SsdpTarget =
        new(System.Net.IPAddress.Parse("239.255.255.250"), 1900);

    /// <summary>Requested lease in seconds.</summary>
    public int LifetimeSeconds = 3600;
    public TimeSpan MinRenewal = TimeSpan.FromSeconds(30);
    public TimeSpan SsdpWait = TimeSpan.FromSeconds(2);

    /// <summary>Candidate gateway addresses to use instead of the host's own.</summary>
    public IReadOnlyList<System.Net.IPAddress>? Gateways;

    /// <summary>Test-only: let discovery accept the loopback address as a gateway.</summary>
    public bool AllowLoopback;

    /// <summary>
    /// This is one shared instance with public mutable fields. Changing a field here changes it for
    /// every caller that uses Default, so copy it before changing settings.
    /// </summary>
    public static readonly PortMapperOptions Default = new();
}

namespace ASE.Netplay;

/// <summary>
/// One change in the machine's external controls, applied identically on
/// every machine at one agreed-upon instant.
/// </summary>
public readonly record struct InputEvent(
    EventKind Kind,
    int A,
    int B = 0);

namespace ASE;

/// <summary>File names as GEMDOS sees them on a hard disk.</summary>
public static class GemdosHD
{
    // Besides letters and digits, the characters an 8.3 name may hold.
    private const string Allowed = "!#$%&'()-@^_`{}~";

    /// <summary>
    /// A host file name as an Atari 8.3 name: upper case, characters TOS cannot take replaced with '_', name and
    /// extension (after the last dot) cut to 8 and 3.
    /// </summary>
    public static string HostNameToAtari(string name)
    {
        var dot = name.LastIndexOf('.');
        var stem = Clean(dot > 0 ? name[..dot] : name, 8);
        var extension = dot > 0 ? Clean(name[(dot + 1)..], 3) : "";
        if (stem.Length == 0) stem = "_";
        return extension.Length > 0 ? stem + "." + extension : stem;
    }

    private static string Clean(string part, int length)
    {
        var chars = part.ToUpperInvariant().Take(length)
            .Select(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' || Allowed.Contains(c) ? c : '_');
        return new string(chars.ToArray());
    }
}

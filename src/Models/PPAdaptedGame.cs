namespace ASE.Models;

/// <summary>A game of the catalogue (PPAdaptedGames.json): its title, and the library entry's folder or ZIP name.</summary>
public sealed class PPAdaptedGame
{
    public string Name { get; set; }
    public string Path { get; set; }
}

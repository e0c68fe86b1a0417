namespace BrinoRio.Core.Models;

/// <summary>
/// Picture of the current game. State is "NONE" without a game, "LOADING" while it is looked up,
/// then "READY" with ImageUrl or "NOT_FOUND".
/// </summary>
public class GameArtwork
{
    public string State { get; set; } = "NONE";
    public string? ImageUrl { get; set; }
}

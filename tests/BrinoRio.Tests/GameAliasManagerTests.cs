using BrinoRio.Core.Services;
using Xunit;

namespace BrinoRio.Tests;

public class GameAliasManagerTests
{
    [Fact]
    public void AliasIsKeptAcrossReloadAndRemoved()
    {
        new GameAliasManager().SetAlias("Elden Ring", "Tarnished");

        // A fresh instance only sees the alias if SetAlias saved it.
        var reloaded = new GameAliasManager();
        // Lookup ignores case, while GetAllAliases keeps the name as it was set.
        Assert.Equal("Tarnished", reloaded.GetAlias("elden ring"));
        Assert.Equal("Tarnished", reloaded.GetAllAliases()["Elden Ring"]);

        reloaded.RemoveAlias("Elden Ring");
        // With no alias left, GetAlias returns the name itself.
        Assert.Equal("Elden Ring", new GameAliasManager().GetAlias("Elden Ring"));
    }

    [Fact]
    public void BlankAliasRemovesAndBlankNameIsIgnored()
    {
        var aliases = new GameAliasManager();
        aliases.SetAlias("Hades", "Zagreus");
        aliases.SetAlias("Hades", "");
        // A null game name is ignored and does not throw.
        aliases.SetAlias(null, "Nobody");

        var reloaded = new GameAliasManager();
        Assert.Equal("Hades", reloaded.GetAlias("Hades"));
        Assert.DoesNotContain("Nobody", reloaded.GetAllAliases().Values);
    }
}

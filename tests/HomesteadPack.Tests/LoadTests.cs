/*
 * Tests plug-in loading without a world. The config file must hold 36 settings, with the stone
 * portal recipe at its current default. Old default values in an existing config are replaced,
 * logged and written back, while changed values stay. The sakura piece tokens must translate in
 * both English and Ukrainian.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace HomesteadPack.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingBindsAll36SettingsInTheConfigFileAndLogsTheLoadLine() => Fresh.Run(() =>
        {
            Session s = Session.Start(world: false);

            // A setting line is one that does not start with # and contains ' = ', which skips
            // comments and section headers.
            string[] settings = File.ReadAllLines(Session.ConfigPath).Where(l => !l.StartsWith("#") && l.Contains(" = ")).ToArray();
            Assert.Equal(36, settings.Length);
            Assert.Contains("StonePortalRecipe = MoltenCore:5,GreydwarfEye:20,Grausten:30", settings);
            Assert.Equal(1, s.Count("[Info   :Homestead Pack] Homestead Pack 1.0.13 loaded"));
        });

        [Fact]
        public void OldDefaultsAreUpgradedAndLoggedWhileChangedValuesStay() => Fresh.Run(() =>
        {
            // StonePortalRecipe and CostBush hold old defaults. CostLarge holds a value that is
            // not an old default, so it must stay.
            Session s = Session.Start(world: false, config:
                "[1. Portals]\nStonePortalRecipe = SurtlingCore:5,GreydwarfEye:20,Grausten:30\n" +
                "[4. Sakura]\nCostBush = Wood:4,Resin:2,Dandelion:3\nCostLarge = BeechSeeds:7\n");

            Assert.Equal("MoltenCore:5,GreydwarfEye:20,Grausten:30", HomesteadPlugin.StonePortalRecipe.Value);
            Assert.Equal("BeechSeeds:1", HomesteadPlugin.CostBush.Value);
            Assert.Equal("BeechSeeds:7", HomesteadPlugin.CostLarge.Value);
            Assert.Equal(1, s.Count("Config 1. Portals/StonePortalRecipe upgraded from the old default to 'MoltenCore:5,GreydwarfEye:20,Grausten:30'"));
            Assert.Equal(1, s.Count("Config 4. Sakura/CostBush upgraded from the old default to 'BeechSeeds:1'"));
            // Only these two upgrades may be logged.
            Assert.Equal(2, s.Count("upgraded from the old default"));
            string file = File.ReadAllText(Session.ConfigPath);
            // The upgraded value must also be written back to the file.
            Assert.Contains("CostBush = BeechSeeds:1\n", file);
            Assert.Contains("CostLarge = BeechSeeds:7\n", file);
        });

        [Fact]
        public void PieceTokensResolveInTheGamesLanguage() => Fresh.Run(() =>
        {
            Session.Start(world: false);
            // Ten tokens: a name and a _desc for each of the five sakura pieces.
            string[] tokens = new[] { "large", "young", "weeping", "bonsai", "bush" }
                .SelectMany(id => new[] { "$piece_sakura_" + id, "$piece_sakura_" + id + "_desc" }).ToArray();

            Assert.Equal("Potted Sakura Bonsai", Localization.instance.Localize("$piece_sakura_bonsai"));
            // A token with no text would come back as written, $ included.
            Assert.All(tokens, t => Assert.DoesNotContain("$", Localization.instance.Localize(t)));
            string[] english = tokens.Select(Localization.instance.Localize).ToArray();
            Localization.instance.SetLanguage("Ukrainian");
            Assert.Equal("Сакура-бонсай у горщику", Localization.instance.Localize("$piece_sakura_bonsai"));
            // Every Ukrainian text must differ from all the English ones. Because the stub falls
            // back to English, this shows that no token lacks its Ukrainian word.
            Assert.All(tokens, t => Assert.DoesNotContain(Localization.instance.Localize(t), english));
        });
    }
}

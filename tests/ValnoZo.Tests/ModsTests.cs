/*
 * Checks how mod jars are found and read. ModsViewModel lists the jars in the mods folder under
 * the saved game path. ModJarReader takes name, version, authors, description and a required flag
 * from a jar's TOML file, fabric.mod.json or MANIFEST.MF. TestSetup.MakeJar builds the jars on the
 * fly, including ones with broken or placeholder metadata, to pin the fallbacks: first the
 * manifest version, then the file name.
 */
using ValnoZo.Services;
using ValnoZo.ViewModels;

namespace ValnoZo.Tests;

public class ModsTests
{
    private const string Manifest = "META-INF/MANIFEST.MF";

    [Fact]
    public void Page_lists_every_jar_filters_by_name_and_counts_the_required()
    {
        var dir = TestSetup.NewDir();
        var mods = Path.Combine(dir, "mods");
        // The description starts with a blank line and spans two lines, yet only "Towns and wars."
        // is expected.
        TestSetup.MakeJar(Path.Combine(mods, "townscreate-1.4.2.jar"), ("META-INF/neoforge.mods.toml",
            "[[mods]]\nmodId = \"townscreate\"\nversion = \"1.4.2\"\ndisplayName = \"TownsCreate\"\nauthors = [\"Priradex\", \"Team\"]\ndescription = '''\n\nTowns and wars.\nSecond line.\n'''\n"));
        TestSetup.MakeJar(Path.Combine(mods, "seasons.jar"), ("fabric.mod.json", """{"name":"Seasons","version":"2.1.0","description":"Weather","authors":["Winter"]}"""));
        TestSetup.MakeJar(Path.Combine(mods, "plain.jar"), (Manifest, "Manifest-Version: 1.0\nImplementation-Version: 3.3\n"));
        // A file that is not a zip is still listed, named after the file without .jar.
        File.WriteAllText(Path.Combine(mods, "broken.jar"), "not a zip");
        TestSetup.Settings(s => s.GamePath = dir);

        var vm = new ModsViewModel();
        // The names are sorted without regard to case; ordinal order would put Seasons and
        // TownsCreate before broken.
        Assert.Equal(["broken", "plain", "Seasons", "TownsCreate"], vm.Mods.Select(m => m.Name));
        var towns = vm.Mods[3];
        // Authors from a TOML array are joined with ", ".
        Assert.Equal(("1.4.2", "Priradex, Team", "Towns and wars.", true), (towns.Version, towns.Authors, towns.Description, towns.Required));
        // plain.jar has only a manifest, so its version comes from Implementation-Version.
        Assert.Equal("3.3", vm.Mods[1].Version);
        Assert.Equal(Translations.T("ModsSummary", 4, 1), vm.Summary);

        // Search matches names without regard to case, so "SEA" finds Seasons.
        vm.Search = "SEA";
        Assert.Equal(["Seasons"], vm.Mods.Select(m => m.Name));

        File.Delete(Path.Combine(mods, "seasons.jar"));
        // The refresh rescans the folder but keeps the "SEA" filter, so the list is empty. The
        // summary still counts all three remaining jars.
        vm.RefreshModsCommand.Execute(null);
        Assert.Empty(vm.Mods);
        Assert.Equal(Translations.T("ModsSummary", 3, 1), vm.Summary);

        Directory.Delete(mods, true);
        vm.RefreshModsCommand.Execute(null);
        // When the mods folder itself is gone, the summary names the missing path instead of
        // giving counts.
        Assert.Equal(Translations.T("ModsNoDir", mods), vm.Summary);
    }

    [Fact]
    public void Toml_keeps_the_last_modId_and_version_and_takes_the_rest_from_the_last_block()
    {
        var jar = Path.Combine(TestSetup.NewDir(), "pack.jar");
        TestSetup.MakeJar(jar, ("META-INF/mods.toml",
            "[[mods]]\nmodId = \"townscreate\"\nversion = \"1.0\"\ndisplayName = \"First\"\nauthors = \"A\"\n" +
            "[[mods]]\ndisplayName = \"Second\"\ndescription = \"Two\"\n"));
        // modId and version are set only in the first block and are kept. displayName and
        // description come from the second block. Authors is empty because the second block has
        // none.
        var mod = ModJarReader.Read(jar);
        Assert.Equal(("Second", "1.0", "Two", "", true), (mod.Name, mod.Version, mod.Description, mod.Authors, mod.Required));
    }

    [Fact]
    public void A_version_placeholder_falls_back_to_the_manifest_then_to_the_file_name()
    {
        var dir = TestSetup.NewDir();
        // The placeholder is not taken as a version, so a fallback is used.
        var toml = ("META-INF/neoforge.mods.toml", "[[mods]]\nmodId = \"voice\"\nversion = \"${file.jarVersion}\"\n");
        TestSetup.MakeJar(Path.Combine(dir, "voice-2.5.27+mc1.21.jar"), toml, (Manifest, "Implementation-Version: 2.6.0\n"));
        TestSetup.MakeJar(Path.Combine(dir, "voice-2.5.27+mc1.21b.jar"), toml);
        Assert.Equal("2.6.0", ModJarReader.Read(Path.Combine(dir, "voice-2.5.27+mc1.21.jar")).Version);
        var named = ModJarReader.Read(Path.Combine(dir, "voice-2.5.27+mc1.21b.jar"));
        // With no manifest, the name is the file name minus .jar and the version is the part after
        // the hyphen, so voice-2.5.27+mc1.21b gives 2.5.27+mc1.21b.
        Assert.Equal(("voice-2.5.27+mc1.21b", "2.5.27+mc1.21b"), (named.Name, named.Version));
    }

    [Fact]
    public void Fabric_authors_mix_objects_and_strings_and_invalid_json_keeps_the_file_name()
    {
        var dir = TestSetup.NewDir();
        TestSetup.MakeJar(Path.Combine(dir, "a.jar"), ("fabric.mod.json", """{"name":"A","authors":[{"name":"Winter"},"Summer"]}"""));
        TestSetup.MakeJar(Path.Combine(dir, "townscreate-b.jar"), ("fabric.mod.json", "{ not json"));
        // Author objects give their name field, and plain strings are used as they are.
        Assert.Equal("Winter, Summer", ModJarReader.Read(Path.Combine(dir, "a.jar")).Authors);
        var bad = ModJarReader.Read(Path.Combine(dir, "townscreate-b.jar"));
        // Unparsable JSON does not throw, and the name falls back to the file name without .jar.
        Assert.Equal(("townscreate-b", "townscreate-b.jar"), (bad.Name, bad.FileName));
    }
}

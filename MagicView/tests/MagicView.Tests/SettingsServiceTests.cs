using MagicView.Services;

namespace MagicView.Tests;

[Collection("ini")]
public class SettingsServiceTests
{
    private static object Values(BasisConfig b) => (b.AutoRotate, b.LoadOriginal, b.LoadRawOriginal, b.CacheSize, b.Ctrl);

    [Fact]
    public void ReadsDefaultsFromAnEmptyIni()
    {
        TestIni.Clear();

        Assert.Equal((false, true, true, 4, false), Values(new SettingsService().Current.Basis));
    }

    [Fact]
    public void UpdateBasisConfig_IsReadBackByTheNextStart()
    {
        TestIni.Clear();
        var service = new SettingsService();
        int changed = 0;
        service.SettingsChanged += (_, _) => changed++;
        var basis = new BasisConfig { AutoRotate = true, LoadOriginal = false, LoadRawOriginal = false, CacheSize = 9, Ctrl = true };

        service.UpdateBasisConfig(basis);

        Assert.Equal(1, changed);
        Assert.Same(basis, service.Current.Basis);
        Assert.Equal(Values(basis), Values(new SettingsService().Current.Basis));
    }

    [Fact]
    public void ReadsHandEditsAndKeepsDefaultsForBadValues()
    {
        TestIni.Clear();
        File.WriteAllLines(TestIni.Path, ["[Other]", "CacheSize=7", "[basisconfig]", " isautorotate = 1", "CacheSize=many", "; IsCtrl=True"]);

        Assert.Equal((true, true, true, 4, false), Values(new SettingsService().Current.Basis));
    }

    [Fact]
    public void UpdateBasisConfig_RejectsNull()
        => Assert.Throws<ArgumentNullException>(() => new SettingsService().UpdateBasisConfig(null!));
}

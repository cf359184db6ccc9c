/*
 * Tests the shared look: the manager form's layout check writes a picture at two scales, and
 * themes are found by mark name in any case.
 */
using Priralor;

namespace WorkshopManager.Tests;

public class BrandTests
{
    [Theory]
    [InlineData(100)]
    [InlineData(150)]
    public void CheckLayoutPassesAndSavesAPicture(int percent)
    {
        string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        try
        {
            using (ManagerForm form = new()) form.CheckLayout(percent, output);
            Assert.True(new FileInfo(output).Length > 0);
        }
        finally { File.Delete(output); }
    }

    [Fact]
    public void ThemeIsChosenByMarkNameInAnyCase()
    {
        Assert.Equal(Brand.Theme("workshop"), Brand.Theme("Workshop"));
        Assert.NotEqual(Brand.Theme("workshop"), Brand.Theme("tower"));
        // Enum.Parse throws ArgumentException for a name that no AppMark member has.
        Assert.Throws<ArgumentException>(() => Brand.Theme("unknown"));
    }
}

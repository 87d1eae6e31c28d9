using AlraRen.Engine.CollectionManager;
using Xunit;

namespace AlraRen.Tests;

public class CollectionPresetStoreTests
{
    [Fact]
    public async Task PresetIsSavedReadBackAndDeletedThroughJsonPersistence()
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var store = new FileSystemConfigPresetStore(new JsonConfigPersistence(file));
        CollectionPreset preset = CollectionPresets.BuiltIn["balanced"] with { MinSQN = 2.25 };

        await store.SaveAsync("mine", preset);
        var reread = new FileSystemConfigPresetStore(new JsonConfigPersistence(file));

        Assert.Equal(preset, await reread.LoadAsync());
        Assert.Equal("mine", await reread.LoadNameAsync());

        await reread.DeleteAsync();
        Assert.Null(await new FileSystemConfigPresetStore(new JsonConfigPersistence(file)).LoadAsync());
    }
}

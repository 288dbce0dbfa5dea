using ElvaRia.Core.Models;
using ElvaRia.Security.DeviceIdentity;
using ElvaRia.Security.Permissions;
using ElvaRia.Services;

namespace ElvaRia.Tests;

public class StorageTests
{
    [Fact]
    public async Task DeviceIdentityRepository_survives_a_new_instance_and_reads_junk_as_missing()
    {
        // Each test gets its own empty folder, so files left by earlier tests cannot make this
        // first load non-null.
        var appData = TestSetup.UseFreshAppData();
        Assert.Null(await new DeviceIdentityRepository().LoadAsync());

        // A new repository for every step means values must come back from disk, not from instance
        // state.
        await new DeviceIdentityRepository().SaveAsync(new DeviceIdentity { PublicId = "123", DeviceId = "d", WsToken = "t" });
        var loaded = await new DeviceIdentityRepository().LoadAsync();
        Assert.Equal(("123", "d", "t"), (loaded!.PublicId, loaded.DeviceId, loaded.WsToken));

        // Overwrite the stored file with unparsable text; loading must then yield null rather than
        // throw.
        await File.WriteAllTextAsync(Path.Combine(appData, "ElvaRia", "device.dat"), "{junk");
        Assert.Null(await new DeviceIdentityRepository().LoadAsync());
    }

    [Fact]
    public async Task PermissionStore_remembers_across_instances()
    {
        TestSetup.UseFreshAppData();
        Assert.False(await new PermissionStore().IsTrustedAsync("111"));

        await new PermissionStore().TrustAsync("111", "Laptop");

        var store = new PermissionStore();
        Assert.True(await store.IsTrustedAsync("111"));
        // Trust is kept per id, so trusting "111" must not trust "222".
        Assert.False(await store.IsTrustedAsync("222"));
    }

    [Fact]
    public async Task SettingsService_saves_then_loads()
    {
        TestSetup.UseFreshAppData();
        var settings = new SettingsService();
        await settings.LoadAsync();
        // 15 is the value when no settings file exists yet.
        Assert.Equal(15, settings.Current.TargetFps);

        settings.Current.TargetFps = 5;
        settings.Current.DarkTheme = false;
        await settings.SaveAsync();

        var again = new SettingsService();
        await again.LoadAsync();
        Assert.Equal((5, false), (again.Current.TargetFps, again.Current.DarkTheme));
    }
}

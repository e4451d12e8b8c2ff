/*
 * Checks the on-device stores: session tokens written through UnprotectedFileKeyStore and read by
 * a later instance, the move of tokens out of PlayerPrefs, outfits saved, renamed, exported and
 * imported per account, and the inventory cache per account. The outfit and inventory stores take
 * their account from the access token in a MemoryTokenStore, read with JwtClaimsReader. Data lives
 * in files shared between instances, so each test uses its own account name.
 */
using System.IO.Compression;
using UnityEngine;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Runtime.Adapters.Auth;
using VelvoVo.ZenneLor.Runtime.Adapters.Inventory;
using VelvoVo.ZenneLor.Runtime.Adapters.Outfits;
using VelvoVo.ZenneLor.Runtime.Adapters.Security;
using Xunit;

namespace ZenneLor.Tests.Runtime;

public class SessionTokenStoreTests
{
    [Fact]
    public void Tokens_survive_a_restart_through_the_file_key_store_and_clear()
    {
        var expiry = new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var store = new SessionTokenStore(new UnprotectedFileKeyStore(new NullLogger()), new NullLogger());
        // Saves tokens with an expiry, and MarkSeen records a time three days before it.
        store.Save("access-1", "refresh-1", expiry);
        store.MarkSeen(expiry.AddDays(-3));

        // A new store over a new file key store must read every value back, so they were written
        // to disk and not only held in memory.
        var reopened = new SessionTokenStore(new UnprotectedFileKeyStore(new NullLogger()), new NullLogger());
        Assert.Equal("access-1", reopened.AccessToken);
        Assert.Equal("refresh-1", reopened.RefreshToken);
        Assert.Equal(expiry, reopened.RefreshExpiresAtUtc);
        Assert.Equal(expiry.AddDays(-3), reopened.LastSeenUtc);

        reopened.Clear();
        // After Clear, a third store finds no token.
        Assert.False(new SessionTokenStore(new UnprotectedFileKeyStore(new NullLogger()), new NullLogger()).HasToken);
    }

    [Fact]
    public void Tokens_left_in_player_prefs_by_an_older_version_move_to_the_key_store()
    {
        var keys = new UnprotectedFileKeyStore(new NullLogger());
        // Clears the key store first, so the new store has nothing there and finds the tokens in
        // PlayerPrefs.
        new SessionTokenStore(keys, new NullLogger()).Clear();
        PlayerPrefs.SetString("zennelor_access_token", "old-access");
        PlayerPrefs.SetString("zennelor_refresh_token", "old-refresh");

        // Constructing the store moves the tokens: the refresh token is readable and its
        // PlayerPrefs key is gone.
        var store = new SessionTokenStore(keys, new NullLogger());

        Assert.Equal("old-refresh", store.RefreshToken);
        Assert.False(PlayerPrefs.HasKey("zennelor_refresh_token"));
        // A further store reads the access token from the key store, since it has left
        // PlayerPrefs.
        Assert.Equal("old-access", new SessionTokenStore(keys, new NullLogger()).AccessToken);
    }
}

public class LocalOutfitRepositoryTests
{
    /// <summary>
    /// Each repository's access token carries a sub claim naming the account, which picks the
    /// account whose saves it sees.
    /// </summary>
    static LocalOutfitRepository Repository(string account) => new(
        new MemoryTokenStore { AccessToken = TestData.Jwt($"{{\"sub\":\"{account}\"}}"), RefreshToken = "r" },
        new JwtClaimsReader(), new NullLogger());

    static EquippableGroupDto Outfit(string name) => new()
    {
        name = name,
        saved_auras = new Dictionary<string, List<EquippableDto>>
        {
            ["hat"] = [new EquippableDto { item_id = "item-hat", sku = "iron-helm" }],
        },
    };

    [Fact]
    public async Task Saves_are_listed_renamed_and_deleted_per_account()
    {
        var repository = Repository("outfits-a");
        // The returned id is the handle for update, export and delete.
        string id = (await repository.SaveOutfitsAsync(Outfit("First"))).Value;

        var renamed = Outfit("Renamed");
        Assert.True((await repository.UpdateOutfitsAsync(id, renamed)).IsSuccess);
        var listed = Assert.Single((await repository.ListAsync()).Value);
        Assert.Equal("Renamed", listed.name);
        // Another account sees none of this account's saves.
        Assert.Empty((await Repository("outfits-b").ListAsync()).Value);

        Assert.True((await repository.DeleteAsync(id)).IsSuccess);
        Assert.Empty((await repository.ListAsync()).Value);
    }

    [Fact]
    public async Task An_exported_archive_reads_back_with_its_outfit()
    {
        var repository = Repository("outfits-zip");
        string id = (await repository.SaveOutfitsAsync(Outfit("Zipped"))).Value;

        // The export is a zip holding manifest.json and outfit.json.
        byte[] zip = (await repository.ExportAsync(id)).Value;
        using (var archive = new ZipArchive(new MemoryStream(zip)))
        {
            Assert.NotNull(archive.GetEntry("manifest.json"));
            Assert.NotNull(archive.GetEntry("outfit.json"));
        }
        // Written into the temporary cache folder so ReadArchiveFileAsync reads it from a file
        // path.
        string path = Path.Combine(Application.temporaryCachePath, "zipped.zip");
        File.WriteAllBytes(path, zip);

        var read = await repository.ReadArchiveFileAsync(path);
        Assert.True(read.IsSuccess, read.Error);
        Assert.Equal("Zipped", read.Value.outfit.name);

        // The same path overwritten with plain text must give a failed result.
        File.WriteAllText(path, "not a zip");
        Assert.False((await repository.ReadArchiveFileAsync(path)).IsSuccess);
    }
}

public class FileInventoryCacheTests
{
    [Fact]
    public void The_inventory_is_kept_per_account()
    {
        // The token store is mutable, so the test can switch accounts under the same cache.
        var signedIn = new MemoryTokenStore { AccessToken = TestData.Jwt("{\"sub\":\"inventory-a\"}"), RefreshToken = "r" };
        var cache = new FileInventoryCache(signedIn, new JwtClaimsReader(), new NullLogger());

        cache.Save([new InventoryItemDto { id = "i1", name = "Iron Helm" }]);

        Assert.Equal("Iron Helm", Assert.Single(cache.Load().Value).name);
        signedIn.AccessToken = TestData.Jwt("{\"sub\":\"inventory-b\"}");
        // Items saved for inventory-a are not loaded for inventory-b, and with no access token
        // there is no account to load for.
        Assert.False(cache.Load().IsSuccess);
        signedIn.AccessToken = null;
        Assert.False(cache.Load().IsSuccess);
    }
}

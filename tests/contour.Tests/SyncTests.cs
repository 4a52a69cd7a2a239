using System.Globalization;
using System.Linq;
using UnityEngine;
using ValheimWeaponContourMod;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

public class SyncTests : PluginTest
{
    private const string Rpc = "RPC_WeaponContour_SyncString";
    private readonly ZNetPeer _peer = new ZNetPeer { m_uid = 7, m_playerName = "Guest" };
    private readonly GameObject _drop;

    public SyncTests()
    {
        GameObject prefab = world.Item("SwordIron", ItemType.OneHandedWeapon, SkillType.Swords, 6);
        world.StartGame(prefab);
        _drop = world.Spawn(prefab);
        world.Frames(1);
    }

    private float Scale
    {
        get
        {
            world.Frames(1);
            return Copy(_drop, "NeonOutline").transform.localScale.x;
        }
    }

    // The host plays the client: what the server sent, or this message, reaches the handler.
    private static void Receive(string message = null)
    {
        ZNet.instance.m_isServer = false;
        if (message != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(0, Rpc, message);
        }
        ZRoutedRpc.instance.Deliver(1);
    }

    [Fact]
    public void ServerSendsItsLockAndValuesAndALockedClientDrawsWithThemUntilItDisconnects()
    {
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        ZNet.instance.OnNewConnection(_peer);
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        ZRoutedRpc.RoutedCall call = Assert.Single(ZRoutedRpc.instance.m_sent);
        Assert.Equal(7, call.m_target);
        Assert.Equal(Rpc, call.m_methodName);
        string[] blocks = ((string)Assert.Single(call.m_parameters)).Split('|');
        Assert.Equal("LOCKED", blocks[0]);
        Assert.Equal(WeaponContourPlugin.CategoryConfigs.Keys, blocks.Skip(1).Select(b => b.Split(';')[0]));
        Assert.Contains("Одноручные мечи;1;0.7;0.1;0.15;0;0;0", blocks);

        // The client's own thickness differs from the server's 1.
        WeaponContourPlugin.CategoryConfigs["Одноручные мечи"].OutlineThickness = 1.5f;
        Receive();
        Assert.Equal(1f, Scale);

        ZNet.instance.Disconnect(_peer);
        Assert.Equal(1.5f, Scale);
    }

    [Fact]
    public void UnlockedDropsTheServersValuesAndTheServerIgnoresTheMessage()
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(0, Rpc, "LOCKED|Одноручные мечи;2;1;0;1;0;0;0");
        ZRoutedRpc.instance.Deliver(1);
        Assert.False(WeaponContourPlugin.IsConfigOverriddenByServer);
        Assert.Equal(1f, Scale);

        Receive("LOCKED|Одноручные мечи;2;1;0;1;0;0;0");
        Assert.Equal(2f, Scale);

        WeaponContourPlugin.ServerLockConfig.Value = false;
        ZNet.instance.m_isServer = true;
        ZNet.instance.OnNewConnection(_peer);
        Receive();
        Assert.False(WeaponContourPlugin.IsConfigOverriddenByServer);
        Assert.Empty(WeaponContourPlugin.ServerOverriddenValues);
        Assert.Equal(1f, Scale);
    }

    [Fact]
    public void MalformedMessagesAreHandledAsTheHandlerDescribes()
    {
        Receive("LOCKED|Одноручные мечи;2;1;0;1;0;0;0");

        // Empty, or no block after the flag: ignored, the lock and values stay.
        Receive("");
        Receive("UNLOCKED");
        Assert.True(WeaponContourPlugin.IsConfigOverriddenByServer);
        Assert.Equal(2f, Scale);

        // A block with fewer than eight fields is skipped; the category falls back to the local value.
        Receive("LOCKED|Одноручные мечи;3;1;0;1;0;0|Ножи;3;1;0;1;0;0;0");
        Assert.Equal(new[] { "Ножи" }, WeaponContourPlugin.ServerOverriddenValues.Keys);
        Assert.Equal(1f, Scale);

        // A number that does not parse: the categories read so far stay, the flag keeps its value.
        Receive("LOCKED|Одноручные мечи;2.5;1;0;1;0;0;0|Ножи;x;1;0;1;0;0;0");
        Assert.True(WeaponContourPlugin.IsConfigOverriddenByServer);
        Assert.Equal(new[] { "Одноручные мечи" }, WeaponContourPlugin.ServerOverriddenValues.Keys);
        Assert.Equal(2.5f, Scale);
        Assert.Contains("Критическая ошибка Server Sync", log.ToString());

        // A flag in other case unlocks.
        Receive("locked|Одноручные мечи;2;1;0;1;0;0;0");
        Assert.False(WeaponContourPlugin.IsConfigOverriddenByServer);
        Assert.Equal(1f, Scale);
    }

    // The game disconnects when the test's world ends, so the next test draws with its own config.
    public override void Dispose()
    {
        ZNet.instance.Disconnect(_peer);
        base.Dispose();
    }
}

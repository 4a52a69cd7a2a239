// Stand-in for the game's own classes, which come with the game and are not here: the network, the
// scene's prefab list, items and characters, with only the members that the plugins call, plus what
// the host's part needs to drive them (marked "Host side"). There is no real network: what a server
// sends stays in one process until the host hands it on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    private void Start()
    {
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Host side: false while the host plays a client.</summary>
    public bool m_isServer = true;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public bool IsServer() => m_isServer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    /// <summary>Host side: a call that was sent, kept until the host hands it on.</summary>
    public class RoutedCall
    {
        public long m_target;
        public string m_methodName;
        public object[] m_parameters;
    }

    public readonly List<RoutedCall> m_sent = new List<RoutedCall>();

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = f;
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        m_sent.Add(new RoutedCall { m_target = targetPeerID, m_methodName = methodName, m_parameters = parameters });
    }

    /// <summary>
    /// Host side, playing the receiving end: hands every kept call to the handler registered under
    /// its name, as sent by senderID.
    /// </summary>
    public void Deliver(long senderID)
    {
        foreach (RoutedCall call in m_sent.ToList())
        {
            if (m_functions.TryGetValue(call.m_methodName, out Delegate handler))
            {
                handler.DynamicInvoke(new object[] { senderID }.Concat(call.m_parameters).ToArray());
            }
        }
        m_sent.Clear();
    }
}

public class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
    }
}

public class ZDO
{
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();

    public int GetInt(string name, int defaultValue) => m_ints.TryGetValue(name, out int value) ? value : defaultValue;

    /// <summary>Host side: what the owner of the object has written.</summary>
    public void Set(string name, int value)
    {
        m_ints[name] = value;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    // An object spawned in the world gets its ZDO; a prefab asset has none.
    private void Awake()
    {
        m_zdo = new ZDO();
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;
}

public class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Axes,
        Bows,
        Crossbows,
        Pickaxes,
        ElementalMagic,
        BloodMagic,
        Unarmed
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_quality = 1;
        public SharedData m_shared = new SharedData();

        public enum ItemType
        {
            None,
            Material,
            OneHandedWeapon,
            TwoHandedWeapon,
            Bow,
            Shield,
            Tool
        }

        [Serializable]
        public class SharedData
        {
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
        }
    }
}

public class Humanoid : MonoBehaviour
{
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;

    public virtual bool IsPlayer() => false;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    /// <summary>Host side: a shield goes to the left hand, anything else to the right.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            m_leftItem = item;
        }
        else
        {
            m_rightItem = item;
        }
    }

    /// <summary>Host side: empties the hand that holds the item.</summary>
    public void UnequipItem(ItemDrop.ItemData item)
    {
        m_rightItem = m_rightItem == item ? null : m_rightItem;
        m_leftItem = m_leftItem == item ? null : m_leftItem;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public override bool IsPlayer() => true;
}

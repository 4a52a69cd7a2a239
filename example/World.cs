using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

/// <summary>
/// The host's part around a plugin: what BepInEx's chainloader and the game do, as far as the
/// plugins need it. Program runs one; the tests build theirs through it too.
/// </summary>
public sealed class World : IDisposable
{
    private readonly List<GameObject> _roots = new List<GameObject>();

    public GameObject Root(string name)
    {
        var root = new GameObject(name);
        _roots.Add(root);
        return root;
    }

    // As BepInEx's chainloader: the BaseUnityPlugin type with [BepInPlugin], added to a GameObject.
    public BaseUnityPlugin LoadPlugin(Assembly assembly)
    {
        Type type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false));
        return Root("BepInEx_Manager").AddComponent(type) as BaseUnityPlugin;
    }

    // The server's network, the game and the scene, whose Awake finds the prefabs filled in.
    public void StartGame(params GameObject[] prefabs)
    {
        Root("_NetworkManager").AddComponent(typeof(ZNet));
        Root("_GameMain").AddComponent(typeof(Game));
        GameObject scene = Root("_ZNetScene");
        scene.SetActive(false);
        (scene.AddComponent(typeof(ZNetScene)) as ZNetScene).m_prefabs.AddRange(prefabs);
        scene.SetActive(true);
    }

    // An item prefab asset: ItemDrop and ZNetView on the root, the mesh on a child named after it.
    public GameObject Item(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, int quality)
    {
        GameObject prefab = Root(name);
        prefab.isPrefabAsset = true;
        prefab.AddComponent(typeof(ZNetView));
        ItemDrop.ItemData item = (prefab.AddComponent(typeof(ItemDrop)) as ItemDrop).m_itemData;
        item.m_quality = quality;
        item.m_shared.m_itemType = type;
        item.m_shared.m_skillType = skill;
        AddMesh(prefab, name + "_mesh", typeof(MeshRenderer));
        return prefab;
    }

    // A child object with a renderer of the given kind showing a mesh, in a material whose shader
    // has a _Color property.
    public Renderer AddMesh(GameObject parent, string name, Type rendererType)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        Mesh mesh = new Mesh { name = name };
        if (rendererType == typeof(MeshRenderer))
        {
            (child.AddComponent(typeof(MeshFilter)) as MeshFilter).sharedMesh = mesh;
        }
        var renderer = child.AddComponent(rendererType) as Renderer;
        renderer.sharedMaterial = new Material("_Color") { name = name + "_mat" };
        if (renderer is SkinnedMeshRenderer skinned)
        {
            skinned.sharedMesh = mesh;
        }
        return renderer;
    }

    public GameObject Spawn(GameObject original, Transform parent = null)
    {
        GameObject copy = UnityEngine.Object.Instantiate(original, parent);
        if (parent == null)
        {
            _roots.Add(copy);
        }
        return copy;
    }

    // A character with a ZNetView and a right hand; the local one is the game's local player.
    public Humanoid Character(string name, bool localPlayer)
    {
        GameObject root = Root(name);
        root.AddComponent(typeof(ZNetView));
        var character = root.AddComponent(localPlayer ? typeof(Player) : typeof(Humanoid)) as Humanoid;
        if (localPlayer)
        {
            Player.m_localPlayer = character as Player;
        }
        new GameObject("RightHand").transform.SetParent(root.transform, false);
        return character;
    }

    // Equips the prefab's item and spawns its mesh object in the character's hand, as the game does.
    public GameObject Equip(Humanoid character, GameObject prefab)
    {
        character.EquipItem((prefab.GetComponent(typeof(ItemDrop)) as ItemDrop).m_itemData);
        Transform hand = character.transform.root.GetComponentsInChildren(typeof(Transform), true).Cast<Transform>().First(t => t.name == "RightHand");
        return Spawn(prefab.transform.GetComponentsInChildren(typeof(Renderer), true)[0].gameObject, hand);
    }

    public void Frames(int count, float deltaTime = 0.1f)
    {
        for (int i = 0; i < count; i++)
        {
            Time.Step(deltaTime);
        }
    }

    public void Dispose()
    {
        foreach (GameObject root in _roots)
        {
            UnityEngine.Object.Destroy(root);
        }
    }
}

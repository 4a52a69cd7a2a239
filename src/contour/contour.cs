/*
 * Gives weapon items a pulsing, colour-shifting outline made from a scaled copy of their mesh,
 * with per-category settings that a server can impose on its clients. At startup the plugin binds
 * one group of settings per weapon category and applies its Harmony patches. When the prefab
 * registry wakes, each weapon-like prefab is sorted into a category, and its mesh renderers get a
 * WeaponOutlineController. For each new connection, the server packs its lock flag and every
 * category's values into one string. Clients store that string's contents in static fields, which
 * every controller reads each frame ahead of local settings; disconnecting clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponContourMod
{
    /// <summary>
    /// BepInEx loads this class as a plugin, and the same id string is reused as the Harmony
    /// instance id below.
    /// </summary>
    [BepInPlugin("com.yourname.weaponcontour", "Weapon Neon Contour Mod", "2.8.5")]
    public class WeaponContourPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Maps each category name to its locally configured values and is filled once in Awake.
        /// Controllers read it when no server override applies, and the server serialises it for
        /// each new connection. Its keys are exactly the WeaponCategories strings.
        /// </summary>
        public static Dictionary<string, WeaponConfigSettings> CategoryConfigs = new Dictionary<string, WeaponConfigSettings>();
        /// <summary>
        /// Read on the server when building the sync message: true sends the LOCKED header and
        /// false sends UNLOCKED.
        /// </summary>
        public static ConfigEntry<bool> ServerLockConfig;

        /// <summary>
        /// Client copy of the server's per-category values. It is rebuilt by
        /// RPC_WeaponContour_SyncString and emptied on unlock or disconnect.
        /// </summary>
        public static Dictionary<string, RuntimeConfigValues> ServerOverriddenValues = new Dictionary<string, RuntimeConfigValues>();
        /// <summary>
        /// Gate checked by every controller each frame; while it is false, ServerOverriddenValues
        /// is ignored even if it holds entries.
        /// </summary>
        public static bool IsConfigOverriddenByServer = false;
        /// <summary>
        /// Mirrors the LOCKED/UNLOCKED header of the last sync message received.
        /// </summary>
        public static bool IsConfigLockedByServer = false;

        /// <summary>
        /// PatchAll in Awake applies every [HarmonyPatch] nested class of this assembly through
        /// this instance.
        /// </summary>
        private readonly Harmony harmony = new Harmony("com.yourname.weaponcontour");

        /// <summary>
        /// Fixed category list whose order sets the order of blocks in the sync message. Each entry
        /// is also a config section name and a possible return value of DetermineCategory, so the
        /// strings must match exactly across all three uses.
        /// </summary>
        private static readonly string[] WeaponCategories = new string[]
        {
            "Топоры",
            "Двуручные топоры",
            "Дубины",
            "Двуручные дубины",
            "Одноручные мечи",
            "Двуручные мечи",
            "Копья",
            "Древковое",
            "Ножи",
            "Двуручные ножи",
            "Луки",
            "Арбалеты",
            "Магия",
            "Кулаки",
            "Двуручные кулаки"
        };

        /// <summary>
        /// Binds the lock toggle, then seven float entries per category with category-specific
        /// defaults, then installs the patches. Config.Bind returns the stored value when the
        /// config file already has that entry, so the defaults only matter for a fresh file. The
        /// resulting WeaponConfigSettings hold the values as read at this moment.
        /// </summary>
        private void Awake()
        {
            // Биндинг серверного тумблера блокировки
            ServerLockConfig = Config.Bind(
                "Служебные",
                "LockConfiguration",
                true,
                "Если включено (true), сервер заблокирует и подчинит себе настройки всех подключенных клиентов.");

            foreach (string category in WeaponCategories)
            {
                // Shared defaults that the switch below overrides per category.
                float defaultThickness = 1.007f;
                float defaultIntensity = 0.7f;
                float defaultSpeed = 0.2f;
                float defaultAlpha = 0.15f;

                // Mostly tunes thickness per category. Intensity 0 for three two-handed categories
                // blacks out the outline's RGB while its alpha still pulses.
                switch (category)
                {
                    case "Топоры": defaultThickness = 0.9896f; break;
                    case "Двуручные топоры": defaultThickness = 0.9915f; defaultIntensity = 0.0f; break;
                    case "Дубины": defaultThickness = 0.9986f; break;
                    case "Двуручные дубины": defaultThickness = 0.9950f; break;
                    case "Одноручные мечи": defaultThickness = 1.0f; defaultIntensity = 0.7f; defaultSpeed = 0.1f; break;
                    case "Двуручные мечи": defaultThickness = 0.9929f; break;
                    case "Копья": defaultThickness = 0.9950f; break;
                    case "Древковое": defaultThickness = 0.9919f; break;
                    case "Ножи": defaultThickness = 0.9929f; break;
                    case "Двуручные ножи": defaultThickness = 0.9935f; defaultIntensity = 0.0f; break;
                    case "Луки": defaultThickness = 0.9970f; break;
                    case "Арбалеты": defaultThickness = 0.9980f; break;
                    case "Магия": defaultThickness = 0.9980f; break;
                    case "Кулаки": defaultThickness = 1.007f; break;
                    case "Двуручные кулаки": defaultThickness = 1.005f; defaultIntensity = 0.0f; break;
                }

                // The indexer overwrites rather than adds, so a repeated category name would keep
                // only its last settings.
                CategoryConfigs[category] = new WeaponConfigSettings
                {
                    OutlineThickness = Config.Bind(category, "Thickness", defaultThickness, "Толщина неоновой обводки для категории " + category + ".").Value,
                    NeonIntensity = Config.Bind(category, "Intensity", defaultIntensity, "Яркость свечения для категории " + category + ".").Value,
                    WaveSpeed = Config.Bind(category, "WaveSpeed", defaultSpeed, "Скорость пульсации пламени для категории " + category + ".").Value,
                    BaseAlpha = Config.Bind(category, "MaxAlpha", defaultAlpha, "Прозрачность контура для категории " + category + ".").Value,
                    OffsetX = Config.Bind(category, "OffsetX", 0.0f, "Смещение контура по оси X (влево/вправо) для категории " + category + ".").Value,
                    OffsetY = Config.Bind(category, "OffsetY", 0.0f, "Смещение контура по оси Y (вверх/вниз) для категории " + category + ".").Value,
                    OffsetZ = Config.Bind(category, "OffsetZ", 0.0f, "Смещение контура по оси Z (вперед/назад) для категории " + category + ".").Value
                };
            }

            harmony.PatchAll();
            Logger.LogInfo("Мод контура оружия успешно обновлен до версии 2.8.5! Добавлена система Server Lockdown.");
        }

        /// <summary>
        /// Client-side handler for the sync message, registered in Game_Start_Patch. The expected
        /// form is a LOCKED or UNLOCKED header, then '|'-separated blocks of eight ';'-separated
        /// fields with the category name first. Example: "LOCKED|Топоры;0.9896;0.7;0.2;0.15;0;0;0"
        /// stores thickness 0.9896, intensity 0.7, speed 0.2, alpha 0.15 and zero offsets under
        /// "Топоры", then sets the override flag.
        /// </summary>
        private static void RPC_WeaponContour_SyncString(long sender, string configData)
        {
            // The server sends this message and keeps its own local values, so a server that
            // receives it does nothing.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                return;
            }

            try
            {
                // Empty input, or a message with no block after the header, leaves all existing
                // server state untouched.
                if (string.IsNullOrEmpty(configData))
                {
                    return;
                }

                string[] blocks = configData.Split('|');
                if (blocks.Length < 2)
                {
                    return;
                }

                // Any header other than exactly LOCKED counts as unlocked.
                IsConfigLockedByServer = blocks[0] == "LOCKED";

                // When unlocked, the client drops any earlier override and falls back to its own
                // CategoryConfigs.
                if (!IsConfigLockedByServer)
                {
                    IsConfigOverriddenByServer = false;
                    ServerOverriddenValues.Clear();
                    UnityEngine.Debug.Log("[WeaponContourMod] Сервер разрешил использовать локальные клиентские конфиги. (Получено от сервера ID: " + sender + ")");
                    return;
                }

                // When locked, the previous override is replaced wholesale, so categories missing
                // from this message revert to local values.
                ServerOverriddenValues.Clear();
                for (int i = 1; i < blocks.Length; i++)
                {
                    string[] parts = blocks[i].Split(';');
                    // Blocks with fewer than eight fields are skipped silently, and fields beyond
                    // the eighth are ignored.
                    if (parts.Length >= 8)
                    {
                        string catName = parts[0];
                        // InvariantCulture matches the sender's formatting, so a '.' decimal
                        // separator parses whatever the client's locale is. A malformed number
                        // throws and lands in the catch below.
                        var vals = new RuntimeConfigValues
                        {
                            OutlineThickness = float.Parse(parts[1], CultureInfo.InvariantCulture),
                            NeonIntensity = float.Parse(parts[2], CultureInfo.InvariantCulture),
                            WaveSpeed = float.Parse(parts[3], CultureInfo.InvariantCulture),
                            BaseAlpha = float.Parse(parts[4], CultureInfo.InvariantCulture),
                            OffsetX = float.Parse(parts[5], CultureInfo.InvariantCulture),
                            OffsetY = float.Parse(parts[6], CultureInfo.InvariantCulture),
                            OffsetZ = float.Parse(parts[7], CultureInfo.InvariantCulture)
                        };
                        ServerOverriddenValues[catName] = vals;
                    }
                }
                // Set only after the whole loop succeeds; an exception above skips this line and
                // leaves the flag as it was.
                IsConfigOverriddenByServer = true;
                UnityEngine.Debug.Log("[WeaponContourMod] Конфигурация заблокирована сервером администратора! Локальные изменения игнорируются.");
            }
            catch (Exception ex)
            {
                // A parse failure is logged rather than rethrown, keeping whatever entries were
                // stored before it.
                UnityEngine.Debug.LogError("[WeaponContourMod] Критическая ошибка Server Sync: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs wherever Game.Start runs, server included. The RPC name must match the one
        /// InvokeRoutedRPC uses in ZNet_OnNewConnection_Patch.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private class Game_Start_Patch
        {
            private static void Postfix()
            {
                ZRoutedRpc.instance.Register<string>("RPC_WeaponContour_SyncString", RPC_WeaponContour_SyncString);
            }
        }

        /// <summary>
        /// Server side of the sync: after a peer connects, this sends it one message with the lock
        /// state and every category's local values.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private class ZNet_OnNewConnection_Patch
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                // OnNewConnection also runs on clients, but only the server sends.
                if (!__instance.IsServer() || peer == null)
                {
                    return;
                }

                List<string> allConfigsBuilder = new List<string>();
                // The header is sent even when unlocked, and category blocks follow either way, so
                // the receiver's two-block minimum is met in both cases.
                allConfigsBuilder.Add(ServerLockConfig.Value ? "LOCKED" : "UNLOCKED");

                foreach (string category in WeaponCategories)
                {
                    var s = CategoryConfigs[category];
                    // Writes eight fields in the order the receiver parses them. InvariantCulture
                    // formats 0.9896 as "0.9896" and never "0,9896", keeping it readable by the
                    // receiver's invariant float.Parse.
                    string data = string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4};{5};{6};{7}",
                        category,
                        s.OutlineThickness,
                        s.NeonIntensity,
                        s.WaveSpeed,
                        s.BaseAlpha,
                        s.OffsetX,
                        s.OffsetY,
                        s.OffsetZ);
                    allConfigsBuilder.Add(data);
                }

                string finalSyncMessage = string.Join("|", allConfigsBuilder);
                // Routed to this peer's uid only, so each connecting client gets its own copy and
                // other clients are not re-sent.
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "RPC_WeaponContour_SyncString", finalSyncMessage);
                UnityEngine.Debug.Log("[WeaponContourMod] Сетевой пакет авторитарных настроек отправлен клиенту: " + peer.m_playerName);
            }
        }

        /// <summary>
        /// Runs before ZNet.Disconnect, returning the client to its local settings for the next
        /// session.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private class ZNet_Disconnect_Patch
        {
            private static void Prefix()
            {
                IsConfigOverriddenByServer = false;
                IsConfigLockedByServer = false;
                ServerOverriddenValues.Clear();
                UnityEngine.Debug.Log("[WeaponContourMod] Отключение от сервера: управление конфигом возвращено игроку.");
            }
        }

        /// <summary>
        /// Attaches controllers to the registered prefab assets, so instances spawned from these
        /// prefabs carry the controller and its WeaponCategory value.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private class ZNetScene_Patch
        {
            private static void Postfix(ZNetScene __instance)
            {
                if (__instance.m_prefabs.Count == 0)
                {
                    return;
                }

                foreach (GameObject prefab in __instance.m_prefabs)
                {
                    if (prefab == null)
                    {
                        continue;
                    }

                    // Finds an ItemDrop on the prefab or any child; prefabs without one are
                    // skipped.
                    ItemDrop itemDrop = prefab.GetComponentInChildren(typeof(ItemDrop)) as ItemDrop;
                    if (itemDrop == null || itemDrop.m_itemData == null)
                    {
                        continue;
                    }

                    ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
                    // Lowercased once, so every name test below and in DetermineCategory is
                    // case-insensitive.
                    string prefabNameLower = prefab.name.ToLower();

                    string category = DetermineCategory(shared, prefabNameLower);
                    // Tool names are excluded even after a category is found. For example, a
                    // prefab whose name contains "hammer" and that DetermineCategory sorted into
                    // "Дубины" still gets no outline.
                    if (!string.IsNullOrEmpty(category) &&
                        !prefabNameLower.Contains("hammer") &&
                        !prefabNameLower.Contains("hoe") &&
                        !prefabNameLower.Contains("cultivator") &&
                        !prefabNameLower.Contains("pickaxe") &&
                        !prefabNameLower.Contains("fishingrod"))
                    {
                        ApplyNeonOutline(prefab, category);
                    }
                }
            }

            /// <summary>
            /// Maps an item to one of the WeaponCategories strings, or to null for no outline.
            /// Tests run in priority order and the first match wins: shields, magic, crossbows by
            /// name, bows by type, unarmed, then two-handed and one-handed items by skill or name.
            /// Example: a TwoHandedWeapon with skill Axes fails the sword and polearm tests and
            /// returns "Двуручные топоры".
            /// </summary>
            private static string DetermineCategory(ItemDrop.ItemData.SharedData shared, string nameLower)
            {
                if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                {
                    return null;
                }

                // Magic is tested before the item-type branches, so any name containing "staff" or
                // "wand" is classed as magic whatever the item's type.
                if (shared.m_skillType == Skills.SkillType.ElementalMagic ||
                    shared.m_skillType == Skills.SkillType.BloodMagic ||
                    nameLower.Contains("staff") ||
                    nameLower.Contains("wand"))
                {
                    return "Магия";
                }

                // Crossbows are matched by name before the Bow type test, so a crossbow name wins
                // even if the item type is Bow.
                if (nameLower.Contains("crossbow"))
                {
                    return "Арбалеты";
                }

                if (shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                {
                    return "Луки";
                }

                // Covers unarmed skill or a claw/fist name; the two-handed type or a "ripper" name
                // selects the two-handed variant.
                if (shared.m_skillType == Skills.SkillType.Unarmed ||
                    nameLower.Contains("claw") ||
                    nameLower.Contains("fist"))
                {
                    if (shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || nameLower.Contains("ripper"))
                    {
                        return "Двуручные кулаки";
                    }
                    return "Кулаки";
                }

                // Swords are checked first, so a name containing both "sword" and "axe" counts as
                // a sword. A two-handed item matching none of the tests falls back to "Двуручные
                // дубины".
                if (shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                {
                    if (shared.m_skillType == Skills.SkillType.Swords || nameLower.Contains("sword")) return "Двуручные мечи";
                    if (shared.m_skillType == Skills.SkillType.Polearms || nameLower.Contains("atgeir")) return "Древковое";
                    if (shared.m_skillType == Skills.SkillType.Axes || nameLower.Contains("axe") || nameLower.Contains("battleaxe")) return "Двуручные топоры";
                    if (shared.m_skillType == Skills.SkillType.Knives || nameLower.Contains("ripper") || nameLower.Contains("dagger") || nameLower.Contains("knife")) return "Двуручные ножи";
                    return "Двуручные дубины";
                }

                // One-handed items have no fallback: an item matching none of the five tests falls
                // through to null and gets no outline.
                if (shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
                {
                    if (shared.m_skillType == Skills.SkillType.Swords || nameLower.Contains("sword")) return "Одноручные мечи";
                    if (shared.m_skillType == Skills.SkillType.Knives || nameLower.Contains("dagger") || nameLower.Contains("knife")) return "Ножи";
                    if (shared.m_skillType == Skills.SkillType.Spears || nameLower.Contains("spear")) return "Копья";
                    if (shared.m_skillType == Skills.SkillType.Axes || nameLower.Contains("axe")) return "Топоры";
                    if (shared.m_skillType == Skills.SkillType.Clubs || nameLower.Contains("club") || nameLower.Contains("mace")) return "Дубины";
                }

                // Every other item type also ends here.
                return null;
            }

            /// <summary>
            /// Adds one WeaponOutlineController to each mesh or skinned-mesh renderer in the
            /// prefab, inactive children included. Assigning WeaponCategory right after
            /// AddComponent replaces the controller's default category.
            /// </summary>
            private static void ApplyNeonOutline(GameObject prefab, string weaponCategory)
            {
                Component[] renderers = prefab.GetComponentsInChildren(typeof(Renderer), true);
                foreach (Component comp in renderers)
                {
                    Renderer r = comp as Renderer;
                    if (r != null && (r is MeshRenderer || r is SkinnedMeshRenderer))
                    {
                        string rName = r.gameObject.name;
                        // Skips outline copies and particle objects, so an outline is never given
                        // an outline of its own.
                        if (rName.Contains("NeonOutline") || rName.IndexOf("particle", StringComparison.OrdinalIgnoreCase) >= 0)
                            continue;

                        // Allows only one controller per renderer object, which keeps a second
                        // pass over the same prefab from stacking outlines.
                        if (r.gameObject.GetComponent(typeof(WeaponOutlineController)) == null)
                        {
                            WeaponOutlineController outline = r.gameObject.AddComponent(typeof(WeaponOutlineController)) as WeaponOutlineController;
                            if (outline != null)
                            {
                                outline.WeaponCategory = weaponCategory;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Locally configured values for one category, read from the config file at startup.
    /// </summary>
    public class WeaponConfigSettings
    {
        public float OutlineThickness;
        public float NeonIntensity;
        public float WaveSpeed;
        public float BaseAlpha;
        public float OffsetX;
        public float OffsetY;
        public float OffsetZ;
    }

    /// <summary>
    /// Server-sent values for one category. They are kept apart from WeaponConfigSettings so the
    /// server copy can be cleared without touching local settings.
    /// </summary>
    public class RuntimeConfigValues
    {
        public float OutlineThickness;
        public float NeonIntensity;
        public float WaveSpeed;
        public float BaseAlpha;
        public float OffsetX;
        public float OffsetY;
        public float OffsetZ;
    }

    public partial class WeaponOutlineController : MonoBehaviour
    {
        /// <summary>
        /// Fallback category until ApplyNeonOutline overwrites it; Update uses it as the key into
        /// both settings dictionaries.
        /// </summary>
        public string WeaponCategory = "Одноручные мечи";

        /// <summary>
        /// Renderer on this object whose mesh and material the outline copies.
        /// </summary>
        private Renderer _baseRenderer;
        private Material _outlineMaterial;
        private GameObject _outlineObject;
        private ZNetView _nview;
        private ItemDrop _itemDrop;
        /// <summary>
        /// Humanoid carrying this item, if any; UpdateQualityAndOwner may fill it later.
        /// </summary>
        private Humanoid _cachedOwner;
        /// <summary>
        /// Holds -1 until the first check; any value below 5 keeps the outline hidden.
        /// </summary>
        private int _cachedQuality = -1;
        /// <summary>
        /// Starts at 0, so the first Update runs the quality and owner check at once.
        /// </summary>
        private float _nextCheckTime;
        /// <summary>
        /// True when an item has no owner or there is no ZNetView. Such outlines stay parented at
        /// this object's origin and ignore offsets.
        /// </summary>
        private bool _isStaticPrefab;
        /// <summary>
        /// Renderer on the owner that a held outline follows, found by name match every half
        /// second.
        /// </summary>
        private Renderer _actualVisualRenderer;

        /// <summary>
        /// Property ids are looked up once; Update writes the colour to whichever of the three the
        /// material's shader has.
        /// </summary>
        private static readonly int ColorPropID = Shader.PropertyToID("_Color");
        private static readonly int EmissionColorPropID = Shader.PropertyToID("_EmissionColor");
        private static readonly int MainColorPropID = Shader.PropertyToID("_MainColor");

        /// <summary>
        /// Accessor for the Humanoid field m_leftItem, used when the local player's current weapon
        /// is missing or this object looks like a shield.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItemRef =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        /// <summary>
        /// Resolves the network view, item and owner, first through parents and then anywhere under
        /// the root, then builds the outline. Example: an item lying on the ground has an ItemDrop
        /// but no Humanoid, so it is treated as static.
        /// </summary>
        private void Awake()
        {
            _baseRenderer = GetComponent(typeof(Renderer)) as Renderer;
            Transform root = transform.root;
            _nview = (GetComponentInParent(typeof(ZNetView)) ?? (root ? root.GetComponent(typeof(ZNetView)) : null)) as ZNetView;
            _itemDrop = (GetComponentInParent(typeof(ItemDrop)) ?? (root ? root.GetComponentInChildren(typeof(ItemDrop)) : null)) as ItemDrop;
            _cachedOwner = (GetComponentInParent(typeof(Humanoid)) ?? (root ? root.GetComponentInChildren(typeof(Humanoid)) : null)) as Humanoid;
            _isStaticPrefab = (_itemDrop != null && _cachedOwner == null) || _nview == null;
            CreateOutlineMesh();
        }

        /// <summary>
        /// Per-frame driver. It rebuilds the outline if it was lost, refreshes quality and owner
        /// twice a second, and decides visibility. It then places and scales the copy and writes a
        /// pulsing colour into the outline material.
        /// </summary>
        private void Update()
        {
            // Unity's null check also catches a destroyed child, so a removed outline is rebuilt
            // here.
            if (_outlineObject == null)
            {
                CreateOutlineMesh();
            }
            // Still null here means there is no base renderer or no base material, so nothing can
            // be drawn.
            if (_outlineObject == null || _outlineMaterial == null)
            {
                return;
            }

            float time = Time.time;
            if (time >= _nextCheckTime)
            {
                _nextCheckTime = time + 0.5f;
                UpdateQualityAndOwner();
                FindActualVisualRenderer();
            }

            // Items below quality 5 never show an outline, and this check runs before any
            // placement.
            if (_cachedQuality < 5)
            {
                if (_outlineObject.activeSelf)
                {
                    _outlineObject.SetActive(false);
                }
                return;
            }

            // For held items, the outline copies the world position and rotation of the owner's
            // matching renderer. It hides whenever that renderer is missing, disabled or inactive.
            if (!_isStaticPrefab && _cachedOwner != null)
            {
                if (_actualVisualRenderer == null || !_actualVisualRenderer.enabled || !_actualVisualRenderer.gameObject.activeInHierarchy)
                {
                    if (_outlineObject.activeSelf) _outlineObject.SetActive(false);
                    return;
                }
                if (!_outlineObject.activeSelf) _outlineObject.SetActive(true);
                _outlineObject.transform.position = _actualVisualRenderer.transform.position;
                _outlineObject.transform.rotation = _actualVisualRenderer.transform.rotation;
            }
            else
            {
                // For static items, the outline stays a child at this object's origin and mirrors
                // the base renderer's visibility.
                if (_baseRenderer == null || !_baseRenderer.enabled || !gameObject.activeInHierarchy)
                {
                    if (_outlineObject.activeSelf) _outlineObject.SetActive(false);
                    return;
                }
                if (!_outlineObject.activeSelf) _outlineObject.SetActive(true);
            }

            // Установка визуальных стандартных значений
            float speed = 0.3f;
            // Hard-coded fallbacks, used only when neither the server override nor CategoryConfigs
            // has this category.
            float maxAlpha = 0.15f;
            float thickness = 1.007f;
            float intensity = 0.9f;
            float offX = 0.0f, offY = 0.0f, offZ = 0.0f;

            // Синхронный опрос настроек
            if (WeaponContourPlugin.IsConfigOverriddenByServer && WeaponContourPlugin.ServerOverriddenValues.TryGetValue(WeaponCategory, out var serverVals))
            {
                // Server values win whenever the override flag is set and the category is present.
                // A category absent from the server message uses local settings instead.
                speed = serverVals.WaveSpeed;
                maxAlpha = serverVals.BaseAlpha;
                thickness = serverVals.OutlineThickness;
                intensity = serverVals.NeonIntensity;
                offX = serverVals.OffsetX;
                offY = serverVals.OffsetY;
                offZ = serverVals.OffsetZ;
            }
            else if (WeaponContourPlugin.CategoryConfigs.TryGetValue(WeaponCategory, out var catSettings))
            {
                speed = catSettings.WaveSpeed;
                maxAlpha = catSettings.BaseAlpha;
                thickness = catSettings.OutlineThickness;
                intensity = catSettings.NeonIntensity;
                offX = catSettings.OffsetX;
                offY = catSettings.OffsetY;
                offZ = catSettings.OffsetZ;
            }

            // Position was reset from the visual renderer this frame, so translating in local
            // space adds the offset once instead of accumulating it. For example, OffsetY 0.01
            // shifts the copy 0.01 along the renderer's own up axis.
            if (!_isStaticPrefab && _actualVisualRenderer != null)
            {
                _outlineObject.transform.Translate(new Vector3(offX, offY, offZ), Space.Self);
            }

            // Uniform scale relative to this object: thickness 1.007 makes the copy 0.7% larger,
            // and values below 1 make it smaller. The scale is written only when it changed.
            Vector3 targetScale = Vector3.one * thickness;
            if (_outlineObject.transform.localScale != targetScale)
            {
                _outlineObject.transform.localScale = targetScale;
            }

            Color primaryColor;
            Color secondaryColor;

            // Quality picks the palette: 5–7, 8–10, 11–13, and 14 or more each get their own
            // primary and secondary colour.
            if (_cachedQuality <= 7)
            {
                primaryColor = new Color(0.00f, 0.40f, 1.00f);
                secondaryColor = new Color(0.00f, 0.15f, 0.75f);
            }
            else if (_cachedQuality <= 10)
            {
                primaryColor = new Color(0.00f, 0.85f, 1.00f);
                secondaryColor = new Color(0.45f, 0.00f, 1.00f);
            }
            else if (_cachedQuality <= 13)
            {
                primaryColor = new Color(1.00f, 0.00f, 0.55f);
                secondaryColor = new Color(0.60f, 0.00f, 1.00f);
            }
            else
            {
                primaryColor = new Color(1.00f, 0.35f, 0.00f);
                secondaryColor = new Color(1.00f, 0.00f, 0.10f);
            }

            // t swings between 0 and 1 along a sine of time times speed. Example: speed 0.2 at
            // time 10 gives phase 2, sin 0.909, and t about 0.955, close to the secondary colour.
            // A speed of 0 or less freezes t at 0, the primary colour.
            float phase = (speed > 0f) ? (time * speed) : 0f;
            float t = (speed > 0f) ? ((Mathf.Sin(phase) + 1.0f) * 0.5f) : 0.0f;
            Color finalColor = Color.Lerp(primaryColor, secondaryColor, t);

            // Alpha ping-pongs between 40% and 100% of maxAlpha at 2.5 times the colour rate.
            // Example: maxAlpha 0.15, speed 0.2, time 10.4 gives PingPong(5.2, 1) = 0.8, so alpha
            // is 0.06 + 0.8 × 0.09 = 0.132. With speed 0, alpha stays at maxAlpha.
            float minAlpha = maxAlpha * 0.4f;
            float alphaPulseFactor = (speed > 0f) ? Mathf.Lerp(minAlpha, maxAlpha, Mathf.PingPong(time * (speed * 2.5f), 1f)) : maxAlpha;
            finalColor.a = alphaPulseFactor;

            // Intensity scales only RGB, so alpha keeps its pulse; intensity 0 leaves a black
            // outline that still fades in and out.
            var boostedColor = new Color(
                finalColor.r * intensity,
                finalColor.g * intensity,
                finalColor.b * intensity,
                finalColor.a
            );

            // Each property is written only if the shader declares it, so a shader that names its
            // colour any of these three ways receives it.
            if (_outlineMaterial.HasProperty(ColorPropID))
            {
                _outlineMaterial.SetColor(ColorPropID, boostedColor);
            }

            if (_outlineMaterial.HasProperty(EmissionColorPropID))
            {
                _outlineMaterial.SetColor(EmissionColorPropID, boostedColor);
            }

            if (_outlineMaterial.HasProperty(MainColorPropID))
            {
                _outlineMaterial.SetColor(MainColorPropID, boostedColor);
            }
        }

        /// <summary>
        /// Builds the child "NeonOutline" object with a renderer of the same kind as the base and
        /// its own material copy. It is called from Awake, and again from Update whenever the child
        /// is gone.
        /// </summary>
        private void CreateOutlineMesh()
        {
            // The outline is a child copy of the base renderer at the local origin, so the scale
            // set in Update grows it around this object. Without a base renderer there is nothing
            // to copy.
            if (_baseRenderer == null) return;

            _outlineObject = new GameObject("NeonOutline");
            _outlineObject.transform.SetParent(transform, false);

            Renderer outlineRenderer;
            // The skinned copy shares the base mesh and bone list, so it deforms with the same
            // skeleton.
            SkinnedMeshRenderer skinned = _baseRenderer as SkinnedMeshRenderer;
            if (skinned != null)
            {
                SkinnedMeshRenderer skinnedCopy = _outlineObject.AddComponent(typeof(SkinnedMeshRenderer)) as SkinnedMeshRenderer;
                skinnedCopy.sharedMesh = skinned.sharedMesh;
                skinnedCopy.bones = skinned.bones;
                outlineRenderer = skinnedCopy;
            }
            else
            {
                // The mesh comes from this object's MeshFilter; without one, the copy gets an
                // empty filter and draws nothing.
                MeshFilter baseFilter = GetComponent(typeof(MeshFilter)) as MeshFilter;
                MeshFilter filter = _outlineObject.AddComponent(typeof(MeshFilter)) as MeshFilter;
                if (baseFilter != null) filter.sharedMesh = baseFilter.sharedMesh;
                outlineRenderer = _outlineObject.AddComponent(typeof(MeshRenderer)) as Renderer;
            }

            // One copy of the base material fills every slot, so the weapon's own material is
            // never tinted.
            if (_baseRenderer.sharedMaterial != null)
            {
                // Created here with new Material, so this component owns it and OnDestroy releases
                // it. If the base has no shared material, _outlineMaterial stays null and Update
                // returns early every frame.
                _outlineMaterial = new Material(_baseRenderer.sharedMaterial);
                Material[] mats = new Material[_baseRenderer.sharedMaterials.Length];
                for (int i = 0; i < mats.Length; i++) mats[i] = _outlineMaterial;
                outlineRenderer.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Scans the owner's whole hierarchy, active renderers only, for the first mesh renderer
        /// whose object name equals or contains this object's name. That match becomes the renderer
        /// the outline follows, and a failed search keeps the previous match.
        /// </summary>
        private void FindActualVisualRenderer()
        {
            if (_isStaticPrefab || _cachedOwner == null) return;

            Component[] allRenderers = _cachedOwner.transform.root.GetComponentsInChildren(typeof(Renderer), false);
            foreach (Component comp in allRenderers)
            {
                Renderer r = comp as Renderer;
                if (r != null && (r is MeshRenderer || r is SkinnedMeshRenderer))
                {
                    if (r.gameObject.name == "NeonOutline" || r.gameObject.name.Contains("particle")) continue;
                    // The first hit wins and ends the search; this object's own renderer can also
                    // match, since it has the same name.
                    if (r.gameObject.name == gameObject.name || r.gameObject.name.Contains(gameObject.name))
                    {
                        _actualVisualRenderer = r;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sets _cachedQuality from the first usable source in order: the item's own data, then the
        /// local player's equipped item, then the owner's synced ZDO ints. After those come this
        /// object's ZDO "quality" and finally 1, which hides the outline.
        /// </summary>
        private void UpdateQualityAndOwner()
        {
            // An ItemDrop carries its own item data, so its quality is used directly and the owner
            // is never looked up.
            if (_itemDrop != null && _itemDrop.m_itemData != null)
            {
                _cachedQuality = _itemDrop.m_itemData.m_quality;
                return;
            }

            Transform root = transform.root;
            // A missing owner is searched again on each check, so an owner that appears later is
            // picked up.
            if (_cachedOwner == null)
            {
                _cachedOwner = (GetComponentInParent(typeof(Humanoid)) ?? (root ? root.GetComponentInChildren(typeof(Humanoid)) : null)) as Humanoid;
            }

            if (_cachedOwner != null)
            {
                // Only the local player's items are read directly; other characters go through
                // their ZDO.
                if (_cachedOwner.IsPlayer() && _cachedOwner == Player.m_localPlayer)
                {
                    ItemDrop.ItemData currentWeapon = _cachedOwner.GetCurrentWeapon();
                    string rootName = root != null ? root.name : "";
                    // Objects named like a shield, or a player with no current weapon, use the
                    // left-hand item. If that is also null, control falls through to the default
                    // of 1 below.
                    if (currentWeapon == null || rootName.IndexOf("shield", StringComparison.OrdinalIgnoreCase) >= 0 || gameObject.name.IndexOf("shield", StringComparison.OrdinalIgnoreCase) >= 0)
                        currentWeapon = LeftItemRef(_cachedOwner);

                    if (currentWeapon != null)
                    {
                        _cachedQuality = currentWeapon.m_quality;
                        return;
                    }
                }
                else
                {
                    // Prefers the character's own ZNetView and falls back to the one found in
                    // Awake.
                    ZNetView charNview = _cachedOwner.GetComponent(typeof(ZNetView)) as ZNetView ?? _nview;
                    if (charNview != null && charNview.IsValid())
                    {
                        // Missing keys read as 1.
                        int qRight = charNview.GetZDO().GetInt("RightItemQuality", 1);
                        int qLeft = charNview.GetZDO().GetInt("LeftItemQuality", 1);
                        string rootName = root != null ? root.name : "";
                        // A right-hand value of 1 counts as unset. Example: right quality 1 and
                        // "quality" 6 on a non-shield object gives 6.
                        if (rootName.IndexOf("shield", StringComparison.OrdinalIgnoreCase) >= 0 || gameObject.name.IndexOf("shield", StringComparison.OrdinalIgnoreCase) >= 0)
                            _cachedQuality = qLeft;
                        else
                            _cachedQuality = qRight > 1 ? qRight : charNview.GetZDO().GetInt("quality", 1);
                        return;
                    }
                }
            }
            else if (_nview != null && _nview.IsValid())
            {
                // With no owner at all, quality is read from this object's own network view.
                _cachedQuality = _nview.GetZDO().GetInt("quality", 1);
                return;
            }

            // Reached when every source failed; 1 is below 5, so the outline hides.
            _cachedQuality = 1;
        }

        /// <summary>
        /// Removes the child outline and the material copy along with this component.
        /// </summary>
        private void OnDestroy()
        {
            if (_outlineObject != null)
            {
                Destroy(_outlineObject);
            }
            if (_outlineMaterial != null)
            {
                Destroy(_outlineMaterial);
            }
        }
    }
}

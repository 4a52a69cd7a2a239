/*
 * Gives weapon models a glowing outline whose colour follows the item's quality level, with
 * per-category scale, offset, glow and transparency kept in BepInEx config. At start the plugin's
 * Awake binds one config section per weapon category and then applies the Harmony patches. A
 * postfix on ZNetScene.Awake sorts each registered prefab into a category and attaches a
 * WeaponOutlineController to each of its mesh renderers. Each controller rechecks its item's
 * quality once per second. From quality 5 up it builds two enlarged, alpha-blended copies of its
 * renderer, tinted with the category's blade and hilt settings, and reapplies them only when a
 * setting has changed.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimWeaponContourMod
{
    [BepInPlugin("talrinia.weaponcontour", "Weapon Neon Contour Mod", "3.0.0")]
    public class WeaponContourPlugin : BaseUnityPlugin
    {
        private readonly Harmony harmony = new Harmony("Talrinia.weaponcontour");
        /// <summary>
        /// Filled once in Awake, keyed by the category names below. Controllers look up their
        /// WeaponCategory here every frame, so a category missing from the dictionary falls back to
        /// the hard-coded values in UpdateSettings.
        /// </summary>
        public static Dictionary<string, WeaponConfigSettings> CategoryConfigs = new Dictionary<string, WeaponConfigSettings>();
        public static BepInEx.Logging.ManualLogSource ModLogger;

        /// <summary>
        /// Each name becomes both a config section and a key in CategoryConfigs. DetermineCategory
        /// must return exactly these strings for an outline to find its settings.
        /// </summary>
        private static readonly string[] WeaponCategories = new[] 
        { 
            "Топоры", "Двуручные топоры", "Дубины", "Двуручные дубины", 
            "Одноручные мечи", "Двуручные мечи", "Копья", "Древковое", 
            "Ножи", "Двуручные ножи", "Луки", "Арбалеты", "Магия", 
            "Кулаки", "Двуручные кулаки" 
        };

        private void Awake()
        {
            ModLogger = Logger;

            foreach (string category in WeaponCategories)
            {
                // General defaults. A category with no case in the switch below, such as Кулаки,
                // keeps all of them, and the threshold 0.22 is the default for every category.
                float defaultBladeAlpha = 0.7f;
                float defaultBladeIntensity = 2.0f;
                float defaultBladeScale = 1.01f;
                float defaultHiltAlpha = 0.5f;
                float defaultHiltIntensity = 1.5f;
                float defaultHiltScale = 1.02f;
                float defaultThreshold = 0.22f;
                
                float defaultOffsetX = 0f;
                float defaultOffsetY = 0f;
                float defaultOffsetZ = 0f;

                // Each case resets all six scale, alpha and intensity defaults; only some cases
                // also set an offset.
                switch (category)
                {
                    case "Топоры":
                        defaultBladeAlpha = 0.5f; defaultBladeIntensity = 10f; defaultBladeScale = 1.001f; defaultHiltAlpha = 0.5f; defaultHiltIntensity = 1.0f; defaultHiltScale = 1.003f;
                        defaultOffsetX = -0.01f; defaultOffsetY = -0.01f; defaultOffsetZ = 0f;
                        break;
                    case "Двуручные топоры":
                        defaultBladeAlpha = 0.7f; defaultBladeIntensity = 10f; defaultBladeScale = 0.9991f; defaultHiltAlpha = 0.9f; defaultHiltIntensity = 1.4f; defaultHiltScale = 1.008f;
                        break;
                    case "Дубины":
                        defaultBladeAlpha = 0.7f; defaultBladeIntensity = 15f; defaultBladeScale = 1.01f; defaultHiltAlpha = 0.5f; defaultHiltIntensity = 1.0f; defaultHiltScale = 1.02f;
                        break;
                    case "Двуручные дубины":
                        defaultBladeAlpha = 0.7f; defaultBladeIntensity = 2.0f; defaultBladeScale = 1.012f; defaultHiltAlpha = 0.5f; defaultHiltIntensity = 2.0f; defaultHiltScale = 1.01f;
                        defaultOffsetY = -0.0255f;
                        break;
                    case "Одноручные мечи":
                        defaultBladeAlpha = 0.7f; defaultBladeIntensity = 2.0f; defaultBladeScale = 1.01f; defaultHiltAlpha = 0.5f; defaultHiltIntensity = 2.0f; defaultHiltScale = 1.02f;
                        break;
                    case "Двуручные мечи":
                        defaultBladeAlpha = 0.7f; defaultBladeIntensity = 10f; defaultBladeScale = 1.0f; defaultHiltAlpha = 0.5f; defaultHiltIntensity = 1.4f; defaultHiltScale = 1.015f;
                        break;
                    case "Копья":
                        defaultBladeAlpha = 0.7f; defaultBladeIntensity = 1.0f; defaultBladeScale = 1.02f; defaultHiltAlpha = 0.5f; defaultHiltIntensity = 5.0f; defaultHiltScale = 1.0f;
                        break;
                    case "Древковое":
                        defaultBladeAlpha = 0.5f; defaultBladeIntensity = 3.0f; defaultBladeScale = 1.01f; defaultHiltAlpha = 0.7f; defaultHiltIntensity = 1.4f; defaultHiltScale = 1.0f;
                        break;
                    case "Ножи":
                        defaultBladeAlpha = 0.7f; defaultBladeIntensity = 5f; defaultBladeScale = 1.01f; defaultHiltAlpha = 0.5f; defaultHiltIntensity = 1.0f; defaultHiltScale = 1.02f;
                        defaultOffsetY = -0.001f;
                        break;
                    case "Двуручные ножи":
                        defaultBladeAlpha = 0.7f; defaultBladeIntensity = 1.0f; defaultBladeScale = 1.015f; defaultHiltAlpha = 0.5f; defaultHiltIntensity = 5.0f; defaultHiltScale = 1.015f;
                        break;
                    case "Луки":
                        defaultBladeAlpha = 0.7f; defaultBladeIntensity = 2.0f; defaultBladeScale = 1.01f; defaultHiltAlpha = 0.5f; defaultHiltIntensity = 1.0f; defaultHiltScale = 1.0f;
                        break;
                    case "Арбалеты":
                        // An intensity of 0 multiplies the colour's RGB to black, so by default
                        // the crossbow blade copy keeps only its alpha.
                        defaultBladeAlpha = 0.7f; defaultBladeIntensity = 0.0f; defaultBladeScale = 1.02f; defaultHiltAlpha = 0.5f; defaultHiltIntensity = 2.0f; defaultHiltScale = 1.0f;
                        break;
                    case "Магия":
                        defaultBladeAlpha = 0.7f; defaultBladeIntensity = 2.0f; defaultBladeScale = 1.02f; defaultHiltAlpha = 0.5f; defaultHiltIntensity = 1.0f; defaultHiltScale = 1.0f;
                        break;
                    case "Двуручные кулаки":
                        // A hilt alpha of 0 makes the hilt copy fully transparent under these
                        // defaults.
                        defaultBladeAlpha = 0.7f; defaultBladeIntensity = 2.0f; defaultBladeScale = 1.015f; defaultHiltAlpha = 0.0f; defaultHiltIntensity = 2f; defaultHiltScale = 1.0f;
                        break;
                }

                // Config.Bind returns the entry already in the plugin's config file if there is
                // one, otherwise it creates it with the default, so user edits take precedence
                // over the presets above. The returned entries are stored as object and read later
                // by reflection.
                CategoryConfigs[category] = new WeaponConfigSettings
                {
                    BladeScale = Config.Bind(category, "Blade_Scale", defaultBladeScale, "Размер/Толщина копии ЛЕЗВИЯ оружия."),
                    HiltScale = Config.Bind(category, "Hilt_Scale", defaultHiltScale, "Размер/Толщина копии РУКОЯТИ оружия."),
                    OffsetX = Config.Bind(category, "OffsetX", defaultOffsetX, "Смещение по оси X для всего контура."),
                    OffsetY = Config.Bind(category, "OffsetY", defaultOffsetY, "Смещение по оси Y для всего контура."),
                    OffsetZ = Config.Bind(category, "OffsetZ", defaultOffsetZ, "Смещение по оси Z для всего контура."),
                    HiltHeightThreshold = Config.Bind(category, "Hilt_HeightThreshold", defaultThreshold, "Порог разделения рукояти и лезвия (0.0 - 1.0 доля от длины)."),
                    
                    ColorLvl5to7 = Config.Bind(category, "Color_Level_5_to_7", "#4B0082", "Цвет контура для уровней 5-7 [Индиго] (HEX)."),
                    ColorLvl8 = Config.Bind(category, "Color_Level_8", "#6A5ACD", "Цвет контура для уровня 8 [Пурпурно-индиговое слияние] (HEX)."),
                    ColorLvl9 = Config.Bind(category, "Color_Level_9", "#800080", "Цвет контура для уровня 9 [Насыщенный пурпурный] (HEX)."),
                    ColorLvl10 = Config.Bind(category, "Color_Level_10", "#D100A5", "Цвет контура для уровня 10 [Яркий розово-пурпурный] (HEX)."),
                    ColorLvl11to13 = Config.Bind(category, "Color_Level_11_to_13", "#FF69B4", "Цвет контура для уровней 11-13 [Чистый розовый] (HEX)."),
                    ColorLvl14to16 = Config.Bind(category, "Color_Level_14_to_16", "#FFFF00", "Цвет контура для уровней 14-16 [Желтый] (HEX)."),
                    ColorLvl17to18 = Config.Bind(category, "Color_Level_17_to_18", "#FF7800", "Цвет контура для уровней 17-18 [Оранжевый] (HEX)."),
                    ColorLvl19to20 = Config.Bind(category, "Color_Level_19_to_20", "#E51F38", "Цвет контура для уровней 19-20 [Красный] (HEX)."),
                    ColorLvl25Plus = Config.Bind(category, "Color_Level_25_Plus", "#FFFFFF", "Цвет контура для уровней 25 и выше [Белый] (HEX)."),

                    BladeIntensity = Config.Bind(category, "Blade_Intensity", defaultBladeIntensity, "Ярость свечения ЛЕЗВИЯ/ВЕРХУШКИ."),
                    BladeAlpha = Config.Bind(category, "Blade_Alpha", defaultBladeAlpha, "Прозрачность контура ЛЕЗВИЯ (0.0 - 1.0)."),
                    HiltIntensity = Config.Bind(category, "Hilt_Intensity", defaultHiltIntensity, "Ярость свечения РУКОЯТИ/ГАРДЫ."),
                    HiltAlpha = Config.Bind(category, "Hilt_Alpha", defaultHiltAlpha, "Прозрачность контура РУКОЯТИ (0.0 - 1.0)."),
                };
            }

            // Patches are applied only after every category is bound, so CategoryConfigs is
            // complete before any patched code runs.
            harmony.PatchAll();
            ModLogger.LogInfo("Мод контура оружия успешно обновлен до версии 4.2.1! Новые пресеты луков и магии добавлены.");
        }

        /// <summary>
        /// Runs after ZNetScene.Awake has built its prefab list and tags each weapon prefab in it.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private class ZNetScene_Patch
        {
            private static void Postfix(ZNetScene __instance)
            {
                if (__instance.m_prefabs.Count == 0) return;

                foreach (GameObject prefab in __instance.m_prefabs)
                {
                    if (prefab == null) continue;

                    // ItemDrop may sit on a child object, so the whole hierarchy is searched;
                    // prefabs without one, or without item data, are skipped.
                    ItemDrop itemDrop = prefab.GetComponentInChildren(typeof(ItemDrop)) as ItemDrop;
                    if (itemDrop == null || itemDrop.m_itemData == null) continue;

                    var shared = itemDrop.m_itemData.m_shared;
                    // Lower-cased once, so every substring test here and in DetermineCategory
                    // ignores case.
                    string lowerPrefabName = prefab.name.ToLower();

                    string weaponCategory = DetermineCategory(shared, lowerPrefabName);

                    // Tools are dropped by name even when DetermineCategory placed them. For
                    // example, a pickaxe's name contains "axe" and would otherwise match an axe
                    // category. Any weapon whose prefab name contains one of these words is
                    // excluded as well.
                    if (!string.IsNullOrEmpty(weaponCategory) && 
                        !lowerPrefabName.Contains("hammer") && 
                        !lowerPrefabName.Contains("hoe") &&
                        !lowerPrefabName.Contains("cultivator") &&
                        !lowerPrefabName.Contains("pickaxe") &&
                        !lowerPrefabName.Contains("fishingrod")) // Исключаем удочку
                    {
                        ApplyNeonOutline(prefab, weaponCategory);
                    }
                }
            }

            /// <summary>
            /// The order of the checks decides overlaps: shields, magic, crossbow, bow, unarmed,
            /// two-handed, then one-handed. Example: a TwoHandedWeapon with the Unarmed skill
            /// returns Двуручные кулаки and never reaches the two-handed block. Null means "not a
            /// weapon" to the caller.
            /// </summary>
            private static string DetermineCategory(ItemDrop.ItemData.SharedData shared, string nameLower)
            {
                if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return null;

                // Проверка на магию (посох и жезл)
                if (shared.m_skillType == Skills.SkillType.ElementalMagic || 
                    shared.m_skillType == Skills.SkillType.BloodMagic || 
                    nameLower.Contains("staff") || nameLower.Contains("wand"))
                {
                    return "Магия";
                }

                // Проверка на арбалет
                if (nameLower.Contains("crossbow"))
                {
                    return "Арбалеты";
                }

                // Проверка на ЛУК (идет перед Unarmed, чтобы точно перехватить тип Bow)
                if (shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                {
                    return "Луки";
                }

                // Claws and fists match by skill or name. A name containing "ripper" counts as
                // two-handed whatever its item type.
                if (shared.m_skillType == Skills.SkillType.Unarmed || nameLower.Contains("claw") || nameLower.Contains("fist"))
                {
                    if (shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || nameLower.Contains("ripper"))
                        return "Двуручные кулаки";
                    else
                        return "Кулаки";
                }

                // Двуручное оружие (Two-handed)
                if (shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                {
                    // Skill and name tests run in order, so a two-handed item named with "sword"
                    // is a sword even if its skill is Axes.
                    if (shared.m_skillType == Skills.SkillType.Swords || nameLower.Contains("sword")) return "Двуручные мечи";
                    if (shared.m_skillType == Skills.SkillType.Polearms || nameLower.Contains("atgeir")) return "Древковое";
                    if (shared.m_skillType == Skills.SkillType.Axes || nameLower.Contains("axe") || nameLower.Contains("battleaxe")) return "Двуручные топоры";
                    if (shared.m_skillType == Skills.SkillType.Knives || nameLower.Contains("ripper") || nameLower.Contains("dagger") || nameLower.Contains("knife")) return "Двуручные ножи";
                    // Every remaining two-handed weapon lands here, so the two-handed block never
                    // returns null.
                    return "Двуручные дубины";
                }

                // Одноручное оружие (OneHanded)
                if (shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
                {
                    // Unlike the two-handed block there is no fallback, so a one-handed weapon
                    // matching none of these tests gets null and no outline.
                    if (shared.m_skillType == Skills.SkillType.Swords || nameLower.Contains("sword")) return "Одноручные мечи";
                    if (shared.m_skillType == Skills.SkillType.Knives || nameLower.Contains("dagger") || nameLower.Contains("knife")) return "Ножи";
                    if (shared.m_skillType == Skills.SkillType.Spears || nameLower.Contains("spear")) return "Копья";
                    if (shared.m_skillType == Skills.SkillType.Axes || nameLower.Contains("axe")) return "Топоры";
                    if (shared.m_skillType == Skills.SkillType.Clubs || nameLower.Contains("club") || nameLower.Contains("mace")) return "Дубины";
                }
                return null;
            }

            /// <summary>
            /// Adds one controller to each MeshRenderer or SkinnedMeshRenderer in the prefab,
            /// inactive children included, and gives it the category. Other renderer types are
            /// ignored.
            /// </summary>
            private static void ApplyNeonOutline(GameObject prefab, string weaponCategory)
            {
                Component[] renderers = prefab.GetComponentsInChildren(typeof(Renderer), true);
                foreach (Component comp in renderers)
                {
                    Renderer renderer = comp as Renderer;
                    if (renderer != null && (renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                    {
                        string objName = renderer.gameObject.name;
                        // These are the names the controller gives its own copies. Skipping them
                        // keeps a copy from receiving a controller and an outline of its own.
                        if (objName.Contains("Outline_Blade") || objName.Contains("Outline_Hilt")) continue;
                        
                        // Case-insensitive test, so any object with "particle" anywhere in its
                        // name is left alone.
                        if (objName.IndexOf("particle", StringComparison.OrdinalIgnoreCase) >= 0) 
                        {
                            continue;
                        }
                        
                        // If the postfix runs again over the same prefabs, the existing controller
                        // is found and no second one is added, so outlines are not doubled.
                        if (renderer.gameObject.GetComponent(typeof(WeaponOutlineController)) != null) continue;

                        // AddComponent runs the controller's Awake at once, before WeaponCategory
                        // is set. That order is harmless because only UpdateSettings reads the
                        // category.
                        WeaponOutlineController controller = renderer.gameObject.AddComponent(typeof(WeaponOutlineController)) as WeaponOutlineController;
                        if (controller != null)
                        {
                            controller.WeaponCategory = weaponCategory;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds the entries returned by Config.Bind, typed as object. WeaponOutlineController reads
    /// them with GetConfigFloat or GetConfigString, which find a Value property by reflection.
    /// </summary>
    public class WeaponConfigSettings
    {
        public object BladeScale;
        public object HiltScale;
        public object OffsetX;
        public object OffsetY;
        public object OffsetZ;
        public object HiltHeightThreshold;

        /// <summary>
        /// One hex colour per quality band; UpdateSettings picks one using the cached quality.
        /// </summary>
        public object ColorLvl5to7;
        public object ColorLvl8;
        public object ColorLvl9;
        public object ColorLvl10;
        public object ColorLvl11to13;
        public object ColorLvl14to16;
        public object ColorLvl17to18;
        public object ColorLvl19to20;
        public object ColorLvl25Plus;

        public object BladeIntensity;
        public object BladeAlpha;
        public object HiltIntensity;
        public object HiltAlpha;
    }

    public partial class WeaponOutlineController : MonoBehaviour
    {
        /// <summary>
        /// Used only if ApplyNeonOutline does not set it. It must match a CategoryConfigs key, or
        /// UpdateSettings uses its built-in values.
        /// </summary>
        public string WeaponCategory = "Одноручные мечи";
        
        /// <summary>
        /// The renderer being outlined. While it is null no copies are ever created.
        /// </summary>
        private Renderer _baseRenderer;
        private ItemDrop _itemDrop;
        private Humanoid _cachedOwner;

        /// <summary>
        /// Stays -1 until the first UpdateQuality, which runs on the first Update because
        /// _nextCheckTime starts at 0.
        /// </summary>
        private int _cachedQuality = -1;
        private float _nextCheckTime = 0f;

        /// <summary>
        /// Created together in CreateSafeOutlines and destroyed together in ClearOutlines. The code
        /// checks only _bladeObject for existence and treats _hiltObject as matching it.
        /// </summary>
        private GameObject _bladeObject;
        private GameObject _hiltObject;
        private Material _bladeMaterial;
        private Material _hiltMaterial;

        private static readonly int ColorPropID = Shader.PropertyToID("_Color");
        private static readonly int MainColorPropID = Shader.PropertyToID("_MainColor");
        /// <summary>
        /// m_leftItem is non-public on Humanoid, so it is read by reflection. If the field is not
        /// found this is null and the left-hand lookup is skipped.
        /// </summary>
        private static readonly FieldInfo LeftItemField = typeof(Humanoid).GetField("m_leftItem", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Values last applied by UpdateSettings. The -1 starting values differ from any setting
        /// not close to -1, so the first comparison fails.
        /// </summary>
        private float _lastBScale = -1f;
        private float _lastHScale = -1f;
        private Vector3 _lastOffset = Vector3.zero;
        private float _lastThreshold = -1f;
        private int _lastColorQuality = -1;
        private float _lastBIntensity = -1f;
        private float _lastHIntensity = -1f;
        private float _lastBAlpha = -1f;
        private float _lastHAlpha = -1f;
        private string _lastColors;

        private void Awake()
        {
            _baseRenderer = GetComponent(typeof(Renderer)) as Renderer;

            Transform weaponRoot = transform.root;
            // Searches this object and its parents first, then anywhere under the topmost
            // transform. Both lookups may fail, leaving the field null.
            _itemDrop = (GetComponentInParent(typeof(ItemDrop)) ?? (weaponRoot ? weaponRoot.GetComponentInChildren(typeof(ItemDrop)) : null)) as ItemDrop;
            _cachedOwner = (GetComponentInParent(typeof(Humanoid)) ?? (weaponRoot ? weaponRoot.GetComponentInChildren(typeof(Humanoid)) : null)) as Humanoid;
        }

        /// <summary>
        /// Builds both copies only once; it returns at once if they exist or there is no base
        /// renderer. The copies start inactive so Update decides when they show, and the forced
        /// UpdateSettings sets scale, offset and colour before that.
        /// </summary>
        private void CreateSafeOutlines()
        {
            if (_bladeObject != null || _baseRenderer == null) return;

            _bladeObject = new GameObject("Outline_Blade");
            // Parented without keeping world position, so the copy sits at the base object's local
            // origin and moves with it; scale and offset are set relative to that origin.
            _bladeObject.transform.SetParent(transform, false);
            Renderer bladeRenderer = DuplicateRendererComponent(_bladeObject);

            _hiltObject = new GameObject("Outline_Hilt");
            _hiltObject.transform.SetParent(transform, false);
            Renderer hiltRenderer = DuplicateRendererComponent(_hiltObject);

            // Without a shared material on the base, no copy material is made, and UpdateSettings
            // sets no colour on either copy.
            if (_baseRenderer.sharedMaterial != null)
            {
                _bladeMaterial = SetupMaterial(_baseRenderer.sharedMaterial, bladeRenderer);
                _hiltMaterial = SetupMaterial(_baseRenderer.sharedMaterial, hiltRenderer);
            }

            _bladeObject.SetActive(false);
            _hiltObject.SetActive(false);

            // Принудительно пересчитываем свойства шейдера при создании
            UpdateSettings(true);
        }

        private Renderer DuplicateRendererComponent(GameObject target)
        {
            // The copy shows the base renderer's own mesh: a skinned mesh with the same bones, or
            // a plain mesh through a MeshFilter of its own.
            SkinnedMeshRenderer skinned = _baseRenderer as SkinnedMeshRenderer;
            if (skinned != null)
            {
                SkinnedMeshRenderer skinnedCopy = target.AddComponent(typeof(SkinnedMeshRenderer)) as SkinnedMeshRenderer;
                skinnedCopy.sharedMesh = skinned.sharedMesh;
                skinnedCopy.bones = skinned.bones;
                return skinnedCopy;
            }

            // If the base object has no MeshFilter, the copy's filter stays empty and the copy
            // draws no mesh.
            MeshFilter baseFilter = GetComponent(typeof(MeshFilter)) as MeshFilter;
            MeshFilter filter = target.AddComponent(typeof(MeshFilter)) as MeshFilter;
            if (baseFilter != null) filter.sharedMesh = baseFilter.sharedMesh;
            return target.AddComponent(typeof(MeshRenderer)) as Renderer;
        }

        private Material SetupMaterial(Material originalMat, Renderer renderer)
        {
            // Each copy gets a new material instance, so tinting it leaves the weapon's own shared
            // material unchanged.
            Material mat = new Material(originalMat);
            // These are the Unity Standard shader's settings for its transparent mode: alpha
            // blending, no depth writes, and render queue 3000, the Transparent queue, so the copy
            // draws after opaque geometry. On a shader without these properties they have no
            // visible effect.
            mat.SetFloat("_Mode", 3f);
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_ZWrite", 0);
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = 3000;

            // One slot per material on the base renderer, all pointing to the same copy material,
            // so every submesh of the copy uses the one tint.
            Material[] mats = new Material[_baseRenderer.sharedMaterials.Length];
            for (int i = 0; i < mats.Length; i++) mats[i] = mat;
            renderer.sharedMaterials = mats;

            return mat;
        }

        // Чтение значения конфигурации через Reflection
        private float GetConfigFloat(object entry)
        {
            // Returns 0 when the entry is null, has no Value property, or holds something other
            // than a float. A scale of 0 shrinks the copy to nothing.
            if (entry == null) return 0f;
            var prop = entry.GetType().GetProperty("Value");
            if (prop != null)
            {
                object val = prop.GetValue(entry, null);
                if (val is float floatVal) return floatVal;
            }
            return 0f;
        }

        private string GetConfigString(object entry)
        {
            // Returns an empty string when the entry is null, lacks a Value property, or holds a
            // non-string.
            if (entry == null) return string.Empty;
            var prop = entry.GetType().GetProperty("Value");
            if (prop != null)
            {
                string strVal = prop.GetValue(entry, null) as string;
                if (strVal != null) return strVal;
            }
            return string.Empty;
        }

        private void UpdateSettings(bool forceUpdate = false)
        {
            // Does nothing until CreateSafeOutlines has built both copies.
            if (_bladeObject == null || _hiltObject == null) return;

            // Fallbacks, used only when WeaponCategory has no entry in CategoryConfigs.
            float bScale = 1.02f;
            float hScale = 1.02f;
            float oX = 0f, oY = 0f, oZ = 0f;
            float bladeIntensity = 2.0f;
            float hiltIntensity = 1.5f;
            float bladeAlpha = 0.7f;
            float hiltAlpha = 0.5f;
            float threshold = 0.22f;

            string colL5to7 = "#4B0082";
            string colL8 = "#6A5ACD";
            string colL9 = "#800080";
            string colL10 = "#D100A5";
            string colL11to13 = "#FF69B4";
            string colL14to16 = "#FFFF00";
            string colL17to18 = "#FF7800";
            string colL19to20 = "#E51F38";
            string colL25plus = "#FFFFFF";

            if (WeaponContourPlugin.CategoryConfigs.TryGetValue(WeaponCategory, out WeaponConfigSettings config))
            {
                bScale = GetConfigFloat(config.BladeScale);
                hScale = GetConfigFloat(config.HiltScale);
                oX = GetConfigFloat(config.OffsetX);
                oY = GetConfigFloat(config.OffsetY);
                oZ = GetConfigFloat(config.OffsetZ);
                threshold = GetConfigFloat(config.HiltHeightThreshold);

                colL5to7 = GetConfigString(config.ColorLvl5to7);
                colL8 = GetConfigString(config.ColorLvl8);
                colL9 = GetConfigString(config.ColorLvl9);
                colL10 = GetConfigString(config.ColorLvl10);
                colL11to13 = GetConfigString(config.ColorLvl11to13);
                colL14to16 = GetConfigString(config.ColorLvl14to16);
                colL17to18 = GetConfigString(config.ColorLvl17to18);
                colL19to20 = GetConfigString(config.ColorLvl19to20);
                colL25plus = GetConfigString(config.ColorLvl25Plus);

                bladeIntensity = GetConfigFloat(config.BladeIntensity);
                bladeAlpha = GetConfigFloat(config.BladeAlpha);
                hiltIntensity = GetConfigFloat(config.HiltIntensity);
                hiltAlpha = GetConfigFloat(config.HiltAlpha);
            }

            Vector3 offsetVector = new Vector3(oX, oY, oZ);
            // The nine colour strings are joined into one, so a change in any band is caught by a
            // single string comparison.
            string colors = string.Join("|", colL5to7, colL8, colL9, colL10, colL11to13, colL14to16, colL17to18, colL19to20, colL25plus);

            // Проверяем, изменились ли какие-либо параметры, чтобы не применять их повторно
            if (!forceUpdate && _lastColorQuality == _cachedQuality && 
                Mathf.Abs(_lastBScale - bScale) < 0.001f && 
                Mathf.Abs(_lastHScale - hScale) < 0.001f &&
                Mathf.Abs(_lastThreshold - threshold) < 0.001f &&
                Mathf.Abs(_lastBIntensity - bladeIntensity) < 0.001f &&
                Mathf.Abs(_lastHIntensity - hiltIntensity) < 0.001f &&
                Mathf.Abs(_lastBAlpha - bladeAlpha) < 0.001f &&
                Mathf.Abs(_lastHAlpha - hiltAlpha) < 0.001f &&
                _lastOffset == offsetVector &&
                _lastColors == colors)
            {
                // Reached only when every float differs by less than 0.001 and the quality, offset
                // and colours match the last apply. An unchanged frame then costs only the config
                // reads above.
                return;
            }

            // Uniform scale about the base object's local origin. For example, a blade scale of
            // 1.01 makes the copy 1% larger on every axis, so it shows around the original's
            // edges. Both copies share one offset.
            _bladeObject.transform.localScale = Vector3.one * bScale;
            _bladeObject.transform.localPosition = offsetVector;
            _bladeObject.transform.localRotation = Quaternion.identity;

            _hiltObject.transform.localScale = Vector3.one * hScale;
            _hiltObject.transform.localPosition = offsetVector;
            _hiltObject.transform.localRotation = Quaternion.identity;

            string currentColor;
            // Quality bands are: up to 7, 8, 9, 10, 11–13, 14–16, 17–18, 19–20, and everything
            // above 20. Update clears outlines below 5, so the first band applies to 5–7.
            // Qualities 21 to 24 use the colour named for 25 and up.
            if (_cachedQuality <= 7)
                currentColor = colL5to7;
            else if (_cachedQuality == 8)
                currentColor = colL8;
            else if (_cachedQuality == 9)
                currentColor = colL9;
            else if (_cachedQuality == 10)
                currentColor = colL10;
            else if (_cachedQuality <= 13)
                currentColor = colL11to13;
            else if (_cachedQuality <= 16)
                currentColor = colL14to16;
            else if (_cachedQuality <= 18)
                currentColor = colL17to18;
            else if (_cachedQuality <= 20)
                currentColor = colL19to20;
            else
                currentColor = colL25plus;

            // A colour string that does not parse falls back to cyan.
            if (!ColorUtility.TryParseHtmlString(currentColor, out Color baseColor))
                baseColor = Color.cyan;

            // Расчет цвета для лезвия/верхушки
            Color bladeColor = baseColor;
            // RGB is scaled past 1 for a bright glow. For example, #FF69B4 ≈ (1, 0.41, 0.71) at
            // intensity 2 becomes (2, 0.82, 1.41). Alpha is replaced by the blade alpha, not
            // multiplied.
            bladeColor.r *= bladeIntensity;
            bladeColor.g *= bladeIntensity;
            bladeColor.b *= bladeIntensity;
            bladeColor.a = bladeAlpha;

            if (_bladeMaterial != null)
            {
                // Both colour property names are set where present, so the tint applies whichever
                // one the copied shader uses.
                if (_bladeMaterial.HasProperty(ColorPropID)) _bladeMaterial.SetColor(ColorPropID, bladeColor);
                if (_bladeMaterial.HasProperty(MainColorPropID)) _bladeMaterial.SetColor(MainColorPropID, bladeColor);
                // The blade copy gets 0 and the threshold in the last two components, while the
                // hilt copy gets the threshold and 1. The two copies thus receive complementary
                // ranges split at the same point.
                _bladeMaterial.SetVector("_TexToTexSpace", new Vector4(1f, 1f, 0f, threshold));
            }

            // Расчет цвета для рукояти/гарды
            Color hiltColor = baseColor;
            hiltColor.r *= hiltIntensity;
            hiltColor.g *= hiltIntensity;
            hiltColor.b *= hiltIntensity;
            hiltColor.a = hiltAlpha;

            if (_hiltMaterial != null)
            {
                if (_hiltMaterial.HasProperty(ColorPropID)) _hiltMaterial.SetColor(ColorPropID, hiltColor);
                if (_hiltMaterial.HasProperty(MainColorPropID)) _hiltMaterial.SetColor(MainColorPropID, hiltColor);
                _hiltMaterial.SetVector("_TexToTexSpace", new Vector4(1f, 1f, threshold, 1f));
            }

            // Stored only after a full apply, so the next call can skip when nothing differs.
            _lastBScale = bScale;
            _lastHScale = hScale;
            _lastOffset = offsetVector;
            _lastThreshold = threshold;
            _lastColorQuality = _cachedQuality;
            _lastBIntensity = bladeIntensity;
            _lastHIntensity = hiltIntensity;
            _lastBAlpha = bladeAlpha;
            _lastHAlpha = hiltAlpha;
            _lastColors = colors;
        }

        /// <summary>
        /// Quality is read at most once per second; the visibility checks below still run every
        /// frame.
        /// </summary>
        private void Update()
        {
            float currentTime = Time.time;
            if (currentTime >= _nextCheckTime)
            {
                _nextCheckTime = currentTime + 1.0f;
                UpdateQuality();
            }

            // НИЗКИЕ ЗНАЧЕНИЯ НЕ ДЕЛАЕМ КОНТУР У ОРУЖИЯ
            if (_cachedQuality < 5) 
            {
                // Runs every frame while quality is below 5. Once the copies are gone, each call
                // only tests four nulls. When quality later reaches 5, new copies are built.
                ClearOutlines();
                return;
            }

            // Hides the copies while the weapon's own renderer is hidden but keeps them, so
            // showing it again needs no rebuild.
            if (_baseRenderer == null || !_baseRenderer.enabled || !gameObject.activeInHierarchy)
            {
                if (_bladeObject != null && _bladeObject.activeSelf) _bladeObject.SetActive(false);
                if (_hiltObject != null && _hiltObject.activeSelf) _hiltObject.SetActive(false);
                return;
            }

            // Copies are built on the first frame that passes the checks above.
            if (_bladeObject == null) CreateSafeOutlines();

            if (_bladeObject != null)
            {
                if (!_bladeObject.activeSelf) _bladeObject.SetActive(true);
                if (!_hiltObject.activeSelf) _hiltObject.SetActive(true);
                
                // Not forced, so transforms and colours change only when some setting or the
                // quality has changed since the last apply.
                UpdateSettings(false);
            }
        }

        /// <summary>
        /// Priority order: the item data of the ItemDrop found in Awake; then, only for the local
        /// player's own character, the current weapon or, failing that, the left-hand item;
        /// otherwise quality 1, which hides the outline.
        /// </summary>
        private void UpdateQuality()
        {
            if (_itemDrop != null && _itemDrop.m_itemData != null)
            {
                _cachedQuality = _itemDrop.m_itemData.m_quality;
                return;
            }

            Transform weaponRoot = transform.root;
            // Retried on every check while no owner is known, so a weapon that ends up under a
            // character later is still picked up.
            if (_cachedOwner == null)
            {
                _cachedOwner = (GetComponentInParent(typeof(Humanoid)) ?? (weaponRoot ? weaponRoot.GetComponentInChildren(typeof(Humanoid)) : null)) as Humanoid;
            }

            // Any other character falls through to quality 1. Only the local player's held weapon,
            // or objects with their own ItemDrop data, can glow.
            if (_cachedOwner != null && _cachedOwner.IsPlayer() && Player.m_localPlayer != null && _cachedOwner == Player.m_localPlayer)
            {
                ItemDrop.ItemData equippedItem = _cachedOwner.GetCurrentWeapon();
                
                if (equippedItem == null && LeftItemField != null)
                {
                    equippedItem = LeftItemField.GetValue(_cachedOwner) as ItemDrop.ItemData;
                }

                if (equippedItem != null)
                {
                    _cachedQuality = equippedItem.m_quality;
                    return;
                }
            }

            _cachedQuality = 1;
        }

        /// <summary>
        /// Destroys the copies and their material instances and resets the quality and threshold
        /// markers. The other markers stay as they are, and the forced UpdateSettings in
        /// CreateSafeOutlines reapplies everything anyway.
        /// </summary>
        private void ClearOutlines()
        {
            if (_bladeObject != null) Destroy(_bladeObject);
            if (_hiltObject != null) Destroy(_hiltObject);
            if (_bladeMaterial != null) Destroy(_bladeMaterial);
            if (_hiltMaterial != null) Destroy(_hiltMaterial);
            
            _bladeObject = null;
            _hiltObject = null;
            _bladeMaterial = null;
            _hiltMaterial = null;

            _lastThreshold = -1f;
            _lastColorQuality = -1;
        }

        /// <summary>
        /// Destroys the copied materials along with the copies, so they do not outlive the weapon.
        /// </summary>
        private void OnDestroy()
        {
            ClearOutlines();
        }
    }
}

/*
 * Builds gun and ammo items once by cloning vanilla item prefabs, then adds them to the game's
 * item list, recipe list and network scene. Ensure creates the prefabs into Prefabs and sets
 * _built only after every item is made; Register calls Ensure, then adds prefabs, recipes and
 * scene entries, skipping any that are already there, so it can run more than once. Harmony
 * postfixes call Register after ObjectDB.Awake and CopyOtherDB and RegisterScene after
 * ZNetScene.Awake, and the gunsgive console command reads the same Prefabs dictionary.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValhallaArsenal
{
    // The guns are added to Valheim's own database: each gun copies a vanilla
    // weapon's item prefab, swaps in the gun model and overrides the shared item
    // data. Ammo copies Club the same way.
    internal static class GunItems
    {
        /// <summary>
        /// Keyed by gun or ammo Id; a retry after a failed build replaces entries by key.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Set only after all items are built, so an exception partway leaves it false and the next
        /// Ensure tries again.
        /// </summary>
        static bool _built;

        internal static void Ensure(ObjectDB db)
        {
            if (_built) return;
            // Guns come from the crossbow, falling back to the bow or the club.
            var gunBase = db.GetItemPrefab("CrossbowArbalest") ?? db.GetItemPrefab("Bow") ?? db.GetItemPrefab("Club");
            var ammoBase = db.GetItemPrefab("Club");
            if (!gunBase || !ammoBase)
            {
                GunsPlugin.Error("Base prefabs not found, guns not created");
                return;
            }
            try
            {
                foreach (var g in GunDefs.Guns)
                {
                    var go = Clone(gunBase, g.Id);
                    var icon = GunAssets.Icon(g.Id, () => GunAssets.NewModel(g.Model, null), new Vector3(-28f, 90f, 0f), new Color(0.25f, 0.25f, 0.27f));
                    var shared = SetupShared(go, g.Display, g.Desc, g.Weight, 1, icon);
                    // SetupShared copies fields shallowly, so m_attack still points at the base
                    // weapon's Attack; cloning first keeps the edits below off the vanilla
                    // crossbow.
                    shared.m_attack = CloneAttack(shared.m_attack);
                    shared.m_secondaryAttack = CloneAttack(shared.m_secondaryAttack);
                    // CloneAttack passes null through, so a base item without a primary attack
                    // skips these edits.
                    if (shared.m_attack != null)
                    {
                        shared.m_attack.m_requiresReload = false;
                        shared.m_attack.m_attackStamina = 0f;
                    }
                    // The gun consumes no vanilla ammo item.
                    shared.m_ammoType = "";
                    // Launchers get zero pierce on the item; the other guns take their configured
                    // damage as pierce only.
                    shared.m_damages = new HitData.DamageTypes { m_pierce = g.IsLauncher ? 0f : g.Damage.Value };
                    shared.m_useDurability = false;
                    shared.m_canBeReparied = false;
                    shared.m_animationState = ItemDrop.ItemData.AnimationState.Crossbow;

                    Dress(go, GunAssets.NewModel(g.Model, null), Quaternion.Euler(0f, 0f, 90f));
                    Prefabs[g.Id] = go;
                }
                foreach (var a in GunDefs.Ammo)
                {
                    var go = Clone(ammoBase, a.Id);
                    var icon = GunAssets.Icon(a.Id, () => GunAssets.NewAmmoModel(a, null),
                        a.Rocket ? new Vector3(-30f, 90f, 0f) : new Vector3(-55f, 25f, 0f), new Color(0.85f, 0.65f, 0.3f));
                    var shared = SetupShared(go, a.Display, a.Desc, a.Weight, a.Stack, icon);
                    // Ammo is a plain material, not something to equip or hit with.
                    shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    // default() clears every damage type inherited from Club.
                    shared.m_damages = default(HitData.DamageTypes);
                    shared.m_useDurability = false;
                    Dress(go, GunAssets.NewAmmoModel(a, null), a.Rocket ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.identity);
                    Prefabs[a.Id] = go;
                }
                _built = true;
                GunsPlugin.Log("Guns and ammo ready: " + string.Join(", ", Prefabs.Keys));
            }
            catch (Exception e)
            {
                GunsPlugin.Error("Failed to create gun items: " + e);
            }
        }

        static Attack CloneAttack(Attack a) => a?.Clone();

        static GameObject Clone(GameObject original, string name)
        {
            // Instantiating while the original is inactive gives an inactive copy, so the copy's
            // components don't wake before its network views are replaced; the original returns to
            // its earlier state at once.
            var wasActive = original.activeSelf;
            original.SetActive(false);
            var go = UnityEngine.Object.Instantiate(original);
            original.SetActive(wasActive);
            go.name = name;
            // Removes every ZNetView, inactive children included, and leaves a single fresh one on
            // the root.
            foreach (var nv in go.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(nv);
            go.AddComponent<ZNetView>();
            go.transform.SetParent(GunAssets.Holder, false);
            // Active before dressing: inactive objects have unresolved bounds, which
            // silently disables the fitted ground collider.
            go.SetActive(true);
            return go;
        }

        // SharedData must be a private copy: clones share the source prefab's data
        // object and would otherwise overwrite each other's properties.
        static ItemDrop.ItemData.SharedData SetupShared(GameObject go, string display, string desc, float weight, int stack, Sprite icon)
        {
            var drop = go.GetComponent<ItemDrop>();
            var original = drop.m_itemData.m_shared;
            var shared = new ItemDrop.ItemData.SharedData();
            // Shallow reflection copy of every instance field: references such as attacks and
            // arrays still point at the source's objects, which is why attacks are cloned and
            // icons get a new array.
            foreach (var field in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                field.SetValue(shared, field.GetValue(original));
            shared.m_name = display;
            shared.m_description = desc;
            shared.m_weight = weight;
            shared.m_maxStackSize = stack;
            shared.m_maxQuality = 1;
            shared.m_variants = 0;
            shared.m_teleportable = true;
            shared.m_value = 0;
            // With no icon the clone keeps the source's icon array.
            if (icon) shared.m_icons = new[] { icon };
            // A whole new ItemData, so no stack, quality or durability state carries over from the
            // source prefab; durability starts at the maximum.
            drop.m_itemData = new ItemDrop.ItemData { m_shared = shared, m_stack = 1, m_quality = 1,
                m_durability = shared.m_maxDurability, m_dropPrefab = go };
            drop.m_autoPickup = true;
            return shared;
        }

        // The clone's vanilla renderers and child objects are removed and the new
        // model with its own collider becomes the pickup and world-drop appearance.
        static void Dress(GameObject go, GameObject model, Quaternion groundRot)
        {
            // Goes backwards because DestroyImmediate removes each child at once and shifts the
            // later indices.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            foreach (var c in go.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(c);
            foreach (var r in go.GetComponents<Renderer>())
                UnityEngine.Object.DestroyImmediate(r);
            new GameObject("attach_back").transform.SetParent(go.transform, false);

            var attach = new GameObject("attach");
            attach.transform.SetParent(go.transform, false);
            model.transform.SetParent(attach.transform, false);
            model.transform.localRotation = groundRot;
            // Puts the model under the root's layer so it renders and collides like the item
            // itself.
            foreach (var t in attach.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = go.layer;

            var bounds = GunAssets.LocalBounds(go.transform, model);
            var col = go.AddComponent<BoxCollider>();
            col.center = bounds.center;
            // At least 5 cm on each axis, so a tiny or empty model still gets a usable collider.
            col.size = Vector3.Max(bounds.size, new Vector3(0.05f, 0.05f, 0.05f));
        }

        // Prefab and recipe registration.
        internal static void Register(ObjectDB db)
        {
            Ensure(db);
            if (!_built) return;
            bool listChanged = false;
            foreach (var kv in Prefabs)
                if (!db.m_items.Contains(kv.Value)) { db.m_items.Add(kv.Value); listChanged = true; }
            if (listChanged)
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")?.Invoke(db, null);
            foreach (var g in GunDefs.Guns)
                AddRecipe(db, "Recipe_" + g.Id, Prefabs[g.Id], g.Recipe.Value, g.Station.Value, g.StationLevel.Value, 1);
            foreach (var a in GunDefs.Ammo)
                AddRecipe(db, "Recipe_" + a.Id, Prefabs[a.Id], a.Recipe.Value, a.Station.Value, a.StationLevel.Value, a.Amount.Value);
            // Also fills an already existing scene; a scene that awakes later is handled by the
            // SceneAwake patch.
            if (ZNetScene.instance) RegisterScene(ZNetScene.instance);
        }

        internal static void RegisterScene(ZNetScene scene)
        {
            // Spawning by name (world drops) only works if the prefab is also in
            // the scene's hash lookup.
            var named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")?.GetValue(scene)
                as Dictionary<int, GameObject>;
            foreach (var kv in Prefabs)
            {
                if (!scene.m_prefabs.Contains(kv.Value)) scene.m_prefabs.Add(kv.Value);
                // Keyed by the stable hash of the object name, which Clone set to the item Id.
                if (named != null) named[kv.Value.name.GetStableHashCode()] = kv.Value;
            }
        }

        static void AddRecipe(ObjectDB db, string id, GameObject item, string spec, string station, int level, int amount)
        {
            // A recipe with the same name is kept as it is, so repeated Register calls add
            // nothing.
            if (db.m_recipes.Exists(r => r && r.name == id)) return;
            var reqs = new List<Piece.Requirement>();
            // Spec is "Item:count" pairs separated by commas, trimmed on each side; "Wood: 5"
            // gives 5 Wood, a part without exactly one colon is skipped silently, and a null spec
            // gives a recipe with no requirements.
            foreach (var part in (spec ?? "").Split(','))
            {
                var kv = part.Split(':');
                if (kv.Length != 2) continue;
                var prefab = db.GetItemPrefab(kv[0].Trim());
                var drop = prefab?.GetComponent<ItemDrop>();
                if (!drop || !int.TryParse(kv[1].Trim(), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int count))
                { GunsPlugin.Warn(id + ": unknown ingredient '" + part + "'"); continue; }
                reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = count, m_recover = true });
            }
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = id;
            recipe.m_item = item.GetComponent<ItemDrop>();
            // Amount and station level of 0 or less become 1.
            recipe.m_amount = Mathf.Max(1, amount);
            recipe.m_enabled = true;
            recipe.m_minStationLevel = Mathf.Max(1, level);
            recipe.m_resources = reqs.ToArray();
            recipe.m_craftingStation = FindStation(db, station);
            UnityEngine.Object.DontDestroyOnLoad(recipe);
            db.m_recipes.Add(recipe);
        }

        static CraftingStation FindStation(ObjectDB db, string name)
        {
            // An empty name returns null with no warning.
            if (string.IsNullOrEmpty(name)) return null;
            string wanted = name.Trim().ToLowerInvariant();
            foreach (var recipe in db.m_recipes)
            {
                var station = recipe ? recipe.m_craftingStation : null;
                if (!station) continue;
                string stationName = station.name.ToLowerInvariant();
                // Contains already covers both exact forms, so the first station in recipe order
                // whose name contains the wanted text wins, e.g. "workbench" matches
                // "piece_workbench".
                if (stationName == wanted || stationName == "piece_" + wanted || stationName.Contains(wanted))
                    return station;
            }
            GunsPlugin.Warn("Crafting station '" + name + "' not found, recipe is craftable anywhere");
            return null;
        }
    }

    [HarmonyPatch]
    internal static class ItemPatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), "Awake")]
        static void DbAwake(ObjectDB __instance) => GunItems.Register(__instance);

        [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static void DbCopy(ObjectDB __instance) => GunItems.Register(__instance);

        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
        static void SceneAwake(ZNetScene __instance)
        {
            // Builds the prefabs here when ObjectDB already exists; without it RegisterScene works
            // with whatever Prefabs holds, possibly nothing.
            if (ObjectDB.instance) GunItems.Ensure(ObjectDB.instance);
            GunItems.RegisterScene(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Terminal), "InitTerminal")]
        static void Commands()
        {
            new Terminal.ConsoleCommand("gunsgive", "Give AK-74M, M4, RPG-7 and ammo",
                args =>
                {
                    var p = Player.m_localPlayer;
                    if (!p || GunItems.Prefabs.Count == 0) return;
                    var inv = p.GetInventory();
                    foreach (var g in GunDefs.Guns) inv.AddItem(GunItems.Prefabs[g.Id], 1);
                    // The ids are looked up directly, so a missing ammo entry throws inside the
                    // command.
                    inv.AddItem(GunItems.Prefabs["Ammo545"], 150);
                    inv.AddItem(GunItems.Prefabs["Ammo556"], 150);
                    inv.AddItem(GunItems.Prefabs["RocketPG7V"], 5);
                    args.Context.AddString("Guns and ammo added");
                }, true);
        }
    }
}

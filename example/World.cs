/*
 * Builds the scenes the example host and the tests play in. The first Start of a run creates the
 * game's prefabs and recipes, adds the plugin under a loader object kept across scenes, and runs a
 * second of menu frames; every Start then builds a new world. Build clears the scene, wakes the
 * game's singletons with their fields set before their Awake, lays land and seabed around the
 * shore, and makes the local player. Spawn adds targets in front of that player and records them
 * in Targets, and Health reads a target's health. The prefab root and the loader are static and
 * outlive each world.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ValhallaArsenal.Example;

/// <summary>
/// The loader's and the game's part: the plugin is loaded once per run, as the mod loader does,
/// and each world is a fresh scene woken in the game's order around a local player.
/// </summary>
public sealed class World
{
    /// <summary>
    /// Sixty frames per second, so the 60 frames run at Start stand for one second of menu.
    /// </summary>
    public const float FrameTime = 1f / 60f;
    /// <summary>
    /// The terrain box reaches from z -140 to here and the seabed from here to z 460, so a point
    /// with z above 60 is over deep water.
    /// </summary>
    public const float ShoreZ = 60f;

    /// <summary>
    /// Static and kept by DontDestroyOnLoad, so the plugin loaded by the first Start stays for
    /// every later world of the run.
    /// </summary>
    private static GameObject _loader;
    private static GameObject _assets;
    /// <summary>
    /// Uids for the peers that Spawn connects. It is static, so the first is 1000 and no two worlds
    /// of a run reuse one.
    /// </summary>
    private static long _nextPeer = 1000;

    public ObjectDB Db { get; private set; }
    public ZNetScene Scene { get; private set; }
    public ZNet Net { get; private set; }
    public Console Console { get; private set; }
    public GameCamera Camera { get; private set; }
    public Player Player { get; private set; }
    /// <summary>
    /// Each target Spawn made in this world, with the kind asked for.
    /// </summary>
    public List<(string Kind, Component Target)> Targets { get; } = new();

    /// <summary>Loads the plugin on the first call (its config under configDir), then builds a new world.</summary>
    public static World Start(string configDir = null)
    {
        // Once _loader is set, later calls skip this block, and a configDir passed to them has no
        // effect.
        if (!_loader)
        {
            if (configDir != null) Paths.ConfigPath = configDir;
            // The prefabs and game recipes are made before the plugin is added, so they exist when
            // it wakes.
            GamePrefabs();
            _loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(_loader);
            _loader.AddComponent<GunsPlugin>();
            // The game's menu runs a while before a world is entered.
            for (int i = 0; i < 60; i++) Engine.Frame(FrameTime);
        }
        var w = new World();
        w.Build();
        return w;
    }

    /// <summary>A game prefab by name, as the game ships it.</summary>
    public static GameObject Prefab(string name) => _assets.transform.Find(name).gameObject;

    // The game's own prefabs: the items the plugin clones and its recipes name, one game recipe at the
    // forge, and a local-only explosion effect. Kept inactive like assets, so they never wake.
    private static void GamePrefabs()
    {
        var root = _assets = new GameObject("GamePrefabs");
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        var shader = new Shader { name = "Custom/Piece" };
        // Every item gets a ZNetView and an ItemDrop whose shared data carries its name, type and
        // stack size. With model set it also gets an attach child holding a 0.1 by 0.1 by 0.8
        // cube, long along Z, with a material on the Custom/Piece shader.
        GameObject Item(string name, ItemDrop.ItemData.ItemType type, int stack, bool model)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_maxStackSize = stack };
            go.AddComponent<ZNetView>();
            if (model)
            {
                var attach = new GameObject("attach");
                attach.transform.SetParent(go.transform, false);
                var mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
                mesh.transform.SetParent(attach.transform, false);
                mesh.transform.localScale = new Vector3(0.1f, 0.1f, 0.8f);
                mesh.GetComponent<Renderer>().sharedMaterial = new Material(shader);
            }
            return go;
        }
        Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, true).GetComponent<ItemDrop>().m_itemData.m_shared.m_animationState =
            ItemDrop.ItemData.AnimationState.OneHanded;
        var bow = Item("CrossbowArbalest", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, true);
        bow.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_requiresReload = true;
        foreach (var m in new[] { "Iron", "FineWood", "LeatherScraps", "Resin", "Bronze", "SurtlingCore", "Copper", "Coal", "Tin" })
            Item(m, ItemDrop.ItemData.ItemType.Material, 50, false);

        var forge = new GameObject("forge");
        forge.transform.SetParent(root.transform, false);
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_CrossbowArbalest";
        recipe.m_item = bow.GetComponent<ItemDrop>();
        recipe.m_craftingStation = forge.AddComponent<CraftingStation>();
        // Prefab finds Iron by name under the root, so this must come after the materials are
        // made; before that, Find gives null and reading gameObject throws.
        recipe.m_resources = new[] { new Piece.Requirement { m_resItem = Prefab("Iron").GetComponent<ItemDrop>(), m_amount = 20 } };
        // Filled once here; each world copies the list into its ObjectDB.
        Recipes.Add(recipe);

        var fx = new GameObject("fx_siegebomb_explosion");
        fx.transform.SetParent(root.transform, false);
        fx.AddComponent<Light>().range = 20f;
    }

    private static readonly List<Recipe> Recipes = new();

    private void Build()
    {
        Engine.NewScene();
        MessageHud.instance.m_shown.Clear();
        ZInput.SetHeld(new KeyCode[0]);
        ZInput.SetHeld(new KeyCode[0]);

        // Only children with an ItemDrop count as items, which leaves out the forge and the
        // explosion effect.
        var items = new List<GameObject>();
        foreach (Transform t in _assets.transform)
            if (t.GetComponent<ItemDrop>()) items.Add(t.gameObject);
        // ObjectDB and ZNetScene each get a list of their own, so adding to one, or to a world's
        // recipes, changes neither the other nor the static Recipes.
        Db = Wake<ObjectDB>("_GameMain", db => { db.m_items = items; db.m_recipes = new List<Recipe>(Recipes); });
        Scene = Wake<ZNetScene>("_NetScene", s =>
        {
            s.m_prefabs = new List<GameObject>(items);
            s.m_prefabs.Add(Prefab("fx_siegebomb_explosion"));
        });
        Net = Wake<ZNet>("_ZNet", null);
        Console = Wake<Console>("Console", null);
        // Water level 0 matches the ground below: the land's top is at y 1 (-4 plus half of 10)
        // and the seabed's at y -8.
        Wake<ZoneSystem>("_ZoneSystem", z => z.m_waterLevel = 0f);
        Camera = Wake<GameCamera>("GameCamera", c =>
        {
            c.gameObject.AddComponent<UnityEngine.Camera>();
            var sky = new GameObject("SkyCamera");
            sky.transform.SetParent(c.transform, false);
            c.m_skyCamera = sky.AddComponent<UnityEngine.Camera>();
        });

        // Land one metre above the water up to the shore, then seabed well below it.
        Ground("Terrain", new Vector3(0f, -4f, ShoreZ - 100f), new Vector3(200f, 10f, 200f));
        Ground("Seabed", new Vector3(0f, -13f, ShoreZ + 200f), new Vector3(200f, 10f, 400f));

        // At y 1 the player stands on the land's top face at z 0, 60 metres from the shore.
        Player = MakePlayer("Player", Vector3.up);
        // Only this player is the local one; players made by Spawn are not.
        Player.m_localPlayer = Player;
    }

    /// <summary>
    /// The component is added while its object is inactive, so Awake waits until SetActive(true)
    /// and sees the fields that setup filled in. Setup may be null.
    /// </summary>
    private static T Wake<T>(string name, System.Action<T> setup) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var c = go.AddComponent<T>();
        setup?.Invoke(c);
        go.SetActive(true);
        return c;
    }

    private static void Ground(string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("terrain") };
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>A player with a rough human skeleton, standing at pos and facing +Z.</summary>
    private static Player MakePlayer(string name, Vector3 pos)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
        // Built inactive so that the collider, skeleton, VisEquipment and Player wake together at
        // the end, with the eye, health and right hand already set.
        go.SetActive(false);
        go.transform.position = pos;
        var col = go.AddComponent<BoxCollider>();
        // The 1.8 m box spans y 0 to 1.8 above pos, so pos is the feet.
        col.center = new Vector3(0f, 0.9f, 0f);
        col.size = new Vector3(0.6f, 1.8f, 0.6f);
        Transform Bone(string bone, Transform parent, float x, float y, float z)
        {
            var t = new GameObject(bone).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(x, y, z);
            return t;
        }
        // The skeleton hangs under an animator that holds it in its pose, the eye beside it.
        var visual = Bone("Visual", go.transform, 0f, 0f, 0f);
        visual.gameObject.AddComponent<Animator>();
        var hips = Bone("Hips", visual, 0f, 1f, 0f);
        var chest = Bone("Spine2", Bone("Spine1", Bone("Spine", hips, 0f, 0.1f, 0f), 0f, 0.12f, 0f), 0f, 0.12f, 0f);
        Transform right = null;
        foreach (var side in new[] { -1f, 1f })
        {
            var s = side < 0 ? "Left" : "Right";
            // Side mirrors x for the left arm. The right hand ends at (0.19, 0.78, 0.06) from the
            // feet: the chest sits at y 1.34, then the arm runs down through 1.42, 1.09 and 0.78.
            var hand = Bone(s + "Hand", Bone(s + "ForeArm", Bone(s + "Arm", chest, 0.17f * side, 0.08f, 0f), 0.02f * side, -0.33f, 0.02f), 0f, -0.31f, 0.04f);
            Bone(s + "HandMiddle1", hand, 0f, -0.09f, 0.01f);
            if (side > 0) right = hand;
        }
        go.AddComponent<ZNetView>();
        go.AddComponent<VisEquipment>().m_rightHand = right;
        var p = go.AddComponent<Player>();
        // The eye hangs from the root at 1.6 m, not from the animated skeleton.
        p.m_eye = Bone("Eye", go.transform, 0f, 1.6f, 0f);
        p.m_health = 100f;
        go.SetActive(true);
        return p;
    }

    /// <summary>
    /// A target with health, metres ahead of the player: a creature, a tree, a rock, or another
    /// peer's player (PvP off), that peer then being connected and owning the player's ZDO.
    /// </summary>
    public Component Spawn(string kind, float ahead)
    {
        // For example, the player at (0, 1, 0) facing +Z with ahead 5 gives (0, 1, 5), on the
        // land's top face.
        var at = Player.transform.position + Player.transform.forward * ahead;
        Component target;
        if (kind == "player")
        {
            var peer = _nextPeer++;
            // Connected, so routed calls addressed to this uid or to everyone are kept for it.
            Net.Connect(peer);
            var p = MakePlayer("Player" + peer, at);
            // The ZNetView woke with the local uid as owner; this hands the ZDO to the peer.
            p.GetComponent<ZNetView>().GetZDO().SetOwner(peer);
            p.transform.rotation = Quaternion.LookRotation(-Player.transform.forward);
            target = p;
        }
        else
        {
            // A tree goes on the Default layer, as does any unknown kind until it is destroyed
            // below.
            var layer = kind == "creature" ? "character" : kind == "rock" ? "static_solid" : "Default";
            var go = new GameObject(kind) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = at;
            var col = go.AddComponent<BoxCollider>();
            // The boxes are 1 by 2 by 1 for a creature, 0.6 by 8 by 0.6 for a tree and 2 by 1.6 by
            // 2 for a rock. The center then lifts each box so that its bottom rests at the spawn
            // point.
            col.size = kind == "creature" ? new Vector3(1f, 2f, 1f) : kind == "tree" ? new Vector3(0.6f, 8f, 0.6f) : new Vector3(2f, 1.6f, 2f);
            col.center = new Vector3(0f, col.size.y / 2f, 0f);
            if (kind == "creature")
            {
                var c = go.AddComponent<Character>();
                c.m_health = 1000f;
                target = c;
            }
            else if (kind == "tree" || kind == "rock")
            {
                var d = go.AddComponent<Destructible>();
                d.m_destructibleType = kind == "tree" ? DestructibleType.Tree : DestructibleType.Default;
                d.m_health = 500f;
                target = d;
            }
            else
            {
                // An unknown kind leaves nothing in the scene, returns null and is not added to
                // Targets.
                Object.DestroyImmediate(go);
                return null;
            }
        }
        Targets.Add((kind, target));
        return target;
    }

    /// <summary>
    /// Anything not a Character is cast to Destructible, so another type throws
    /// InvalidCastException, and null throws NullReferenceException.
    /// </summary>
    public static float Health(Component target) => target is Character c ? c.GetHealth() : ((Destructible)target).m_health;
}

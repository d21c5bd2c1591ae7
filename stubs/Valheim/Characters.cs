// A plain stand-in for the game: characters, players and what they carry, hit and see. Patched
// methods are kept from inlining so the plugin's patches always run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        /// <summary>What a character takes: every kind but the tool damages chop and pickaxe.</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce, m_staggerMultiplier = 1f;
    public bool m_ranged, m_blockable, m_dodgeable, m_ignorePVP;
    public int m_toolTier;
    public Skills.SkillType m_skill;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
}

public class Skills
{
    public enum SkillType { None, Swords, Clubs, Bows, Crossbows }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    /// <summary>
    /// The factor is added straight onto the level here, while the game raises a skill through an
    /// accumulator that levels it up step by step.
    /// </summary>
    public void RaiseSkill(SkillType skill, float factor) => m_levels[skill] = GetSkillLevel(skill) + factor;
    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out var v) ? v : 0f;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static readonly MessageHud instance = new MessageHud();

    /// <summary>Messages shown and not yet read off the screen by the host.</summary>
    public readonly List<string> m_shown = new List<string>();

    public void ShowMessage(MessageType type, string text) => m_shown.Add(text);
}

public class Character : MonoBehaviour, IDestructible
{
    public Transform m_eye;
    public float m_health = 100f;
    public float m_swimDepth = 1.4f;
    public Vector3 m_currentVel;
    protected bool m_crouchToggled;

    protected virtual void Awake()
    {
        if (!m_eye) m_eye = transform;
    }

    public float GetHealth() => m_health;
    public bool IsDead() => m_health <= 0f;
    public virtual bool IsPlayer() => false;
    public virtual bool IsPVPEnabled() => false;
    public bool IsSwimming() => ZoneSystem.instance && transform.position.y < ZoneSystem.instance.m_waterLevel - m_swimDepth;
    public bool IsCrouching() => m_crouchToggled;
    public Vector3 GetVelocity() => m_currentVel;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual void Message(MessageHud.MessageType type, string msg) { }

    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        var attacker = hit.GetAttacker();
        // A player is hurt by another player only while their PvP is on, unless the hit ignores PvP.
        if (IsPlayer() && attacker && attacker != this && attacker.IsPlayer() && !IsPVPEnabled() && !hit.m_ignorePVP) return;
        // The total is taken off directly here, with no resistances, armour, blocking or network
        // call as in the game.
        m_health = Mathf.Max(0f, m_health - hit.m_damage.GetTotalDamage());
    }
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_rightItem;
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    protected bool m_blocking;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public bool InAttack() => m_currentAttack != null;
    public bool IsBlocking() => m_blocking;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var shared = m_rightItem?.m_shared;
        m_currentAttack = (secondaryAttack ? shared?.m_secondaryAttack : shared?.m_attack) ?? new Attack();
        return true;
    }

    public bool EquipItem(ItemDrop.ItemData item)
    {
        var type = item.m_shared.m_itemType;
        // Only hand weapons and bows can be equipped here; other kinds the game equips, such as
        // shields or armour, give false.
        if (type != ItemDrop.ItemData.ItemType.OneHandedWeapon && type != ItemDrop.ItemData.ItemType.TwoHandedWeapon
            && type != ItemDrop.ItemData.ItemType.Bow) return false;
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        if (m_visEquipment) m_visEquipment.SetRightItem(item.m_dropPrefab ? item.m_dropPrefab.name : "");
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || item != m_rightItem) return;
        item.m_equipped = false;
        m_rightItem = null;
        if (m_visEquipment) m_visEquipment.SetRightItem("");
    }

    /// <summary>Puts the hand items away; false when nothing was in hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HideHandItems()
    {
        if (m_rightItem == null) return false;
        UnequipItem(m_rightItem);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Quaternion m_lookYaw = Quaternion.identity;
    /// <summary>Degrees, positive looking down.</summary>
    public float m_lookPitch;
    public bool m_pvp;
    private readonly Skills m_skills = new Skills();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_lookYaw = transform.rotation;
    }

    private void OnDestroy() => s_players.Remove(this);

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public override bool IsPVPEnabled() => m_pvp;
    /// <summary>
    /// These three are fixed at false here: build mode, sleep and cutscenes never happen, though
    /// the game reports them.
    /// </summary>
    public bool InPlaceMode() => false;
    public bool IsSleeping() => false;
    public bool InCutscene() => false;
    public Skills GetSkills() => m_skills;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public override void Message(MessageHud.MessageType type, string msg)
    {
        if (this == m_localPlayer) MessageHud.instance.ShowMessage(type, msg);
    }

    public void FaceLookDirection() => transform.rotation = m_lookYaw;

    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // Movement, jump, run, auto-run and dodge are ignored here; only crouch, block and the
        // attacks take effect.
        m_crouchToggled = crouch;
        m_blocking = block || blockHold;
        if (attack || attackHold) StartAttack(null, false);
        else if (secondaryAttack || secondaryAttackHold) StartAttack(null, true);
        else m_currentAttack = null;
    }

    // The game's player controller: the local player's input becomes its controls each frame.
    private void Update()
    {
        if (this != m_localPlayer) return;
        SetControls(Vector3.zero, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), false, false,
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), false, ZInput.GetButton("Crouch"), false, false, false);
        if (ZInput.GetButtonDown("Hide")) HideHandItems();
        m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
    }
}

/// <summary>What a character shows in its hands: a copy of the item's "attach" child in the hand bone.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
#pragma warning disable CS0169 // the left hand is read by the plugin and stays empty here
    private int m_currentRightItemHash, m_currentLeftItemHash;
    private GameObject m_rightItemInstance, m_leftItemInstance;
#pragma warning restore CS0169

    public void SetRightItem(string name)
    {
        int hash = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        if (hash == m_currentRightItemHash) return;
        if (m_rightItemInstance) Destroy(m_rightItemInstance);
        m_rightItemInstance = null;
        m_currentRightItemHash = hash;
        var prefab = hash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        var attach = prefab ? prefab.transform.Find("attach") : null;
        if (attach) m_rightItemInstance = Instantiate(attach.gameObject, m_rightHand ? m_rightHand : transform, false);
    }
}

public enum DestructibleType { Default = 1, Tree = 2 }

/// <summary>A tree or a rock: trees take chop damage, the rest pickaxe damage.</summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        // m_toolTier is ignored here, while the game's destructibles take no damage from tools
        // below their minimum tier.
        var dmg = m_destructibleType == DestructibleType.Tree ? hit.m_damage.m_chop : hit.m_damage.m_pickaxe;
        m_health = Mathf.Max(0f, m_health - dmg);
    }
}

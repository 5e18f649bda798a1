// Stand-in for the game's characters (not the game's code): health kept in the character's ZDO, the
// damage path Damage -> RPC_Damage -> status effects and ApplyDamage, status effects with their ticks,
// skills, the player and its controller, ObjectDB and the zone system's location icons.
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, PlayerHit, Poisoned, Burning }
    public enum DamageModifier { Normal, Resistant, Weak, Immune }

    public struct DamageModifiers
    {
        public DamageModifier m_poison;
    }

    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_spirit, m_poison;

        public float GetTotalDamage() => m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_spirit + m_poison;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_spirit *= multiplier; m_poison *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public ZDOID m_attacker;
    public HitType m_hitType;
    public bool m_ranged;
    public Skills.SkillType m_skill;

    public HitData Clone() => (HitData)MemberwiseClone();
    public bool HaveAttacker() => !m_attacker.IsNone();
    public Character GetAttacker() => Character.GetAllCharacters().Find(character => character.GetZDOID() == m_attacker);

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = modifiers.m_poison;
        // Only the poison part of the hit is weighed here. In the game the modifiers cover every
        // damage type.
        m_damage.m_poison *= modifiers.m_poison == DamageModifier.Immune ? 0f :
            modifiers.m_poison == DamageModifier.Resistant ? .5f : modifiers.m_poison == DamageModifier.Weak ? 1.5f : 1f;
    }

    /// <summary>Armour takes its value off a hit twice its size or more, and halves smaller hits by proportion.</summary>
    public void ApplyArmor(float armor)
    {
        float total = m_damage.GetTotalDamage();
        if (total <= 0f || armor <= 0f) return;
        float left = armor < total / 2f ? total - armor : total * total / (armor * 4f);
        m_damage.Modify(left / total);
    }
}

public class Skills
{
    public enum SkillType { None, Swords, Bows, Crossbows, ElementalMagic, Run, Sneak, Jump, Swim }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    /// <summary>Each use raises the level by its factor, up to 100.</summary>
    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        m_levels.TryGetValue(skill, out float level);
        // The factor is added straight onto the level. The game's skills instead gather experience
        // towards each next level.
        m_levels[skill] = Mathf.Min(100f, level + factor);
    }

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;
}

public class StatusEffect : ScriptableObject
{
    public string m_name;
    public string m_tooltip;
    public Sprite m_icon;
    /// <summary>Seconds the effect lasts; 0 lasts until removed.</summary>
    public float m_ttl;
    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;
    public void ResetTime() => m_time = 0f;
    public float GetRemainingTime() => m_ttl - m_time;

    /// <summary>One damage-over-time tick: the hit carries no attacker.</summary>
    protected void Hit(HitData.HitType type, float poison, float fire, float spirit)
    {
        HitData hit = new HitData { m_hitType = type, m_point = m_character.GetCenterPoint() };
        hit.m_damage.m_poison = poison;
        hit.m_damage.m_fire = fire;
        hit.m_damage.m_spirit = spirit;
        m_character.ApplyDamage(hit, true, false);
    }
}

public class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;
    private float m_damageLeft, m_damagePerHit, m_timer;

    /// <summary>A dose at least as strong as what is left replaces it and restarts the effect.</summary>
    public void AddDamage(float damage)
    {
        if (damage < m_damageLeft) return;
        m_damageLeft = damage;
        m_damagePerHit = damage / Mathf.Max(1f, m_ttl / m_damageInterval);
        ResetTime();
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_damageLeft <= 0f) return;
        m_timer = 0f;
        float damage = Mathf.Min(m_damagePerHit, m_damageLeft);
        m_damageLeft -= damage;
        Hit(HitData.HitType.Poisoned, damage, 0f, 0f);
    }
}

public class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    private float m_fireLeft, m_spiritLeft, m_timer;

    public bool AddFireDamage(float damage) => Add(ref m_fireLeft, damage);
    public bool AddSpiritDamage(float damage) => Add(ref m_spiritLeft, damage);

    private bool Add(ref float left, float damage)
    {
        if (damage <= 0f) return false;
        left = Mathf.Max(left, damage);
        ResetTime();
        return true;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_fireLeft + m_spiritLeft <= 0f) return;
        m_timer = 0f;
        float ticks = Mathf.Max(1f, (m_ttl - m_time) / m_damageInterval + 1f);
        float fire = m_fireLeft / ticks, spirit = m_spiritLeft / ticks;
        m_fireLeft -= fire;
        m_spiritLeft -= spirit;
        Hit(HitData.HitType.Burning, 0f, fire, spirit);
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    /// <summary>Adds a copy of ObjectDB's effect, or restarts the one the character has when resetTime is set.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (effect != null)
        {
            if (resetTime) effect.ResetTime();
            return effect;
        }
        StatusEffect template = ObjectDB.instance?.GetStatusEffect(nameHash);
        if (template == null) return null;
        effect = template.Clone();
        effect.Setup(m_character);
        m_statusEffects.Add(effect);
        return effect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(effect => effect.NameHash() == nameHash) > 0;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(effect => effect.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_statusEffects.Remove(effect);
        }
    }

    // The stand-in world's own effects change none of these; the game's callers pass their values in.
    public void ApplyStatusEffectSpeedMods(ref float speed) { }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true) { }
    public void ModifyHealthRegen(ref float regenMultiplier) { }
    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public float m_jumpForce = 8f;
    public Vector3 m_velocity;
    public HitData.DamageModifiers m_damageModifiers;
    protected ZNetView m_nview;
    protected SEMan m_seman;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        s_characters.Add(this);
    }

    private void OnDestroy() => s_characters.Remove(this);

    /// <summary>The owner keeps the ZDO's position and runs the status effects.</summary>
    private void Update()
    {
        if (!IsOwner()) return;
        m_nview.GetZDO().SetPosition(transform.position);
        m_seman.Update(Time.deltaTime);
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().IsOwner();
    public float GetMaxHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 100f);
    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, health);
    public bool IsDead() => GetHealth() <= 0f;
    public SEMan GetSEMan() => m_seman;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public HitData.DamageModifiers GetDamageModifiers(object weakspot = null) => m_damageModifiers;
    public virtual float GetBodyArmor() => 0f;

    public void Heal(float hp, bool showText = true)
    {
        // showText is ignored and nothing is drawn. The game shows the healed amount as floating
        // text.
        if (IsOwner() && !IsDead()) SetHealth(Mathf.Min(GetMaxHealth(), GetHealth() + hp));
    }

    /// <summary>
    /// Only the upward speed is set. The game's Jump also checks ground contact and stamina first.
    /// </summary>
    public void Jump() => m_velocity.y = m_jumpForce;

    /// <summary>The stand-in world is one machine, so only characters it owns take hits.</summary>
    public void Damage(HitData hit)
    {
        if (IsOwner()) RPC_Damage(ZNet.GetUID(), hit);
    }

    /// <summary>Poison and fire become status effects that hurt over time; the rest lands at once.</summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!IsOwner() || IsDead()) return;
        if (hit.m_damage.m_poison > 0f)
            (m_seman.AddStatusEffect("Poison".GetStableHashCode(), true) as SE_Poison)?.AddDamage(hit.m_damage.m_poison);
        if (hit.m_damage.m_fire > 0f)
            (m_seman.AddStatusEffect("Burning".GetStableHashCode(), true) as SE_Burning)?.AddFireDamage(hit.m_damage.m_fire);
        if (hit.m_damage.m_spirit > 0f)
            (m_seman.AddStatusEffect("Burning".GetStableHashCode(), true) as SE_Burning)?.AddSpiritDamage(hit.m_damage.m_spirit);
        // No resistance or body armour is applied before the direct part lands. The game's
        // RPC_Damage weighs both first.
        HitData direct = hit.Clone();
        direct.m_damage.m_poison = direct.m_damage.m_fire = direct.m_damage.m_spirit = 0f;
        ApplyDamage(direct, true, true);
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (!IsOwner() || IsDead()) return;
        SetHealth(GetHealth() - hit.m_damage.GetTotalDamage());
        // The flags and the modifier are ignored, and a death is only written to standard output.
        // The game shows damage text, plays hit effects and runs its own death handling.
        if (IsDead()) System.Console.WriteLine(m_name + " died");
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_pvp;
    public bool m_intro;
    public bool m_inCutscene;
    public Vector2 m_look;
    public float m_queuedAttackTimer, m_queuedSecondAttackTimer;
    private readonly Skills m_skills = new Skills();

    public Skills GetSkills() => m_skills;
    public bool IsPVPEnabled() => m_pvp;
    public bool InIntro() => m_intro;
    public bool InCutscene() => m_inCutscene;
    public string GetHoverName() => m_name;
    public float GetRunSpeedFactor() => 1f + m_skills.GetSkillLevel(Skills.SkillType.Run) / 400f;
    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance?.ShowMessage(type, msg);
    /// <summary>
    /// spawnValid is ignored, and the spawn is only written to standard output.
    /// </summary>
    public void OnSpawned(bool spawnValid) => System.Console.WriteLine(m_name + " spawned at " + transform.position);
    public bool TakeInput() => !IsDead() && !Console.IsVisible();
    public void SetMouseLook(Vector2 mouseLook) => m_look = new Vector2(m_look.x + mouseLook.x, m_look.y + mouseLook.y);

    /// <summary>Queued attacks count down until they fire.</summary>
    public void PlayerAttackInput(float dt)
    {
        m_queuedAttackTimer -= dt;
        m_queuedSecondAttackTimer -= dt;
    }
}

public class PlayerController : MonoBehaviour
{
    public Player m_character;
    public bool TakeInput() => m_character != null && m_character.TakeInput();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private void Awake() => instance = this;
    /// <summary>
    /// Only the status effect list is copied. The game's CopyOtherDB also copies its items and
    /// recipes.
    /// </summary>
    public void CopyOtherDB(ObjectDB other) => m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(effect => effect != null && effect.NameHash() == nameHash);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public float m_worldLevelEnemyBaseAC = 3f;
    private void Awake() => instance = this;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly Dictionary<string, Vector3> m_locationIcons = new Dictionary<string, Vector3>();
    private void Awake() => instance = this;
    public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIcons.TryGetValue(name, out pos);
}

/*
 * Creates two status effects per team in ObjectDB, a passive one with no time limit and a timed
 * ability one, and writes their tooltips, which name the configured ability key. Register adds
 * whichever are missing and calls Describe, which picks tooltip text by matching the effect's
 * name. RefreshKeyDescriptions runs Describe again after the key changes. Ensure, Ability and
 * ClearAbility address the same effects by the stable hash of the names that Register gives them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NorriRio
{
    /// <summary>
    /// The status effects that show a team: one passive effect per team, lasting while the player is
    /// in it, and one timed effect per team while its ability runs. Plugin applies the bonuses; these
    /// effects name them.
    /// </summary>
    internal static class TeamEffects
    {
        /// <summary>
        /// Indexed by team value minus one, so Slimes uses Plugin's cloud duration, Wolves 12 s and
        /// Draugr 10 s.
        /// </summary>
        private static readonly float[] AbilitySeconds = { Plugin.CloudDurationSeconds, 12f, 10f };

        /// <summary>
        /// Passive tooltip text in Teams.All order. Describe reads it with the same team-minus-one
        /// index.
        /// </summary>
        private static readonly string[] Passives =
        {
            "Иммунитет к яду и отравлению.\nПрыжок выше примерно на 15%.\nПлавание тратит на 25% меньше выносливости, бег — на 10% больше.\n" +
            "Навыки прыжков и плавания растут в 1,3 раза быстрее.\n8% ударов в ближнем бою добавляют 8 урона ядом.",
            "Иммунитет к холоду.\nСкорость бега +10%, бег тратит на 15% меньше выносливости.\nНавыки бега и скрытности растут в 1,3 раза быстрее.\n" +
            "Луки и арбалеты наносят 85% урона; по целям со здоровьем ниже 30% урон ×1,1.",
            "Иммунитет к намоканию.\nФизический урон по тебе ×0,95.\nРегенерация здоровья ×0,8.\n" +
            "Навык луков +10 (до 100) и растёт в 1,3 раза быстрее.\nУбийство восстанавливает 10 здоровья."
        };

        /// <summary>
        /// Ability tooltip text in the same order. Describe adds it after the line naming the key.
        /// </summary>
        private static readonly string[] Abilities =
        {
            "ядовитое облако на 10 с: каждую секунду урон ядом всем не-слизням в 5 м (игрокам — только с PvP).",
            "скорость +15% на 12 с тебе и волкам в 20 м.",
            "защита на 10 с: получаемый урон ещё ×0,8."
        };

        /// <summary>
        /// Team.Wolves gives "PTR_Team_Wolves". Register's duplicate check and the hashes in Ensure
        /// both depend on this exact string.
        /// </summary>
        private static string PassiveName(Team team) => "PTR_Team_" + team;

        private static string AbilityName(Team team) => "PTR_Ability_" + team;

        /// <summary>
        /// Runs on ObjectDB's Awake and again on CopyOtherDB, so an effect already there is not added
        /// twice.
        /// </summary>
        internal static void Register(ObjectDB db)
        {
            // Two passes per team, 0 for the passive effect and 1 for the ability, which makes six
            // effects in all.
            foreach (Team team in Teams.All)
                for (int ability = 0; ability < 2; ability++)
                {
                    string name = ability == 1 ? AbilityName(team) : PassiveName(team);
                    // Matching by name is what keeps a second run, after CopyOtherDB, from adding
                    // a duplicate.
                    if (db.m_StatusEffects.Any(effect => effect != null && effect.name == name)) continue;
                    StatusEffect effect = ScriptableObject.CreateInstance<StatusEffect>();
                    effect.name = name;
                    effect.m_name = Plugin.TeamName(team);
                    // Without a Plugin instance the icon stays null.
                    effect.m_icon = Plugin.Instance?.TeamIcon(team);
                    // A ttl of 0 is used for the passive effect. For Wolves, index 1 gives 12 s.
                    effect.m_ttl = ability == 1 ? AbilitySeconds[(int)team - 1] : 0f;
                    Describe(effect);
                    db.m_StatusEffects.Add(effect);
                }
        }

        /// <summary>
        /// Names the key now set, in the registered effects and in the copies the local player has.
        /// </summary>
        internal static void RefreshKeyDescriptions()
        {
            // Without an ObjectDB this starts from an empty list, so only the local player's
            // copies are updated.
            IEnumerable<StatusEffect> effects = ObjectDB.instance != null ? ObjectDB.instance.m_StatusEffects : Enumerable.Empty<StatusEffect>();
            if (Player.m_localPlayer != null)
                effects = effects.Concat(Player.m_localPlayer.GetSEMan().GetStatusEffects());
            foreach (StatusEffect effect in effects)
                if (effect != null) Describe(effect);
        }

        private static void Describe(StatusEffect effect)
        {
            // A missing config entry is treated like an unset key.
            KeyCode key = Plugin.AbilityKey == null ? KeyCode.None : Plugin.AbilityKey.Value;
            string ability = "Способность (" + (key == KeyCode.None ? "клавиша не задана" : key.ToString()) + ", перезарядка 20 мин): ";
            foreach (Team team in Teams.All)
            {
                int index = (int)team - 1;
                // The passive tooltip also carries the ability line. Effects whose names match no
                // team keep their tooltip.
                if (effect.name == PassiveName(team)) effect.m_tooltip = Passives[index] + "\n" + ability + Abilities[index];
                else if (effect.name == AbilityName(team)) effect.m_tooltip = ability + Abilities[index];
            }
        }

        /// <summary>
        /// Leaves the player with its team's passive effect only; Team.None removes them all.
        /// </summary>
        internal static void Ensure(Player player, Team team)
        {
            SEMan effects = player?.GetSEMan();
            if (effects == null) return;
            foreach (Team other in Teams.All)
                if (other != team) effects.RemoveStatusEffect(PassiveName(other).GetStableHashCode(), true);
            // The check stops the passive from being added again when the player already has it.
            if (team != Team.None && !effects.HaveStatusEffect(PassiveName(team).GetStableHashCode()))
                effects.AddStatusEffect(PassiveName(team).GetStableHashCode());
        }

        internal static void Ability(Player player, Team team)
        {
            // Team.None has no ability effect, so the call does nothing.
            if (team != Team.None) player.GetSEMan()?.AddStatusEffect(AbilityName(team).GetStableHashCode(), true);
        }

        internal static void ClearAbility(Player player, Team team)
        {
            // Team.None does nothing here as well. For other teams, the effect is removed by the
            // hash of the same name Ability used.
            if (team != Team.None) player.GetSEMan()?.RemoveStatusEffect(AbilityName(team).GetStableHashCode(), true);
        }
    }
}

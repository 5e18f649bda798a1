/*
 * Runs each of the plug-in's features end to end in the simulated game. Each test calls Start
 * first, optionally seeding the roster with rows built by Row. It then drives play through Host:
 * Wait advances time, Press, Click and Type act as the player, and Join and Leave add or remove
 * peers. It checks the local player, the plug-in's state, the files it writes and the RPCs that
 * peers captured with Record receive.
 */
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using NorriRio;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>One test per job of the plug-in, through the game as it loads and calls the plug-in.</summary>
    public sealed class JobTests : TestBase
    {
        [Fact]
        public void LoadBindsSettingsAndInstallsEveryHook()
        {
            Start();
            string log = Log.ToString();
            Assert.Contains("Teams Roulette 0.3.14 loaded", log);
            // Each of these is a message the plug-in logs when a hook or a file fails, so a failed
            // install fails here instead of passing quietly.
            Assert.DoesNotContain("Hook not found", log);
            Assert.DoesNotContain("Hook failed", log);
            Assert.DoesNotContain("could not be read", log);
            // Counts every method patched through Harmony, so adding or dropping a patch means
            // changing 35.
            Assert.Equal(35, Harmony.GetAllPatchedMethods().Count());
            // The file exists because loading bound every entry, and it holds the defaults:
            // BackQuote for the ability key and 5 cloud damage per second.
            string settings = File.ReadAllText(Path.Combine(Config, "com.pelrelor.norririo.cfg"));
            Assert.Contains("AbilityKey = BackQuote", settings);
            Assert.Contains("PoisonCloudDamagePerSecond = 5", settings);
            Assert.True(Terminal.commands.ContainsKey("team"));
        }

        [Fact]
        public void FirstSpawnAtTheTempleRollsAStoredTeamAndHoldsInputMeanwhile()
        {
            Start();
            // 1.5 s is long enough for the spawn check to open the wheel at the temple.
            Host.Wait(1.5f);
            Assert.True(Plugin.IsSpinning);
            // A queued attack, attack input and mouse look are set first, so the asserts below
            // show the open wheel clearing or blocking each of them.
            Local.m_queuedAttackTimer = 1f;
            Local.PlayerAttackInput(.1f);
            Local.SetMouseLook(new Vector2(5f, 5f));
            Assert.False(Local.TakeInput());
            Assert.False(Local.GetComponent<PlayerController>().TakeInput());
            Assert.Equal(0f, Local.m_queuedAttackTimer);
            Assert.Equal(Vector2.zero, Local.m_look);
            Assert.True(Cursor.visible);

            // Click returns whether a button with that label was found, and this one spins. The
            // result lands within the 7 s wait, is written to the roster and gives input back with
            // a locked cursor.
            Assert.True(Host.Click("Крутить"));
            Host.Wait(7f);
            Team team = Plugin.LocalTeam;
            Assert.NotEqual(Team.None, team);
            Assert.False(Plugin.IsSpinning);
            Assert.Equal(Row(HostAccount, team), File.ReadAllText(RosterPath));
            Assert.True(Local.TakeInput());
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void RosterSyncRestoresTeamsAndTellsEveryPeer()
        {
            // Both accounts already have rows, so no roll is needed: the host starts as Draugr and
            // Bjorn's stored Wolves must come back to him.
            Start(Row(HostAccount, Team.Draugr) + Row(BjornAccount, Team.Wolves));
            Assert.Equal(Team.Draugr, Plugin.LocalTeam);
            ZRpc bjorn = Host.Join("Bjorn", BjornAccount);
            var ann = Record(Host.Join("Ann"));
            var answers = Record(bjorn);
            // The argument is a cooldown end in Unix seconds, and 0 sets none.
            bjorn.Invoke("PTR_TeamReport_4", 0L);
            // One report earns Bjorn his own stored team for character (3001, 1), the host's team,
            // and a broadcast of his team to Ann.
            Assert.Contains(answers, call => call.Method == "PTR_RosterResult_4" && (ZDOID)call.Args[0] == new ZDOID(3001L, 1u) &&
                (int)call.Args[1] == (int)Team.Wolves && !(bool)call.Args[2]);
            Assert.Contains(answers, call => call.Method == "PTR_TeamUpdate_3" && (long)call.Args[0] == GameHost.HostUid && (int)call.Args[1] == (int)Team.Draugr);
            Assert.Contains(ann, call => call.Method == "PTR_TeamUpdate_3" && (long)call.Args[0] == 3001L && (int)call.Args[1] == (int)Team.Wolves);

            Host.Leave("Bjorn");
            // Leaving sends the others a last update for uid 3001 with team value 0.
            Assert.Equal(("PTR_TeamUpdate_3", 3001L, 0), (ann.Last().Method, (long)ann.Last().Args[0], (int)ann.Last().Args[1]));
        }

        [Fact]
        public void SlimesPassives()
        {
            Start(Row(HostAccount, Team.Slimes));
            Assert.True(HasEffect("PTR_Team_Slimes"));
            float force = Local.m_jumpForce;
            Local.Jump();
            // Velocity is force × √1.15, so jump height, which grows with velocity squared, rises
            // 15%. m_jumpForce is back to its old value afterwards, so the boost never compounds.
            Assert.Equal(force * Mathf.Sqrt(1.15f), Local.m_velocity.y, 3);
            Assert.Equal(force, Local.m_jumpForce);
            float swim = 10f;
            Local.GetSEMan().ModifySwimStaminaUsage(10f, ref swim);
            // Swim stamina use drops 25%: 10 becomes 7.5.
            Assert.Equal(7.5f, swim, 3);
            Local.GetSkills().RaiseSkill(Skills.SkillType.Jump);
            Assert.Equal(1.3f, Local.GetSkills().GetSkillLevel(Skills.SkillType.Jump), 3);

            // After a 20 poison hit and 2 s, health is still 100 with no Poison effect, so Slimes
            // take no poison.
            Local.Damage(Hit(ZDOID.None, poison: 20f));
            Host.Wait(2f);
            Assert.Equal(100f, Local.GetHealth());
            Assert.False(HasEffect("Poison"));

            Character target = Creature(0f, 6f, 1e6f);
            // The bonus is random. Of 400 slash hits on a target too tough to die, those carrying
            // 8 poison must number 8 to 70, a 2% to 17.5% rate, which leaves room for chance.
            int poisoned = Enumerable.Range(0, 400).Count(_ =>
            {
                HitData hit = Hit(Local.GetZDOID(), slash: 1f);
                target.Damage(hit);
                return hit.m_damage.m_poison == 8f;
            });
            Assert.InRange(poisoned, 8, 70);
        }

        [Fact]
        public void WolvesPassives()
        {
            Start(Row(HostAccount, Team.Wolves));
            Assert.True(HasEffect("PTR_Team_Wolves"));
            Assert.Null(Local.GetSEMan().AddStatusEffect("Cold".GetStableHashCode()));
            // Wolves run 10% faster and spend 15% less stamina running: 10 becomes 8.5.
            Assert.Equal(1.1f, Local.GetRunSpeedFactor(), 3);
            float drain = 10f;
            Local.GetSEMan().ModifyRunStaminaDrain(10f, ref drain, Vector3.zero);
            Assert.Equal(8.5f, drain, 3);
            Local.GetSkills().RaiseSkill(Skills.SkillType.Sneak);
            Assert.Equal(1.3f, Local.GetSkills().GetSkillLevel(Skills.SkillType.Sneak), 3);

            Character target = Creature(0f, 6f);
            // Bow hits lose 15%, so 100 slash becomes 85, while other hits gain 10%, so 10 becomes
            // 11. Both changes are made on the hit object.
            HitData arrow = Hit(Local.GetZDOID(), slash: 100f, skill: Skills.SkillType.Bows);
            target.Damage(arrow);
            Assert.Equal(85f, arrow.m_damage.m_slash, 3);
            HitData blow = Hit(Local.GetZDOID(), slash: 10f);
            target.Damage(blow);
            Assert.Equal(11f, blow.m_damage.m_slash, 3);

            // replace: true swaps the passive effects, dropping the Wolves one and adding the
            // Slimes one.
            Plugin.Instance.SetLocalTeam(Team.Slimes, replace: true);
            Assert.False(HasEffect("PTR_Team_Wolves"));
            Assert.True(HasEffect("PTR_Team_Slimes"));
        }

        [Fact]
        public void DraugrPassives()
        {
            Start(Row(HostAccount, Team.Draugr));
            Assert.True(HasEffect("PTR_Team_Draugr"));
            Assert.Null(Local.GetSEMan().AddStatusEffect("Wet".GetStableHashCode()));
            Local.Damage(Hit(ZDOID.None, slash: 20f));
            // 20 slash takes 19 health, a 5% cut: 100 − 20 × 0.95 = 81.
            Assert.Equal(81f, Local.GetHealth(), 3);
            float regen = 1f;
            Local.GetSEMan().ModifyHealthRegen(ref regen);
            // Health regen is cut 20%: 1 becomes 0.8.
            Assert.Equal(.8f, regen, 3);
            Local.GetSkills().RaiseSkill(Skills.SkillType.Bows);
            // One Bows raise leaves 11.3, and 80 more stop at exactly 100, so the level never
            // passes that cap.
            Assert.Equal(11.3f, Local.GetSkills().GetSkillLevel(Skills.SkillType.Bows), 3);
            for (int i = 0; i < 80; i++) Local.GetSkills().RaiseSkill(Skills.SkillType.Bows);
            Assert.Equal(100f, Local.GetSkills().GetSkillLevel(Skills.SkillType.Bows));
        }

        [Fact]
        public void SlimesAbilityPoisonsNearbyCreaturesThenCoolsDown()
        {
            Start(Row(HostAccount, Team.Slimes));
            Character near = Creature(0f, 7f), far = Creature(0f, 13f);
            Host.Press(KeyCode.BackQuote);
            Assert.True(HasEffect("PTR_Ability_Slimes"));
            Host.Wait(2.5f);
            // Near, at 7, has lost 15 after 2.5 s, three ticks of the default 5 per second, while
            // far, at 13, is outside the cloud.
            Assert.Equal(85f, near.GetHealth());
            Assert.Equal(100f, far.GetHealth());
            Host.Press(KeyCode.BackQuote);
            // A second press during the cooldown only reports the time left. Both 20 min 0 s and
            // 19 min 59 s are accepted, because a second may pass.
            Assert.Matches("^Способность: осталось (20 мин 0|19 мин 59) сек$", MessageHud.instance.m_lastMessage);
            Host.Wait(10f);
            // By 12.5 s near has lost 50, ten ticks of 5, and the ability effect has ended.
            Assert.Equal(50f, near.GetHealth());
            Assert.False(HasEffect("PTR_Ability_Slimes"));
        }

        [Fact]
        public void DraugrKillByLaterPoisonHealsTheKiller()
        {
            Start(Row(HostAccount, Team.Draugr));
            Local.SetHealth(50f);
            Character victim = Creature(0f, 6f, 5f);
            // The 30 poison works over the following ticks, so the 5-health victim dies after the
            // hit itself. The host still gets the kill's heal of 10, going from 50 to 60.
            victim.Damage(Hit(Local.GetZDOID(), poison: 30f));
            Host.Wait(3f);
            Assert.True(victim.IsDead());
            Assert.Equal(60f, Local.GetHealth());
        }

        [Fact]
        public void MapShowsTeamColoursAndIcons()
        {
            Start(Row(HostAccount, Team.Slimes) + Row(BjornAccount, Team.Draugr));
            Host.Join("Bjorn", BjornAccount).Invoke("PTR_TeamReport_4", 0L);
            // The short wait lets the map refresh after Bjorn's report. Then the local marker
            // takes the Slimes colour, and Bjorn's pin takes the Draugr icon and name colour.
            Host.Wait(.2f);
            Assert.Equal(Plugin.TeamColor(Team.Slimes), Minimap.instance.m_smallMarker.GetComponentInChildren<Image>().color);
            Minimap.PinData pin = Minimap.instance.GetPlayerPins().Single();
            Assert.Equal("MapDraugr", pin.m_iconElement.overrideSprite.name);
            Assert.Equal(Plugin.TeamColor(Team.Draugr), pin.m_NamePinData.PinNameText.color);
        }

        [Fact]
        public void GroupMenuCreatesAGroupShownUnderTheName()
        {
            Start();
            Host.Press(KeyCode.J);
            Assert.True(Host.Click("Создать команду"));
            Host.Type("Vikings");
            Assert.True(Host.Click("OK"));
            Assert.Contains("Команда создана.", Host.Screen());
            // The group name is appended to the hover name inside size and colour tags, and the
            // file keeps the creator's account as leader.
            Assert.EndsWith("Vikings</size></color>", Local.GetHoverName());
            Assert.Contains("\"Leader\": \"" + HostAccount + "\"", File.ReadAllText(GroupsPath));
        }

        [Fact]
        public void AdminCommandAssignsATeamOnConfirm()
        {
            Start();
            Host.Join("Bjorn", BjornAccount);
            var ann = Record(Host.Join("Ann"));
            // Lowercase bjorn finds Bjorn, and the command only proposes the assignment until
            // confirm, which writes the row, tells the others and later changes his map icon.
            Host.Command("team bjorn wolves");
            Assert.Contains("назначить ВОЛКИ", Console.instance.m_chatBuffer.Last());
            Host.Command("team confirm");
            Assert.Contains(Row(BjornAccount, Team.Wolves), File.ReadAllText(RosterPath));
            Assert.Contains(ann, call => call.Method == "PTR_TeamUpdate_3" && (long)call.Args[0] == 3001L && (int)call.Args[1] == (int)Team.Wolves);
            Host.Wait(.1f);
            Assert.Equal("MapWolves", Minimap.instance.GetPlayerPins().First().m_iconElement.overrideSprite.name);
        }

        [Fact]
        public void SettingsRenameTheKeyAndTheServerSetsCloudDamage()
        {
            // A settings file written before Start keeps its value, so the cloud damage is 7
            // rather than 5.
            Directory.CreateDirectory(Config);
            File.WriteAllText(Path.Combine(Config, "com.pelrelor.norririo.cfg"), "[Balance]\nPoisonCloudDamagePerSecond = 7\n");
            Start(Row(HostAccount, Team.Slimes));
            // Changing the key at runtime rewrites both tooltips that name it.
            Plugin.AbilityKey.Value = KeyCode.F8;
            Assert.Contains("Способность (F8,", Local.GetSEMan().GetStatusEffects().Single(effect => effect.name == "PTR_Team_Slimes").m_tooltip);
            Assert.Contains("(F8,", ObjectDB.instance.GetStatusEffect("PTR_Ability_Slimes".GetStableHashCode()).m_tooltip);
            var bjorn = Record(Host.Join("Bjorn"));
            Host.Press(KeyCode.F8);
            // The fourth argument of the effect sent to peers is the host's cloud damage per
            // second.
            Assert.Equal(7f, (float)bjorn.Single(call => call.Method == "PTR_AbilityEffect_3").Args[3]);
        }
    }
}

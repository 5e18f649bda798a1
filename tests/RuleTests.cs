/*
 * Checks the rules under the jobs. Team picking and the spawn gate are called directly; the
 * server's checks on rolls, roster loading, cooldown reports, ability requests, kill reports,
 * group actions and admin commands run through the simulated host. Those checks are driven by
 * invoking the named RPCs as a joined peer, Bjorn with uid 3001 or Ann, and reading the replies
 * captured by Record. Start(server: false) runs the host as a client, reached from the server
 * through Host.Server.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using NorriRio;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public sealed class RuleTests : TestBase
    {
        /// <summary>
        /// Bjorn's character as Join creates it: his uid 3001 with id 1.
        /// </summary>
        private static readonly ZDOID BjornCharacter = new ZDOID(3001L, 1u);

        /// <summary>
        /// Bjorn stands at (3, 3) unless moved; z = 40 puts him away from the temple.
        /// </summary>
        private ZRpc JoinBjorn(float x = 3f, float z = 3f) => Host.Join("Bjorn", BjornAccount, x, z);

        [Fact]
        public void PickTeamChoosesAmongTheLeastFilled()
        {
            Team[] roster = { Team.Slimes, Team.Slimes, Team.Wolves, Team.Draugr };
            // The roster counts are Slimes 2, Wolves 1 and Draugr 1, so only Wolves and Draugr tie
            // for least. The chooser is told 2 and its index picks among them in team order: 0
            // gives Wolves, 1 gives Draugr.
            Assert.Equal(Team.Wolves, Plugin.PickTeam(roster, count => { Assert.Equal(2, count); return 0; }));
            Assert.Equal(Team.Draugr, Plugin.PickTeam(roster, count => 1));
            // An empty roster ties all three, so the chooser is told 3, and index 2 gives Draugr.
            Assert.Equal(Team.Draugr, Plugin.PickTeam(new Team[0], count => { Assert.Equal(3, count); return 2; }));
        }

        [Fact]
        public void SpawnGateWaitsThenDecidesOnce()
        {
            SpawnGate gate = new SpawnGate();
            gate.Start();
            // Each of the first three calls has one blocking flag, so the gate stays Pending and
            // returns Wait.
            Assert.Equal(SpawnDecision.Wait, gate.Evaluate(false, false, false, true, 0f, 0f, 0f, 0f));
            Assert.Equal(SpawnDecision.Wait, gate.Evaluate(true, true, false, true, 0f, 0f, 0f, 0f));
            Assert.Equal(SpawnDecision.Wait, gate.Evaluate(true, false, false, false, 0f, 0f, 0f, 0f));
            Assert.True(gate.Pending);
            // (24, 24) against (0, 0) is accepted, and Pending clears with this first decision.
            Assert.Equal(SpawnDecision.Open, gate.Evaluate(true, false, false, true, 24f, 24f, 0f, 0f));
            Assert.False(gate.Pending);
            // (25, 25) is outside the allowed range, and a set team flag gives HasTeam, so calls
            // after the first decision still return one.
            Assert.Equal(SpawnDecision.FarFromTemple, gate.Evaluate(true, false, false, true, 25f, 25f, 0f, 0f));
            Assert.Equal(SpawnDecision.HasTeam, gate.Evaluate(true, false, true, true, 0f, 0f, 0f, 0f));
        }

        [Fact]
        public void NoWheelAwayFromTheTempleOrWithATeam()
        {
            // z = 50 spawns away from the temple; the restart with a stored team then logs HasTeam
            // on a fresh spawn.
            Start(z: 50f);
            Host.Wait(2f);
            Assert.False(Plugin.IsSpinning);
            Assert.Contains("Spawn check result: FarFromTemple", Log.ToString());
            Start(Row(HostAccount, Team.Wolves));
            Local.OnSpawned(true);
            Host.Wait(2f);
            Assert.False(Plugin.IsSpinning);
            Assert.Contains("Spawn check result: HasTeam", Log.ToString());
        }

        [Fact]
        public void StaleLocalTeamIsRemovedAndTheWheelReopens()
        {
            Start();
            // The team is set only on this side, with no roster row. Within 3.5 s the check
            // against the roster removes it, drops its effect and reopens the wheel.
            Plugin.Instance.SetLocalTeam(Team.Draugr);
            Host.Wait(3.5f);
            Assert.Equal(Team.None, Plugin.LocalTeam);
            Assert.False(HasEffect("PTR_Team_Draugr"));
            Assert.True(Plugin.IsSpinning);
        }

        [Fact]
        public void FailedRollLetsThePlayerSpinAgainOrClose()
        {
            Start();
            // A directory at the roster's .tmp path makes the save fail. The roster stays empty
            // and the error is logged, yet the wheel can still spin or close.
            Directory.CreateDirectory(RosterPath + ".tmp");
            Host.Wait(1.5f);
            Host.Click("Крутить");
            Host.Wait(.1f);
            Assert.Contains("Не удалось выдать команду", Host.Screen());
            Assert.Equal("", File.ReadAllText(RosterPath));
            Assert.Contains("Roster save failed", Log.ToString());
            Assert.True(Host.Click("Крутить"));
            Assert.True(Host.Click("Закрыть"));
            Assert.False(Plugin.IsSpinning);
        }

        [Fact]
        public void RollIsRefusedAwayFromTheTempleForAnotherCharacterOrWhileAssigning()
        {
            Start(Row(HostAccount, Team.Wolves));
            ZRpc far = JoinBjorn(0f, 40f), near = Host.Join("Ann", "Steam_3");
            var farAnswers = Record(far);
            var nearAnswers = Record(near);
            far.Invoke("PTR_Roll_4", BjornCharacter);
            // Ann asks for a roll for Bjorn's character, which is not hers.
            near.Invoke("PTR_Roll_4", BjornCharacter);
            // A pending admin assignment for Ann then blocks her roll for her own character (3002,
            // 1).
            Host.Command("team ann slimes");
            near.Invoke("PTR_Roll_4", new ZDOID(3002L, 1u));
            // Every refusal answers with team 0, Ann gets one answer per request, and the roster
            // keeps only the host's row.
            Assert.All(farAnswers.Concat(nearAnswers), call => Assert.Equal(0, (int)call.Args[1]));
            Assert.Equal(2, nearAnswers.Count);
            Assert.Equal(Row(HostAccount, Team.Wolves), File.ReadAllText(RosterPath));
        }

        [Fact]
        public void StoredTeamIsReturnedInsteadOfARoll()
        {
            Start(Row(HostAccount, Team.Wolves) + Row(BjornAccount, Team.Wolves));
            ZRpc bjorn = JoinBjorn(0f, 40f);
            var answers = Record(bjorn);
            // Bjorn is far from the temple, yet his stored Wolves comes back rather than a
            // refusal.
            bjorn.Invoke("PTR_Roll_4", BjornCharacter);
            Assert.Equal((int)Team.Wolves, (int)answers.Single(call => call.Method == "PTR_RosterResult_4").Args[1]);
        }

        [Fact]
        public void BadRosterRowFailsTheWholeLoad()
        {
            // One malformed row fails the whole load, so even the valid host row is not applied.
            Start(Row(HostAccount, Team.Wolves) + "garbage\t7\n");
            Host.Wait(2f);
            Assert.Equal(Team.None, Plugin.LocalTeam);
            Assert.Contains("Roster load failed: Invalid roster row.", Log.ToString());
        }

        [Fact]
        public void ClientCooldownIsTakenOnlyWithinTwentyMinutesAndNeverShortens()
        {
            Start(Row(HostAccount, Team.Wolves) + Row(BjornAccount, Team.Wolves));
            ZRpc bjorn = JoinBjorn();
            var answers = Record(bjorn);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // 1300 s ahead is beyond twenty minutes (1200 s), so the report is ignored and the
            // ability goes through.
            bjorn.Invoke("PTR_TeamReport_4", now + 1300L);
            bjorn.Invoke("PTR_AbilityRequest_3");
            Assert.Equal(1, Count(answers, "PTR_AbilityEffect_3"));

            Start(Row(HostAccount, Team.Wolves) + Row(BjornAccount, Team.Wolves));
            bjorn = JoinBjorn();
            answers = Record(bjorn);
            // 1100 s ahead is taken. The later 500 s would shorten it and is ignored, so the
            // request is refused and the last reply carries now + 1100 with true.
            bjorn.Invoke("PTR_TeamReport_4", now + 1100L);
            bjorn.Invoke("PTR_TeamReport_4", now + 500L);
            bjorn.Invoke("PTR_AbilityRequest_3");
            Assert.Equal(0, Count(answers, "PTR_AbilityEffect_3"));
            Assert.Equal((now + 1100L, true), ((long)answers.Last().Args[0], (bool)answers.Last().Args[1]));
        }

        [Fact]
        public void AbilityNeedsTeamConfirmedProfileLifeAndNoCooldown()
        {
            Start(Row(HostAccount, Team.Wolves) + Row(BjornAccount, Team.Wolves));
            ZRpc bjorn = JoinBjorn();
            var answers = Record(bjorn);
            ZDO character = ZDOMan.instance.GetZDO(BjornCharacter);
            // Refused because no team report has confirmed Bjorn's team yet.
            bjorn.Invoke("PTR_AbilityRequest_3");
            bjorn.Invoke("PTR_TeamReport_4", 0L);
            long profile = character.GetLong(ZDOVars.s_playerID);
            // A profile id other than the stored one is refused, as is a character with 0 health.
            // None of these three refusals sends an effect or a cooldown update.
            character.Set(ZDOVars.s_playerID, 999L);
            bjorn.Invoke("PTR_AbilityRequest_3");
            character.Set(ZDOVars.s_playerID, profile);
            character.Set(ZDOVars.s_health, 0f);
            bjorn.Invoke("PTR_AbilityRequest_3");
            Assert.Equal(0, Count(answers, "PTR_AbilityEffect_3"));
            Assert.Equal(0, Count(answers, "PTR_CooldownUpdate_3"));

            character.Set(ZDOVars.s_health, 50f);
            // Alive again, the first request casts and the second meets the cooldown. The two
            // cooldown updates carry false, then true.
            bjorn.Invoke("PTR_AbilityRequest_3");
            bjorn.Invoke("PTR_AbilityRequest_3");
            Assert.Equal(1, Count(answers, "PTR_AbilityEffect_3"));
            Assert.Equal(new object[] { false, true }, answers.Where(call => call.Method == "PTR_CooldownUpdate_3").Select(call => call.Args[1]));
        }

        [Fact]
        public void WolvesBuffReachesNearbyWolvesAndDraugrGuardOnlyTheCaster()
        {
            Start(Row(HostAccount, Team.Wolves) + Row(BjornAccount, Team.Wolves));
            ZRpc bjorn = JoinBjorn();
            bjorn.Invoke("PTR_TeamReport_4", 0L);
            bjorn.Invoke("PTR_AbilityRequest_3");
            float speed = 1f;
            // Bjorn casts from (3, 3), and the host, a nearby Wolf, gets the buff: speed 1 becomes
            // 1.15.
            Local.GetSEMan().ApplyStatusEffectSpeedMods(ref speed);
            Assert.Equal(1.15f, speed, 3);
            Assert.True(HasEffect("PTR_Ability_Wolves"));

            Start(Row(HostAccount, Team.Draugr));
            var other = Record(JoinBjorn());
            Host.Press(KeyCode.BackQuote);
            // The Draugr guard sends nothing to peers.
            Assert.Equal(0, Count(other, "PTR_AbilityEffect_3"));
            Local.Damage(Hit(ZDOID.None, slash: 100f));
            // 100 slash leaves 24. The 76 taken matches the passive 5% cut followed by a further
            // 20%: 100 × 0.95 × 0.8 = 76.
            Assert.Equal(24f, Local.GetHealth(), 3);
            Host.Wait(10f);
            Assert.False(HasEffect("PTR_Ability_Draugr"));
        }

        [Fact]
        public void KillReportsAreCheckedAndPaidOncePerVictim()
        {
            Start(Row(HostAccount, Team.Wolves) + Row(BjornAccount, Team.Draugr));
            ZRpc bjorn = JoinBjorn();
            var answers = Record(bjorn);
            bjorn.Invoke("PTR_TeamReport_4", 0L);
            uint next = 10u;
            ZDOID Victim(long owner, float health)
            {
                // Each victim gets a fresh id, the given owner and the given health.
                ZDO zdo = ZDOMan.instance.CreateNewZDO(new ZDOID(owner, ++next), Vector3.zero);
                zdo.SetOwner(owner);
                zdo.Set(ZDOVars.s_health, health);
                return zdo.m_uid;
            }
            ZDOID dead = Victim(3001L, 0f);
            // Only the first report is paid. Repeating the same victim, naming Bjorn's own
            // character as victim, a victim owned by the host, and a report naming another killer
            // are all refused.
            bjorn.Invoke("PTR_KillReport_3", dead, BjornCharacter);
            bjorn.Invoke("PTR_KillReport_3", dead, BjornCharacter);
            bjorn.Invoke("PTR_KillReport_3", BjornCharacter, BjornCharacter);
            bjorn.Invoke("PTR_KillReport_3", Victim(GameHost.HostUid, -1f), BjornCharacter);
            bjorn.Invoke("PTR_KillReport_3", Victim(3001L, -2f), Local.GetZDOID());
            Assert.Equal(1, Count(answers, "PTR_HealEffect_3"));

            ZDOID dying = Victim(3001L, 10f);
            // A victim still alive is not paid yet. Once its health reaches 0, the held report is
            // paid within 0.5 s.
            bjorn.Invoke("PTR_KillReport_3", dying, BjornCharacter);
            Assert.Equal(1, Count(answers, "PTR_HealEffect_3"));
            ZDOMan.instance.GetZDO(dying).Set(ZDOVars.s_health, 0f);
            Host.Wait(.5f);
            Assert.Equal(2, Count(answers, "PTR_HealEffect_3"));
        }

        [Fact]
        public void ClientAcceptsOnlyTheServerConnection()
        {
            Start(server: false);
            var reports = Record(Host.Server);
            ZRpc stranger = Host.Join("Mallory");
            // A roster result and a team update from a connection other than the server are
            // ignored.
            stranger.Invoke("PTR_RosterResult_4", Local.GetZDOID(), (int)Team.Wolves, false);
            stranger.Invoke("PTR_TeamUpdate_3", 3001L, (int)Team.Wolves);
            Host.Wait(4.5f);
            Assert.Equal(Team.None, Plugin.LocalTeam);
            Assert.Empty(Plugin.RemoteTeams);
            // With no accepted answer, the client sends its report twice within 4.5 s.
            Assert.Equal(2, Count(reports, "PTR_TeamReport_4"));

            Host.Server.Invoke("PTR_RosterResult_4", Local.GetZDOID(), (int)Team.Slimes, false);
            Assert.Equal(Team.Slimes, Plugin.LocalTeam);
            Character target = Creature(0f, 8f);
            // From the server the effect applies: 3 damage centred at (0, 0, 8) hits the creature
            // there, leaving 97.
            Host.Server.Invoke("PTR_AbilityEffect_3", (int)Team.Slimes, new ZDOID(GameHost.HostUid, 1u), new Vector3(0f, 0f, 8f), 3f);
            Assert.Equal(97f, target.GetHealth());
        }

        [Fact]
        public void GroupRulesForCreateJoinLeaveAndLeadership()
        {
            Start();
            ZRpc bjorn = JoinBjorn();
            var replies = Record(bjorn);
            string Ask(int action, string value)
            {
                // Sends one group action and returns the text of the latest reply; 1 creates, 3
                // joins and 4 leaves.
                bjorn.Invoke("PTR_GroupRequest_1", action, value);
                return (string)replies.Last(call => call.Method == "PTR_GroupReply_1").Args[1];
            }
            // A tab or 33 characters is refused.
            Assert.Equal("Введи название до 32 символов.", Ask(1, "bad\tname"));
            Assert.Equal("Введи название до 32 символов.", Ask(1, new string('a', 33)));
            // The name is accepted and then matched trimmed and without case, so joining WOLF
            // PACK-1_ finds the group Bjorn already leads.
            Assert.Equal("Команда создана.", Ask(1, " Wolf pack-1_ "));
            Assert.Equal("Сначала выйди из текущей команды.", Ask(1, "Other"));
            Assert.Equal("Ты уже в этой команде.", Ask(3, "WOLF PACK-1_"));
            Assert.Equal("Ты вышел из команды.", Ask(4, ""));
            Assert.Equal("Ты ещё не в команде.", Ask(4, ""));
            // The group went away when its only member left, so the join finds nothing.
            Assert.Equal("Команда не найдена.", Ask(3, "Wolf pack-1_"));

            Ask(1, "Pack");
            Host.Press(KeyCode.J);
            Host.Click("Поиск команд");
            Assert.True(Host.Click("Pack"));
            Assert.Contains("Ты вступил в команду.", Host.Screen());
            Assert.Equal("Ты вышел из команды.", Ask(4, ""));
            // The host joined Pack through the search, and after Bjorn leaves the host is its
            // leader.
            Assert.Contains("\"Leader\": \"" + HostAccount + "\"", File.ReadAllText(GroupsPath));
            Host.Click("OK");
            Host.Press(KeyCode.J);
            Host.Click("Да");
            Assert.Equal("", Ask(2, ""));
        }

        [Fact]
        public void GroupSearchPagesByThree()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GroupsPath));
            File.WriteAllText(GroupsPath, "{\"Groups\":[" + string.Join(",", new[] { "d", "b", "c", "a" }.Select(name =>
                "{\"Name\":\"" + name + "\",\"Leader\":\"x\",\"Members\":[\"x\"]}")) + "]}");
            Start();
            Host.Press(KeyCode.J);
            Host.Click("Поиск команд");
            // Four groups were written as d, b, c, a. The first page of three lacks d, so d is
            // shown only after the next-page button.
            Assert.False(Host.Click("d"));
            Assert.True(Host.Click("Далее"));
            Assert.True(Host.Click("d"));
            Assert.Contains("Ты вступил в команду.", Host.Screen());
        }

        [Fact]
        public void BareSteamMembershipMovesToThePrefixedAccount()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GroupsPath));
            File.WriteAllText(GroupsPath, "{\"Groups\":[{\"Name\":\"Old\",\"Leader\":\"76561190000000001\",\"Members\":[\"76561190000000001\"]}]}");
            Start();
            JoinBjorn().Invoke("PTR_TeamReport_4", 0L);
            // The host shows group Old and the bare number is gone from the file, so the
            // membership now sits under the host's prefixed account.
            Assert.EndsWith("Old</size></color>", Local.GetHoverName());
            Assert.DoesNotContain("\"76561190000000001\"", File.ReadAllText(GroupsPath));
        }

        [Fact]
        public void HostReadsItsStoredGroupWithNoPeer()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GroupsPath));
            File.WriteAllText(GroupsPath, "{\"Groups\":[{\"Name\":\"Vikings\",\"Leader\":\"" + HostAccount + "\",\"Members\":[\"" + HostAccount + "\"]}]}");
            Start();
            Assert.EndsWith("Vikings</size></color>", Local.GetHoverName());
        }

        [Fact]
        public void TeamCommandChecksAdminsAndExpires()
        {
            Start();
            ZRpc bjorn = JoinBjorn();
            Host.Join("Ann");
            var replies = Record(bjorn);
            bjorn.Invoke("PTR_TeamCommand_1", "ann draugr");
            Assert.Equal("Назначать команды может только администратор.", replies.Last().Args[0]);
            // After the non-admin refusal, Bjorn is listed as admin. An unknown team and an
            // unknown player then each get their own message.
            Host.Net.m_adminList.Add(BjornAccount);
            bjorn.Invoke("PTR_TeamCommand_1", "ann elves");
            Assert.StartsWith("Неизвестная команда: elves.", (string)replies.Last().Args[0]);
            bjorn.Invoke("PTR_TeamCommand_1", "nobody draugr");
            Assert.Equal("Игрок nobody не найден.", replies.Last().Args[0]);
            bjorn.Invoke("PTR_TeamCommand_1", "ann draugr");
            // Ann's character changes after the request, so confirming fails.
            Host.Net.GetPeer(3002L).m_characterID = new ZDOID(3002L, 9u);
            bjorn.Invoke("PTR_TeamCommand_1", "confirm");
            Assert.StartsWith("Не удалось назначить команду", (string)replies.Last().Args[0]);
            bjorn.Invoke("PTR_TeamCommand_1", "ann draugr");
            // After 31 s the request has expired, leaving nothing to confirm and the roster empty.
            Host.Wait(31f);
            bjorn.Invoke("PTR_TeamCommand_1", "confirm");
            Assert.Equal("Нечего подтверждать.", replies.Last().Args[0]);
            Assert.Equal("", File.ReadAllText(RosterPath));

            Start(server: false);
            // As a client, the text after team goes to the server, and the server's reply is
            // printed in the console.
            Host.Server.Register<string>("PTR_TeamCommand_1", (rpc, line) => rpc.Invoke("PTR_TeamCommandReply_1", "ok: " + line));
            Host.Command("team Ann wolves");
            Assert.Equal("ok: Ann wolves", Console.instance.m_chatBuffer.Last());
        }
    }
}

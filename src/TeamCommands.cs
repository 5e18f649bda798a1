/*
 * Lets an admin assign a player to a team in two steps through the console command "team". The
 * command runs Handle on the server, either directly there or over an RPC from a client, after
 * which the server checks admin rights and sends the reply text back. Handle records at most one
 * pending assignment per admin, and Confirm publishes it through the plug-in. Pending entries are
 * dropped after 30 s by ExpireAssignments, when a peer involved disconnects, or by Reset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorriRio
{
    /// <summary>
    /// The admin console command "team": an assignment is asked for first and carried out only on
    /// "team confirm" within 30 s. The server decides; a client sends the line and prints the answer.
    /// </summary>
    internal static class TeamCommands
    {
        /// <summary>
        /// Both sides must register the same RPC names for requests and replies to meet.
        /// </summary>
        private const string CommandRequest = "PTR_TeamCommand_1";
        private const string CommandReply = "PTR_TeamCommandReply_1";
        private const float AssignmentSeconds = 30f;
        private const string Usage = "Использование: team <игрок> <slimes|wolves|draugr>, затем team confirm.";
        /// <summary>
        /// Shared by all admins, with at most one entry per admin uid, since Handle removes that
        /// admin's old entry first.
        /// </summary>
        private static readonly List<Assignment> Assignments = new List<Assignment>();

        private sealed class Assignment
        {
            public long Uid;
            public ZDOID Character;
            public Team Team;
            public string Name;
            public long Admin;
            /// <summary>
            /// Time.unscaledTime at the request, compared in ExpireAssignments.
            /// </summary>
            public float Asked;
        }

        internal static void Register()
        {
            new Terminal.ConsoleCommand("team", "<игрок> <slimes|wolves|draugr> | confirm — назначить игроку команду (админ)", args =>
            {
                // Args[0] is the command word, so only the rest is joined; a bare "team" gives an
                // empty line, which Handle answers with the usage text.
                string line = string.Join(" ", args.Args, 1, args.Args.Length - 1);
                ZNet network = ZNet.instance;
                // On the server the host's own uid counts as the admin; a client only sends the
                // line, nothing is sent without a server connection, and the answer comes back
                // through CommandReply.
                if (network == null) args.Context.AddString("Команда работает только в мире.");
                else if (network.IsServer()) args.Context.AddString(Handle(ZNet.GetUID(), line));
                else network.GetServerRPC()?.Invoke(CommandRequest, line);
            });
        }

        /// <summary>
        /// The server checks a client's request against its admin list; the answer goes back to the
        /// client, which accepts it only from the server connection.
        /// </summary>
        internal static void RegisterPeer(ZNetPeer peer)
        {
            if (ZNet.instance.IsServer())
                peer.m_rpc.Register<string>(CommandRequest, (rpc, line) =>
                {
                    // Requests from a peer that is not yet ready are dropped without a reply.
                    if (!peer.IsReady()) return;
                    // Admin rights are looked up by the peer's host name, and the requester's peer
                    // uid keys its pending assignment.
                    rpc.Invoke(CommandReply, ZNet.instance.IsAdmin(peer.m_socket.GetHostName())
                        ? Handle(peer.m_uid, line) : "Назначать команды может только администратор.");
                });
            else
                peer.m_rpc.Register<string>(CommandReply, (rpc, text) =>
                {
                    // Replies arriving on any connection other than the server's are ignored.
                    if (rpc == ZNet.instance.GetServerRPC()) Console.instance?.AddString(text);
                });
        }

        private static string Handle(long admin, string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Only "team confirm" on its own confirms; "team confirm wolves" is read as naming a
            // player called "confirm".
            if (words.Length == 1 && words[0].Equals("confirm", StringComparison.OrdinalIgnoreCase))
                return Confirm(admin);
            if (words.Length < 2) return Usage;
            // The team is the last word and the name is everything before it: "team Big Bob
            // wolves" names "Big Bob" and the team wolves.
            string name = string.Join(" ", words, 0, words.Length - 1);
            Team team = Team.None;
            foreach (Team candidate in Teams.All)
                if (candidate.ToString().Equals(words[words.Length - 1], StringComparison.OrdinalIgnoreCase)) team = candidate;
            if (team == Team.None) return "Неизвестная команда: " + words[words.Length - 1] + ". " + Usage;

            ZNet network = ZNet.instance;
            int index = network.GetPlayerList().FindIndex(info => string.Equals(info.m_name, name, StringComparison.OrdinalIgnoreCase));
            // The first player whose name matches, ignoring case, is used; with no match uid stays
            // 0.
            long uid = index < 0 ? 0L : network.GetPlayerList()[index].m_characterID.UserID;
            // Only the character id is taken here; its ownership is checked on confirm.
            Plugin.TryCharacter(uid, out ZDOID character, out _);
            // Unless TryCharacter yields a character id, the request ends here with a not-found
            // message.
            if (character.IsNone()) return "Игрок " + name + " не найден.";

            // A new request replaces the admin's earlier pending one.
            Assignments.RemoveAll(assignment => assignment.Admin == admin);
            Assignments.Add(new Assignment { Uid = uid, Character = character, Team = team, Name = name, Admin = admin, Asked = Time.unscaledTime });
            // A player absent from RemoteTeams reads as Team.None and is shown as having no team.
            Plugin.RemoteTeams.TryGetValue(uid, out Team current);
            return name + ": сейчас " + (current == Team.None ? "без команды" : Plugin.TeamName(current)) + ", назначить " +
                Plugin.TeamName(team) + ". Подтверди в течение 30 с: team confirm";
        }

        private static string Confirm(long admin)
        {
            Assignment assignment = Assignments.Find(item => item.Admin == admin);
            if (assignment == null) return "Нечего подтверждать.";
            // Removed before publishing, so a failed confirm cannot be repeated and the request
            // must be made again; the entry's age is not checked here.
            Assignments.Remove(assignment);
            return Plugin.PublishAssignment(assignment.Uid, assignment.Character, assignment.Team)
                ? assignment.Name + ": назначена команда " + Plugin.TeamName(assignment.Team) + "."
                : "Не удалось назначить команду: персонаж сменился или список команд не сохранился.";
        }

        /// <summary>
        /// True while any admin has a pending assignment for this uid.
        /// </summary>
        internal static bool IsAssigning(long uid) => Assignments.Exists(assignment => assignment.Uid == uid);

        /// <summary>
        /// Strictly more than 30 s: a request made at 10 s is still pending at 40 s and gone at
        /// 40.1 s, but only once this runs.
        /// </summary>
        internal static void ExpireAssignments() =>
            Assignments.RemoveAll(assignment => Time.unscaledTime - assignment.Asked > AssignmentSeconds);

        /// <summary>
        /// A disconnect drops both the requests for that player and the requests made by that
        /// admin.
        /// </summary>
        internal static void PeerDisconnected(ZNetPeer peer) =>
            Assignments.RemoveAll(assignment => assignment.Uid == peer.m_uid || assignment.Admin == peer.m_uid);

        internal static void Reset() => Assignments.Clear();
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Example;
using NorriRio;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A fresh game per test, in a temporary config folder, with its log captured.</summary>
    public abstract class TestBase : IDisposable
    {
        /// <summary>
        /// Two fixed account ids; the host always signs in as HostAccount, and BjornAccount serves
        /// as a second player in roster rows.
        /// </summary>
        protected const string HostAccount = "Steam_76561190000000001", BjornAccount = "Steam_76561190000000002";
        /// <summary>
        /// Each test instance gets its own temporary folder, which Dispose deletes recursively.
        /// </summary>
        protected readonly string Config = Directory.CreateTempSubdirectory("TeamsRouletteTests-").FullName;
        protected readonly StringWriter Log = new StringWriter();
        /// <summary>
        /// The real console writer is kept so Dispose can restore it after the constructor
        /// redirects output into Log.
        /// </summary>
        private readonly TextWriter _out = System.Console.Out;
        /// <summary>
        /// The counter is pre-incremented, so the first creature's ZDOID uses 101 and later ones
        /// never repeat within a test.
        /// </summary>
        private uint _ids = 100u;
        protected GameHost Host;

        protected TestBase() => System.Console.SetOut(Log);

        protected Player Local => Host.Local;
        protected string RosterPath => Path.Combine(Config, "TeamsRoulette", "1.roster");
        protected string GroupsPath => Path.Combine(Config, "TeamsRoulette", "1.groups.json");

        /// <summary>
        /// Builds one roster line as the Base64 of the account's UTF-8 bytes, a tab, the team's
        /// integer value and a newline; rows can be concatenated into one roster string.
        /// </summary>
        internal static string Row(string account, Team team) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(account)) + "\t" + (int)team + "\n";

        /// <summary>Writes the roster, then starts the game; the host's own team needs a frame to arrive.</summary>
        protected void Start(string roster = "", float z = 5f, bool server = true)
        {
            // Disposing any earlier host lets a test call Start again with a different roster.
            Host?.Dispose();
            Directory.CreateDirectory(Path.GetDirectoryName(RosterPath));
            // The roster must exist before GameHost is built, since the game reads it on start;
            // the default writes an empty file.
            File.WriteAllText(RosterPath, roster);
            Host = new GameHost(Config, 1L, HostAccount, 0f, z, server);
            Host.Wait(.1f);
        }

        /// <summary>Every call that reaches this end, in order.</summary>
        protected static List<(string Method, object[] Args)> Record(ZRpc end)
        {
            List<(string, object[])> calls = new List<(string, object[])>();
            // This replaces any earlier handler, so only the list from the latest Record on this
            // end keeps filling.
            end.m_onReceive = (method, args) => calls.Add((method, args));
            return calls;
        }

        protected static int Count(List<(string Method, object[] Args)> calls, string method) => calls.Count(call => call.Method == method);

        /// <summary>A creature that this machine owns.</summary>
        protected Character Creature(float x, float z, float health = 100f)
        {
            // Owner and health are set on the ZDO before the Character is added.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new ZDOID(ZNet.GetUID(), ++_ids), new Vector3(x, 0f, z));
            zdo.SetOwner(ZNet.GetUID());
            zdo.Set(ZDOVars.s_health, health);
            GameObject body = new GameObject("Creature");
            body.transform.position = new Vector3(x, 0f, z);
            body.AddComponent<ZNetView>().m_zdo = zdo;
            return body.AddComponent<Character>();
        }

        protected static HitData Hit(ZDOID attacker, float slash = 0f, float poison = 0f, Skills.SkillType skill = Skills.SkillType.Swords)
        {
            HitData hit = new HitData { m_attacker = attacker, m_skill = skill };
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_poison = poison;
            return hit;
        }

        protected bool HasEffect(string name) => Local.GetSEMan().GetStatusEffects().Any(effect => effect.name == name);

        public void Dispose()
        {
            Host?.Dispose();
            System.Console.SetOut(_out);
            // Runs after the host is disposed and the console is restored.
            Directory.Delete(Config, true);
        }
    }
}

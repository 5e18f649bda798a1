// The host's part, on the stand-ins from stubs/: what BepInEx and the game do around the plug-in. It
// loads the real plug-in, builds the world and its singletons, spawns the local player, joins remote
// players and runs frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using NorriRio;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Drives one session in-process: the constructor starts the plug-in and builds the world, then
    /// the public methods act as the local player or as other clients, each advancing time through
    /// EngineLoop in fixed steps.
    /// </summary>
    public sealed class GameHost : IDisposable
    {
        /// <summary>
        /// Length in seconds of one simulated frame; Wait, Press and Type advance time only in
        /// steps of this size.
        /// </summary>
        public const float Frame = .05f;
        /// <summary>
        /// Peer ids for the two roles: ZDOMan gets the host's id when serving and the client's id
        /// otherwise, and a client host reaches its server through a peer carrying HostUid.
        /// </summary>
        public const long HostUid = 1001L, ClientUid = 2002L;
        public readonly ZNet Net;
        public readonly Player Local;
        /// <summary>As a client: the server's end of the connection, which the caller plays.</summary>
        public readonly ZRpc Server;
        /// <summary>
        /// Keyed by the display name given to Join, ignoring case, so Leave("bob") finds "Bob"; a
        /// second Join under the same name overwrites the entry.
        /// </summary>
        private readonly Dictionary<string, (ZNetPeer Peer, ZRpc Remote, Player Avatar)> _remotes =
            new Dictionary<string, (ZNetPeer, ZRpc, Player)>(StringComparer.OrdinalIgnoreCase);

        public GameHost(string configPath, long worldId = 1L, string userId = "Steam_76561190000000001",
            float spawnX = 0f, float spawnZ = 5f, bool server = true)
        {
            // EngineLoop is cleared both here and in Dispose, so each host begins and ends with it
            // empty.
            EngineLoop.Clear();
            // Must precede Chainloader.Start, because the BaseUnityPlugin constructor reads
            // Paths.ConfigPath to place the plug-in's .cfg file, and a later assignment would not
            // move it.
            Paths.ConfigPath = configPath;
            UserInfo.GetLocalUser().UserId = new PlatformUserID(userId);
            Chainloader.Start(typeof(Plugin));

            // Created before any Spawn, since Spawn makes its ZDOs through ZDOMan.instance.
            new ZDOMan(server ? HostUid : ClientUid);
            GameObject game = new GameObject("Game");
            Net = game.AddComponent<ZNet>();
            Net.m_isServer = server;
            Net.m_world = new World { m_uid = worldId };
            // Registers a StartTemple location icon at the world origin.
            game.AddComponent<ZoneSystem>().m_locationIcons["StartTemple"] = Vector3.zero;
            ObjectDB db = game.AddComponent<ObjectDB>();
            db.m_StatusEffects.AddRange(new[] { Effect<SE_Poison>("Poison", 10f), Effect<SE_Burning>("Burning", 5f),
                Effect<StatusEffect>("Cold", 0f), Effect<StatusEffect>("Wet", 60f) });
            // The cloud's art is missing: a blank placeholder stands for it.
            GameObject cloud = new GameObject("vfx_blob_attack");
            // Deactivated before it joins ZNetScene's prefabs, so the template object stays out of
            // the running scene while it is still listed under its name.
            cloud.SetActive(false);
            game.AddComponent<ZNetScene>().m_prefabs.Add(cloud);
            new GameObject("Minimap").AddComponent<Minimap>();
            game.AddComponent<UnifiedPopup>();
            game.AddComponent<Console>();
            game.AddComponent<MessageHud>();
            game.AddComponent<GameCamera>();
            // As a client, the server joins as a peer with the host uid and no character.
            if (!server) Server = Connect("server", HostUid, ZDOID.None);

            // With the default arguments the local character appears at (0, 0, 5) with profile id
            // 101; remote players get 200 plus their uid instead.
            Local = Spawn("Host", userId, ZNet.GetUID(), new Vector3(spawnX, 0f, spawnZ), 101L);
            Net.LocalPlayerCharacterID = Local.GetZDOID();
            Player.m_localPlayer = Local;
            // The character is registered as the network's local character and as
            // Player.m_localPlayer before OnSpawned(true), which runs last.
            Local.gameObject.AddComponent<PlayerController>().m_character = Local;
            Local.OnSpawned(true);
        }

        /// <summary>
        /// Builds a status effect through ScriptableObject.CreateInstance, gives the asset name and
        /// m_name the same text, and sets its duration; the constructor passes 0 s for Cold.
        /// </summary>
        private static T Effect<T>(string name, float ttl) where T : StatusEffect, new()
        {
            T effect = ScriptableObject.CreateInstance<T>();
            effect.name = effect.m_name = name;
            effect.m_ttl = ttl;
            return effect;
        }

        /// <summary>A character with its ZDO, owned by uid, and its entry in the player list.</summary>
        private Player Spawn(string name, string userId, long uid, Vector3 position, long profile)
        {
            // The ZDO id pairs the owner's uid with 1, so each uid holds one character this way;
            // health starts full at 100 of 100.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new ZDOID(uid, 1u), position);
            zdo.SetOwner(uid);
            zdo.Set(ZDOVars.s_maxHealth, 100f);
            zdo.Set(ZDOVars.s_health, 100f);
            zdo.Set(ZDOVars.s_playerID, profile);
            GameObject body = new GameObject(name);
            body.transform.position = position;
            body.AddComponent<ZNetView>().m_zdo = zdo;
            Player player = body.AddComponent<Player>();
            player.m_name = name;
            Net.GetPlayerList().Add(new ZNet.PlayerInfo { m_name = name, m_characterID = zdo.m_uid, m_position = position,
                m_publicPosition = true, m_userInfo = new CrossNetworkUserInfo { m_id = new PlatformUserID(userId) } });
            return player;
        }

        private ZRpc Connect(string hostName, long uid, ZDOID character)
        {
            // ZRpc.Connect returns two joined ends: the one kept here becomes the network's side
            // of the new peer, and the returned one acts as the other machine.
            ZRpc local = ZRpc.Connect(out ZRpc remote);
            Net.OnNewConnection(new ZNetPeer(new ZSocket(hostName), local) { m_uid = uid, m_characterID = character });
            return remote;
        }

        /// <summary>
        /// A remote player connects as hostName (its account) and its character appears. What the
        /// plug-in sends to it is printed; the returned end can call the host as that client would.
        /// </summary>
        public ZRpc Join(string name, string hostName = null, float x = 3f, float z = 3f)
        {
            // Uids count up from 3001 by the number of current remotes, so the first join gets uid
            // 3001, account Steam_76561190000003001 and profile 3201.
            long uid = 3001L + _remotes.Count;
            hostName = hostName ?? "Steam_7656119000000" + uid;
            ZDOID character = new ZDOID(uid, 1u);
            Player avatar = Spawn(name, hostName, uid, new Vector3(x, 0f, z), 200L + uid);
            ZRpc remote = Connect(hostName, uid, character);
            // Every call the plug-in makes to this client is printed as "-> name: method(args)"
            // and not otherwise handled.
            remote.m_onReceive = (method, args) => System.Console.WriteLine("-> " + name + ": " + method + "(" + string.Join(", ", args) + ")");
            // The peer is fetched from Net by uid only after Connect has handed it over through
            // OnNewConnection.
            _remotes[name] = (Net.GetPeer(uid), remote, avatar);
            return remote;
        }

        public void Leave(string name)
        {
            // An unknown name does nothing; otherwise the peer is disconnected before the
            // character's ZDO and its object are destroyed.
            if (!_remotes.Remove(name, out (ZNetPeer Peer, ZRpc Remote, Player Avatar) remote)) return;
            Net.Disconnect(remote.Peer);
            ZDOMan.instance.DestroyZDO(remote.Avatar.GetComponent<ZNetView>().GetZDO());
            UnityEngine.Object.Destroy(remote.Avatar.gameObject);
        }

        public void Wait(float seconds)
        {
            // The half-frame margin absorbs float drift: Wait(1) steps 20 times (t from 0 to .95,
            // stopping before .975), Wait(.05) steps once, and anything under .025 s does not step
            // at all.
            for (float t = 0f; t < seconds - Frame / 2f; t += Frame) EngineLoop.Step(Frame);
        }

        public void Press(KeyCode key)
        {
            // The key is pressed first, and then one frame is stepped with it down.
            EngineLoop.Press(key);
            EngineLoop.Step(Frame);
        }

        public bool Click(string label)
        {
            // Picks the first interactable button whose child text matches exactly, case included;
            // disabled buttons are skipped, so a greyed-out label makes Click return false.
            Button button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(item =>
                item.interactable && item.GetComponentInChildren<TMP_Text>()?.text == label);
            button?.onClick.Invoke();
            return button != null;
        }

        public bool Type(string text)
        {
            // Writes into the first input field found, whichever that is, then steps one frame.
            TMP_InputField field = UnityEngine.Object.FindObjectsOfType<TMP_InputField>().FirstOrDefault();
            if (field == null) return false;
            field.text = text;
            EngineLoop.Step(Frame);
            return true;
        }

        /// <summary>
        /// Only the transform moves, with y kept at 0; the ZDO's position is not touched here.
        /// </summary>
        public void Walk(float x, float z) => Local.transform.position = new Vector3(x, 0f, z);

        /// <summary>
        /// The whole line goes to the game console as typed, command word included.
        /// </summary>
        public void Command(string line) => Console.instance.TryRunCommand(line);

        public string Screen()
        {
            StringBuilder screen = new StringBuilder();
            // Every non-empty text outside the minimap is listed, with button labels in brackets
            // and " (off)" after disabled ones, e.g. "[Крутить] (off)" while the wheel spins.
            foreach (TMP_Text text in UnityEngine.Object.FindObjectsOfType<TMP_Text>())
                if (text.text.Length > 0 && text.GetComponentInParent<Minimap>() == null)
                    screen.AppendLine(text.GetComponentInParent<Button>() is Button button
                        ? "[" + text.text + "]" + (button.interactable ? "" : " (off)") : text.text);
            // Next come a status line, then each status effect with its time left rounded up (4.2
            // s shows as 5 s, and none when m_ttl is 0) and its tooltip on one line, then each
            // player pin with its icon and name colour.
            screen.AppendLine("Health " + Local.GetHealth() + "/" + Local.GetMaxHealth() + ", team " + Plugin.LocalTeam +
                ", marker " + Minimap.instance.m_smallMarker.GetComponentInChildren<Image>().color);
            foreach (StatusEffect effect in Local.GetSEMan().GetStatusEffects())
                screen.AppendLine("Effect " + effect.m_name + (effect.m_ttl > 0f ? " (" + Math.Ceiling(effect.GetRemainingTime()) + " s)" : "") +
                    (effect.m_tooltip == null ? "" : ": " + effect.m_tooltip.Replace("\n", " ")));
            foreach (Minimap.PinData pin in Minimap.instance.GetPlayerPins())
                screen.AppendLine("Pin " + pin.m_name + " at " + pin.m_pos + ", icon " + (pin.m_iconElement.overrideSprite?.name ?? "default") +
                    ", name " + pin.m_NamePinData.PinNameText.color);
            return screen.ToString();
        }

        /// <summary>
        /// Only EngineLoop is cleared; the GameObjects built by the constructor are left as they
        /// are.
        /// </summary>
        public void Dispose() => EngineLoop.Clear();
    }
}

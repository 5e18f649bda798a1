/*
 * Assigns each player of a world to one of three teams, gives each team passive perks and a
 * cooldown-limited ability, manages named player groups, and colours map markers by team. The
 * server holds the state: a per-world roster file maps accounts to teams, a per-world JSON file
 * holds groups, and a balanced team is rolled only for a living player standing near the start
 * temple. Clients report every 2 s and get roster results, team updates, ability effects,
 * cooldowns and heals through named RPCs registered on each new peer; the host takes the same
 * paths by direct calls. Harmony hooks installed in Awake feed the local team into movement,
 * skills, status effects, damage, minimap pins and input blocking while the roulette is open.
 * Static session state is cleared when ZNet wakes or a client loses a connection.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using SoftReferenceableAssets;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace NorriRio
{
    /// <summary>
    /// The soft dependency only makes BepInEx load this plugin after the named plugin when that one
    /// is installed; it is not required.
    /// </summary>
    [BepInPlugin("com.pelrelor.norririo", "Teams Roulette", "0.3.14")]
    [BepInDependency("PerfectMapIcons", DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Three team sprites indexed by the team value minus one, so their order has to follow the
        /// Team enum. Left null without a graphics device, and that null switches off all map icon
        /// work.
        /// </summary>
        private Sprite[] _mapIcons;
        private bool _cloudEffectWarningIssued;
        /// <summary>
        /// Set only once the soft reference has been loaded, so OnDestroy releases only what was
        /// actually loaded.
        /// </summary>
        private bool _blobEffectLoaded;
        private RouletteUI _ui;
        /// <summary>
        /// Compared with Player.m_localPlayer every frame; a difference means a new character or a
        /// logout and resets the per-player timers.
        /// </summary>
        private Player _lastPlayer;
        /// <summary>
        /// Character the server last confirmed through a roster result. Until it equals the current
        /// player's id, Update skips spawn checks, team effects, immunity cleaning and the ability
        /// key.
        /// </summary>
        private ZDOID _rosterCharacter;
        /// <summary>
        /// Unscaled time before which CheckSpawn does nothing, set 1 s after a spawn check is
        /// queued.
        /// </summary>
        private float _spawnAt;
        private Player _spawnPlayer;
        private bool _spawnWaitLogged;
        /// <summary>
        /// Throttle for temple polling in CheckSpawn, which re-arms it 0.5 s ahead on each pass.
        /// </summary>
        private float _nextTempleCheck;
        private float _nextTeamEffectCheck;
        private float _nextBroadcast;
        private float _nextClean;
        /// <summary>
        /// End times of the wolf speed buff and the draugr damage guard. Both use scaled Time.time,
        /// unlike the unscaled throttles around them.
        /// </summary>
        private float _wolfBuffEnd;
        private float _draugrGuardEnd;
        /// <summary>
        /// Last world uid seen. A different non-zero uid counts as a world change; it is reset to 0
        /// only once ZNet is gone.
        /// </summary>
        private long _worldId;
        private bool _mapWarningIssued;
        /// <summary>
        /// First-seen colour of each local marker image, so the tint can be undone when the team
        /// becomes None. Cleared when a minimap starts, since its images are new.
        /// </summary>
        private readonly Dictionary<Image, Color> _localMarkerColors = new Dictionary<Image, Color>();
        /// <summary>
        /// Fallback asset for the cloud visual, used only when ZNetScene has no prefab of that
        /// name.
        /// </summary>
        private SoftReference<GameObject> _blobEffect = new SoftReference<GameObject>(new AssetID(3415906257u, 1427547377u, 2829533878u, 248755859u));
        private readonly Harmony _harmony = new Harmony("com.pelrelor.norririo");
        private readonly SpawnGate _spawnGate = new SpawnGate();
        /// <summary>
        /// Maps a poison or burning status effect to the attacker of the hit that last fed it. The
        /// weak table lets an entry vanish with its effect.
        /// </summary>
        private static readonly ConditionalWeakTable<StatusEffect, DamageSource> DamageSources =
            new ConditionalWeakTable<StatusEffect, DamageSource>();
        /// <summary>
        /// Hit that RPC_Damage is handling right now. The prefix saves the previous value and the
        /// finalizer restores it, so nested calls unwind correctly.
        /// </summary>
        private static HitData _incomingHit;
        /// <summary>
        /// Poison or burning effect whose UpdateStatusEffect is running; damage applied during that
        /// call is credited through DamageSources.
        /// </summary>
        private static StatusEffect _tickingEffect;
        /// <summary>
        /// RPC names shared by server and clients; both sides must register and invoke the exact
        /// same strings or the calls never match.
        /// </summary>
        private const string TeamReport = "PTR_TeamReport_4";
        private const string TeamUpdate = "PTR_TeamUpdate_3";
        private const string AbilityRequest = "PTR_AbilityRequest_3";
        private const string AbilityEffect = "PTR_AbilityEffect_3";
        private const string CooldownUpdate = "PTR_CooldownUpdate_3";
        private const string KillReport = "PTR_KillReport_3";
        private const string HealEffect = "PTR_HealEffect_3";
        /// <summary>
        /// Bumped by every ResetSession. Coroutines capture it at start and stop once it changes,
        /// so no cloud or kill check outlives its session.
        /// </summary>
        private static int _session;
        /// <summary>
        /// Server-side ability cooldown end times in Unix seconds, keyed by account and character
        /// profile id. For remote peers the account part is the socket host name.
        /// </summary>
        private static readonly Dictionary<(string Account, long Character), long> Cooldowns =
            new Dictionary<(string, long), long>();
        /// <summary>
        /// Profile id of each uid's character at its last roster sync; ActivateAbility refuses a
        /// remote peer whose current profile differs.
        /// </summary>
        private static readonly Dictionary<long, long> TeamProfiles = new Dictionary<long, long>();
        /// <summary>
        /// Victims already rewarded in this session; a victim earns a heal at most once.
        /// </summary>
        private static readonly HashSet<ZDOID> RewardedKills = new HashSet<ZDOID>();
        /// <summary>
        /// Number of one-second cloud damage ticks; ConfirmKill also uses it as its count of 0.2 s
        /// polls, about 2 s in all.
        /// </summary>
        internal const int CloudDurationSeconds = 10;
        private const string GroupRequest = "PTR_GroupRequest_1";
        private const string GroupReply = "PTR_GroupReply_1";
        private const string GroupTags = "PTR_GroupTags_1";
        /// <summary>
        /// Action codes sent with GroupRequest. Replies to SearchGroups carry the same code and all
        /// other replies carry 0.
        /// </summary>
        private const int CreateGroup = 1, SearchGroups = 2, JoinGroup = 3, LeaveGroup = 4;
        /// <summary>
        /// Group name per player uid, rebuilt from every tags payload and shown under hover names.
        /// </summary>
        private static readonly Dictionary<long, string> GroupNames = new Dictionary<long, string>();
        /// <summary>
        /// Cached groups file and its path; LoadGroups rereads the disk only when the path changes
        /// or the cache was dropped after a failed save.
        /// </summary>
        private static GroupFile _groups;
        /// <summary>
        /// The host's group account as of its last successful tag broadcast, mirroring
        /// syncedGroupAccount kept for each remote peer.
        /// </summary>
        private static string _groupsPath, _ownGroup, _hostGroupAccount;
        private static bool _groupLeader;
        /// <summary>
        /// The group menu popup being shown, whose buttons LabelGroupMenu renames; cleared when
        /// either button is pressed.
        /// </summary>
        private static YesNoPopup _groupMenuPopup;
        /// <summary>
        /// Container of the per-group buttons in the list popup, destroyed whenever the popup is
        /// reset or hidden.
        /// </summary>
        private static GameObject _groupRows;
        private const string RollRequest = "PTR_Roll_4";
        private const string RosterResult = "PTR_RosterResult_4";
        /// <summary>
        /// Team per player uid. The server fills it from the roster and clients mirror it from
        /// TeamUpdate; GetTeam uses it for every player except the local one.
        /// </summary>
        internal static readonly Dictionary<long, Team> RemoteTeams = new Dictionary<long, Team>();
        /// <summary>
        /// Account to team mapping read from the roster file, with ordinal key comparison.
        /// </summary>
        private static readonly Dictionary<string, Team> Roster = new Dictionary<string, Team>(StringComparer.Ordinal);
        /// <summary>
        /// Path the roster was last loaded from. While it matches, LoadRoster skips the read; it is
        /// nulled on session reset so the next load rereads the file.
        /// </summary>
        private static string _rosterPath;
        /// <summary>
        /// Reflection handles to private Minimap fields; each can be null, which is why every use
        /// goes through a null-conditional.
        /// </summary>
        private static readonly FieldInfo PlayerPinsField = AccessTools.Field(typeof(Minimap), "m_playerPins");
        private static readonly FieldInfo PlayerInfosField = AccessTools.Field(typeof(Minimap), "m_tempPlayerInfo");
        private static readonly FieldInfo AllPinsField = AccessTools.Field(typeof(Minimap), "m_pins");
        private static readonly FieldInfo PinUpdateField = AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");
        internal static Plugin Instance;
        internal static ConfigEntry<KeyCode> AbilityKey;
        internal static ConfigEntry<float> PoisonDamage;
        internal bool MenuVisible => _ui != null && _ui.IsOpen;
        internal Sprite TeamIcon(Team team) => _ui == null ? null : _ui.GetTeamIcon(team);
        internal void LogWarning(string text) => Logger.LogWarning(text);
        internal static bool IsSpinning => Instance != null && Instance.MenuVisible;
        /// <summary>
        /// The local team always comes from the player's custom data, never from RemoteTeams.
        /// </summary>
        internal static Team LocalTeam => Player.m_localPlayer == null ? Team.None : GetTeam(Player.m_localPlayer);
        /// <summary>
        /// White for Wolves, green for Slimes, red for anything else, Draugr and None included;
        /// tint paths check for None before calling.
        /// </summary>
        internal static Color TeamColor(Team team) => team == Team.Wolves ? Color.white : team == Team.Slimes ? new Color(.34f, .94f, .36f) : new Color(.93f, .21f, .19f);

        /// <summary>
        /// Finalizer of RPC_Damage; it puts the outer hit back even when the method throws.
        /// </summary>
        private static void EndIncomingDamage(HitData __state) => _incomingHit = __state;
        /// <summary>
        /// Prefix on SE_Poison.AddDamage. The attacker is recorded only when the added amount is at
        /// least the damage still left: adding 20 with 15 left records the current attacker, while
        /// adding 10 keeps the earlier source.
        /// </summary>
        private static void TrackPoison(SE_Poison __instance, float __0, float ___m_damageLeft)
        {
            if (__0 >= ___m_damageLeft) RecordDamageSource(__instance);
        }
        /// <summary>
        /// Postfix on the fire and spirit damage adders; the source is updated only when the call
        /// reports success.
        /// </summary>
        private static void TrackBurning(SE_Burning __instance, bool __result)
        {
            if (__result) RecordDamageSource(__instance);
        }
        /// <summary>
        /// Takes the attacker of the RPC_Damage hit being processed; when no hit is in flight it
        /// stores ZDOID.None.
        /// </summary>
        private static void RecordDamageSource(StatusEffect effect)
        {
            DamageSources.GetOrCreateValue(effect).Attacker = _incomingHit?.m_attacker ?? ZDOID.None;
        }
        /// <summary>
        /// Prefix on the poison and burning update; the previous ticking effect goes to __state so
        /// the finalizer can restore it.
        /// </summary>
        private static void BeginDamageTick(StatusEffect __instance, out StatusEffect __state)
        {
            __state = _tickingEffect;
            _tickingEffect = __instance;
        }
        private static void EndDamageTick(StatusEffect __state) => _tickingEffect = __state;

        /// <summary>
        /// Prefix on Character.ApplyDamage. __state holds the health before the hit on the owning
        /// machine and 0 elsewhere; a 0 turns off both this prefix's work and the postfix.
        /// </summary>
        private static void BeforeAppliedDamage(Character __instance, HitData hit, out float __state)
        {
            __state = __instance.IsOwner() ? __instance.GetHealth() : 0f;
            if (__state <= 0f || hit == null)
                return;
            // Slimes players take no poison damage, whatever the source.
            if (__instance is Player target && GetTeam(target) == Team.Slimes)
                hit.m_damage.m_poison = 0f;
            // Damage-over-time ticks arrive without an attacker, so the recorded source is copied
            // in. That lets AfterAppliedDamage credit kills made by poison or burning.
            if (!hit.HaveAttacker() && _tickingEffect != null &&
                (hit.m_hitType == HitData.HitType.Poisoned || hit.m_hitType == HitData.HitType.Burning) &&
                DamageSources.TryGetValue(_tickingEffect, out DamageSource source))
                hit.m_attacker = source.Attacker;
        }

        /// <summary>
        /// Postfix that fires only on the hit that takes an owned character from above zero health
        /// to zero or below. For example, 6 health and an 8 poison tick from a Draugr player gives
        /// 0, and the kill is reported.
        /// </summary>
        private static void AfterAppliedDamage(Character __instance, HitData hit, float __state)
        {
            if (__state <= 0f || hit == null || !hit.HaveAttacker() || __instance.GetHealth() > 0f)
                return;
            if (RemoteTeams.TryGetValue(hit.m_attacker.UserID, out Team team) && team == Team.Draugr)
                Instance?.ReportKill(__instance.GetZDOID(), hit.m_attacker);
        }

        private void Awake()
        {
            Instance = this;
            // Cooldown and key are the player's own settings; the description's 20 minutes matches
            // the 1200 s used by ActivateAbility.
            AbilityKey = Config.Bind("Controls", "AbilityKey", KeyCode.BackQuote,
                "Клавиша способности: BackQuote = ` (Ё), F8 = F8. Личная настройка игрока; перезарядка 20 минут. None отключает клавишу.");
            // Text describing the ability key is rebuilt whenever the setting changes at runtime.
            AbilityKey.SettingChanged += delegate { TeamEffects.RefreshKeyDescriptions(); };
            // Read only where the ability is activated, on the server, and sent to clients inside
            // AbilityEffect, so the server's value is the one that counts.
            PoisonDamage = Config.Bind("Balance", "PoisonCloudDamagePerSecond", 5f,
                "Базовый урон ядом за один секундный тик облака, до учёта сопротивления и брони. Используется значение сервера.");
            _ui = gameObject.AddComponent<RouletteUI>();
            // A headless process has no graphics device, so icons are not loaded and _mapIcons
            // stays null.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
                _mapIcons = new[] { RouletteUI.ReadIcon("MapSlimes"), RouletteUI.ReadIcon("MapWolves"), RouletteUI.ReadIcon("MapDraugr") };
            // Hooks go in before the commands are registered; Hook logs and skips any target it
            // cannot find.
            InstallHooks();
            TeamCommands.Register();
            Logger.LogInfo("Teams Roulette 0.3.14 loaded");
        }

        private void OnDestroy()
        {
            // Removes every patch made under this plugin's Harmony id.
            _harmony.UnpatchSelf();
            if (_blobEffectLoaded) _blobEffect.Release();
            if (_mapIcons != null)
                foreach (Sprite sprite in _mapIcons)
                    if (sprite != null)
                    {
                        // Both the texture and the sprite are destroyed.
                        Destroy(sprite.texture);
                        Destroy(sprite);
                    }
            // Clears the static reference only if no other instance has replaced it.
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Patches one method by name. firstParam chooses an overload by its first parameter type,
        /// patch methods are looked up by name as non-public statics of Plugin, and priority
        /// applies only to the postfix. Any failure is logged and that hook is skipped.
        /// </summary>
        private void Hook(Type type, string name, string prefix = null, string postfix = null,
            Type firstParam = null, string finalizer = null, int priority = Priority.Normal)
        {
            try
            {
                // With no firstParam the first declared method of that name wins, which matters
                // when the type has overloads.
                MethodInfo original = AccessTools.GetDeclaredMethods(type).FirstOrDefault(m =>
                    m.Name == name && (firstParam == null || m.GetParameters().Length != 0 && m.GetParameters()[0].ParameterType == firstParam));
                if (original == null) { Logger.LogWarning("Hook not found: " + type.Name + '.' + name); return; }
                HarmonyMethod pre = prefix == null ? null : new HarmonyMethod(typeof(Plugin).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static));
                HarmonyMethod post = postfix == null ? null : new HarmonyMethod(typeof(Plugin).GetMethod(postfix, BindingFlags.NonPublic | BindingFlags.Static));
                if (post != null) post.priority = priority;
                HarmonyMethod final = finalizer == null ? null : new HarmonyMethod(typeof(Plugin).GetMethod(finalizer, BindingFlags.NonPublic | BindingFlags.Static));
                _harmony.Patch(original, pre, post, null, final);
            }
            catch (Exception ex) { Logger.LogWarning("Hook failed: " + type.Name + '.' + name + ": " + ex.Message); }
        }

        private void InstallHooks()
        {
            // Each new ZNet, for hosting or joining, starts a fresh session.
            Hook(typeof(ZNet), "Awake", postfix: nameof(ResetSession));
            // Every new connection gets its RPC handlers; the Disconnect overload is chosen by its
            // ZNetPeer parameter.
            Hook(typeof(ZNet), "OnNewConnection", postfix: nameof(RegisterPeer), firstParam: typeof(ZNetPeer));
            Hook(typeof(ZNet), "Disconnect", postfix: nameof(PeerDisconnected), firstParam: typeof(ZNetPeer));
            // Effects are registered both when ObjectDB wakes and when it copies another database,
            // so both paths get the team effects.
            Hook(typeof(ObjectDB), "Awake", postfix: nameof(ObjectDBReady));
            Hook(typeof(ObjectDB), "CopyOtherDB", postfix: nameof(ObjectDBReady));
            // Prefixes on ResetUI and Hide clear the extra group buttons before the popup is
            // reused or closed.
            Hook(typeof(UnifiedPopup), "ResetUI", nameof(ClearGroupRows));
            Hook(typeof(UnifiedPopup), "Hide", nameof(ClearGroupRows));
            Hook(typeof(UnifiedPopup), "ShowWarning", postfix: nameof(ConfigureGroupList));
            Hook(typeof(UnifiedPopup), "ShowYesNo", postfix: nameof(LabelGroupMenu));
            Hook(typeof(Player), "GetHoverName", postfix: nameof(AddGroupToHoverName));
            Hook(typeof(Player), "OnSpawned", postfix: nameof(PlayerSpawned));
            // These four hooks freeze movement, look, attacks and camera capture while the
            // roulette is open.
            Hook(typeof(Player), "TakeInput", nameof(TakeInput));
            Hook(typeof(PlayerController), "TakeInput", nameof(ControllerTakeInput));
            Hook(typeof(Player), "SetMouseLook", nameof(BlockMouseLook));
            Hook(typeof(Player), "PlayerAttackInput", nameof(BlockAttackInput));
            Hook(typeof(GameCamera), "UpdateMouseCapture", nameof(BlockCamera));
            // Last-priority postfixes run after other postfixes on these methods, so the team
            // icons are applied last.
            Hook(typeof(Minimap), "UpdatePins", postfix: nameof(UpdatePlayerPins), priority: Priority.Last);
            Hook(typeof(Minimap), "Start", postfix: nameof(MapStart), priority: Priority.Last);
            Hook(typeof(Skills), "RaiseSkill", nameof(RaiseSkill));
            Hook(typeof(Skills), nameof(Skills.GetSkillLevel), postfix: nameof(GetSkillLevel));
            Hook(typeof(Player), "GetRunSpeedFactor", postfix: nameof(RunSpeed));
            Hook(typeof(SEMan), "ApplyStatusEffectSpeedMods", postfix: nameof(WolfSpeed));
            // The AddStatusEffect overload taking an int hash, the one BlockNegativeStatus reads.
            Hook(typeof(SEMan), nameof(SEMan.AddStatusEffect), nameof(BlockNegativeStatus), null, typeof(int));
            Hook(typeof(SEMan), "ModifyRunStaminaDrain", postfix: nameof(RunDrain));
            Hook(typeof(SEMan), "ModifyHealthRegen", postfix: nameof(HealthRegen));
            Hook(typeof(SEMan), "ModifySwimStaminaUsage", postfix: nameof(SwimDrain));
            // The prefix scales jump force and the finalizer puts it back, even when Jump throws.
            Hook(typeof(Character), "Jump", nameof(JumpBefore), finalizer: nameof(JumpAfter));
            Hook(typeof(Character), nameof(Character.Damage), nameof(OutgoingDamage), null, typeof(HitData));
            // Prefix and postfix share __state, the health before the hit.
            Hook(typeof(Character), "ApplyDamage", nameof(BeforeAppliedDamage), nameof(AfterAppliedDamage), typeof(HitData));
            Hook(typeof(SE_Poison), nameof(SE_Poison.AddDamage), nameof(TrackPoison));
            Hook(typeof(SE_Burning), "AddFireDamage", postfix: nameof(TrackBurning));
            Hook(typeof(SE_Burning), "AddSpiritDamage", postfix: nameof(TrackBurning));
            // Prefix and finalizer bracket each poison or burning update, so _tickingEffect is set
            // only during that update.
            Hook(typeof(SE_Poison), nameof(StatusEffect.UpdateStatusEffect), nameof(BeginDamageTick), finalizer: nameof(EndDamageTick));
            Hook(typeof(SE_Burning), nameof(StatusEffect.UpdateStatusEffect), nameof(BeginDamageTick), finalizer: nameof(EndDamageTick));
            // The RPC_Damage overload whose first parameter is the sender id; the prefix reads the
            // hit and the finalizer restores _incomingHit.
            Hook(typeof(Character), "RPC_Damage", nameof(IncomingDamage), null, typeof(long), nameof(EndIncomingDamage));
        }

        /// <summary>
        /// A failure to register effects is logged and does not abort ObjectDB setup.
        /// </summary>
        private static void ObjectDBReady(ObjectDB __instance)
        {
            try
            {
                TeamEffects.Register(__instance);
            }
            catch (Exception ex)
            {
                Instance?.Logger.LogWarning("Team effect registration failed: " + ex);
            }
        }

        private static bool TryGetTemplePosition(out Vector3 position)
        {
            position = Vector3.zero;
            if (ZoneSystem.instance == null || ZNet.instance == null) return false;
            // Reports false until the start temple location and its icon are known.
            return ZoneSystem.instance.GetLocationIcon("StartTemple", out position);
        }

        /// <summary>
        /// False when there is no network, no world, or a world uid of 0.
        /// </summary>
        private static bool TryGetWorldId(out long id)
        {
            id = 0L;
            ZNet network = ZNet.instance;
            if (network == null) return false;
            World world = network.GetWorld();
            if (world == null) return false;
            id = world.m_uid;
            return id != 0L;
        }

        /// <summary>
        /// Custom-data key holding the local team for this world, e.g. "NorriRio.team.v1." plus the
        /// uid; null when no world is loaded, so callers must check.
        /// </summary>
        private static string WorldKey() => TryGetWorldId(out long worldId)
            ? "NorriRio.team.v1." + worldId.ToString(CultureInfo.InvariantCulture) : null;

        private static string CooldownKey() => TryGetWorldId(out long worldId)
            ? "NorriRio.cooldown.v1." + worldId.ToString(CultureInfo.InvariantCulture) : null;

        /// <summary>
        /// Bumps the session so running coroutines stop, then drops every piece of per-connection
        /// state: teams, groups, roster cache, cooldowns, profiles and rewarded kills.
        /// </summary>
        private static void ResetSession()
        {
            _session++;
            RemoteTeams.Clear();
            _groups = null; _groupsPath = null;
            GroupNames.Clear(); _ownGroup = null; _groupLeader = false; _groupMenuPopup = null; _hostGroupAccount = null;
            _rosterPath = null;
            Roster.Clear();
            // Forgetting the confirmed character makes Update wait for a fresh roster result
            // before team features resume.
            if (Instance != null) Instance._rosterCharacter = ZDOID.None;
            Cooldowns.Clear();
            TeamProfiles.Clear();
            RewardedKills.Clear();
            TeamCommands.Reset();
            // Forces the minimap to redraw pins without the old team icons.
            RequestMapRefresh();
        }

        /// <summary>
        /// On the server this removes the leaving peer's profile and team, tells the remaining
        /// peers the team is now None, and resends group tags. On a client any disconnect resets
        /// the whole session.
        /// </summary>
        private static void PeerDisconnected(ZNetPeer __0)
        {
            if (ZNet.instance.IsServer())
            {
                TeamProfiles.Remove(__0.m_uid);
                SendGroupTags();
                if (RemoteTeams.Remove(__0.m_uid))
                {
                    RequestMapRefresh();
                    // Sent only when the peer actually had a team.
                    SendTeamUpdate(__0.m_uid, Team.None);
                }
                TeamCommands.PeerDisconnected(__0);
            }
            else
                ResetSession();
        }

        /// <summary>
        /// Server handlers are closures per peer, each holding its own snapshot timer and last
        /// synced group account. Client handlers accept calls only from the server connection.
        /// </summary>
        private static void RegisterGameplayPeer(ZNetPeer peer)
        {
            if (ZNet.instance.IsServer())
            {
                float nextMapSnapshot = 0f;
                string syncedGroupAccount = null;
                // Each client report carries its stored cooldown. The handler may send a team
                // snapshot, resyncs group tags on change, syncs and answers with the roster team
                // (roll false), then merges the cooldown.
                peer.m_rpc.Register<long>(TeamReport, (rpc, cooldown) =>
                {
                    if (!peer.IsReady()) return;
                    // Reports come every 2 s but the full team table goes out at most every 5 s,
                    // so roughly every third report.
                    if (Time.unscaledTime >= nextMapSnapshot)
                    {
                        nextMapSnapshot = Time.unscaledTime + 5f;
                        foreach (KeyValuePair<long, Team> team in RemoteTeams)
                            rpc.Invoke(TeamUpdate, team.Key, (int)team.Value);
                    }
                    // Nothing more happens until the peer has an owned character and the roster
                    // file loads.
                    if (!TryCharacter(peer.m_uid, out ZDOID character, out ZDO characterData) || !LoadRoster())
                        return;
                    string groupAccount = GroupAccount(peer.m_uid);
                    // Recorded only after a successful broadcast, so a failed one is retried on
                    // the next report.
                    if (groupAccount != null && groupAccount != syncedGroupAccount && SendGroupTags())
                        syncedGroupAccount = groupAccount;
                    string account = Account(peer.m_uid);
                    if (string.IsNullOrEmpty(account)) return;
                    Roster.TryGetValue(account, out Team rosterTeam);
                    SyncRosterTeam(peer.m_uid, characterData, rosterTeam);
                    SendRosterResult(peer.m_uid, character, rosterTeam, false);
                    (string Account, long Character) cooldownKey = (account,
                        characterData.GetLong(ZDOVars.s_playerID, 0L));
                    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // A client's cooldown is taken only if it lies in the future and at most 1200
                    // s ahead, and Math.Max never shortens the server's record. With now at 1000,
                    // 2100 is accepted and 2300 ignored.
                    if (cooldownKey.Character != 0L && cooldown > now && cooldown <= now + 1200L)
                    {
                        Cooldowns.TryGetValue(cooldownKey, out long recorded);
                        Cooldowns[cooldownKey] = Math.Max(recorded, cooldown);
                    }
                });
                // Kill reports carry the reporting peer's uid so AcceptKill can check that the
                // reporter owns the victim.
                peer.m_rpc.Register<ZDOID>(RollRequest, (rpc, id) => ResolveRoll(peer.m_uid, id));
                peer.m_rpc.Register(AbilityRequest, rpc => Instance?.ActivateAbility(peer.m_uid));
                peer.m_rpc.Register<ZDOID, ZDOID>(KillReport, (rpc, victim, attacker) =>
                    Instance?.AcceptKill(peer.m_uid, victim, attacker));
            }
            else
            {
                peer.m_rpc.Register<ZDOID, int, bool>(RosterResult, (rpc, id, team, roll) =>
                {
                    // Each client handler drops calls that do not come over the server connection.
                    if (rpc == ZNet.instance.GetServerRPC())
                        ReceiveRosterResult(id, (Team)team, roll);
                });
                peer.m_rpc.Register<long, int>(TeamUpdate, (rpc, uid, value) =>
                {
                    if (rpc == ZNet.instance.GetServerRPC())
                        UpdateRemoteTeam(uid, (Team)value);
                });
                peer.m_rpc.Register<int, ZDOID, Vector3, float>(AbilityEffect, (rpc, team, caster, position, damage) =>
                {
                    if (rpc == ZNet.instance.GetServerRPC())
                        Instance?.PlayAbility((Team)team, caster, position, damage);
                });
                peer.m_rpc.Register<long, bool>(CooldownUpdate, (rpc, until, notify) =>
                {
                    if (rpc == ZNet.instance.GetServerRPC())
                        StoreCooldown(until, notify);
                });
                peer.m_rpc.Register<ZDOID>(HealEffect, (rpc, killer) =>
                {
                    if (rpc == ZNet.instance.GetServerRPC())
                        HealKiller(killer);
                });
            }
        }

        /// <summary>
        /// Clients receive the same update many times, so the map redraws only when a uid's team
        /// actually changes or is removed.
        /// </summary>
        private static void UpdateRemoteTeam(long uid, Team team)
        {
            if (team == Team.None)
            {
                if (RemoteTeams.Remove(uid)) RequestMapRefresh();
                return;
            }
            if (RemoteTeams.TryGetValue(uid, out Team current) && current == team) return;
            RemoteTeams[uid] = team;
            RequestMapRefresh();
        }

        /// <summary>
        /// Used from outside this class. It succeeds only if the uid still controls that exact
        /// character and the roster file saves, and only then is the team broadcast.
        /// </summary>
        internal static bool PublishAssignment(long uid, ZDOID character, Team team)
        {
            if (!TryCharacter(uid, out ZDOID currentCharacter, out ZDO data) || currentCharacter != character ||
                !SaveAssignment(Account(uid), team))
                return false;
            SyncRosterTeam(uid, data, team);
            return true;
        }

        /// <summary>
        /// Updates this machine's table before telling the peers.
        /// </summary>
        private static void PublishTeam(long uid, Team team)
        {
            UpdateRemoteTeam(uid, team);
            SendTeamUpdate(uid, team);
        }

        /// <summary>
        /// Goes to every ready peer, the player concerned included, so each client's RemoteTeams
        /// holds its own entry too.
        /// </summary>
        private static void SendTeamUpdate(long uid, Team team)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady()) peer.m_rpc.Invoke(TeamUpdate, uid, (int)team);
        }

        /// <summary>
        /// Runs every 2 s. A client reports to the server, which answers with its roster result.
        /// The host has no server connection, so it resolves its own roster and group directly.
        /// </summary>
        private void BroadcastTeam()
        {
            ZNet network = ZNet.instance;
            if (network == null) return;
            if (network.IsServer())
            {
                // The host reports to itself through direct calls, with roll false so no roulette
                // result is faked.
                long localUid = ZNet.GetUID();
                if (TryCharacter(localUid, out ZDOID localCharacter, out ZDO localCharacterData) && LoadRoster())
                {
                    string groupAccount = GroupAccount(localUid);
                    if (groupAccount != null && groupAccount != _hostGroupAccount && SendGroupTags())
                        _hostGroupAccount = groupAccount;
                    string account = Account(localUid);
                    if (string.IsNullOrEmpty(account)) return;
                    Roster.TryGetValue(account, out Team rosterTeam);
                    SyncRosterTeam(localUid, localCharacterData, rosterTeam);
                    ReceiveRosterResult(localCharacter, rosterTeam, false);
                }
            }
            else network.GetServerRPC()?.Invoke(TeamReport, ReadCooldown());
        }

        /// <summary>
        /// The local uid uses the local character id and a remote uid uses its peer's character
        /// once ready. It succeeds only when the ZDO exists and is owned by that uid, so a
        /// character id counts only for its current owner.
        /// </summary>
        internal static bool TryCharacter(long uid, out ZDOID id, out ZDO zdo)
        {
            ZNet network = ZNet.instance;
            ZNetPeer peer = uid == ZNet.GetUID() ? null : network.GetPeer(uid);
            id = uid == ZNet.GetUID() ? network.LocalPlayerCharacterID :
                peer != null && peer.IsReady() ? peer.m_characterID : ZDOID.None;
            zdo = id.IsNone() ? null : ZDOMan.instance?.GetZDO(id);
            return zdo != null && zdo.GetOwner() == uid;
        }

        /// <summary>
        /// Falls back to max health, then to 1, so a ZDO with no health value counts as alive.
        /// </summary>
        private static float ReadHealth(ZDO character) =>
            character.GetFloat(ZDOVars.s_health, character.GetFloat(ZDOVars.s_maxHealth, 1f));

        /// <summary>
        /// Returns 0 when there is no world, no player, no entry or an unparsable value.
        /// </summary>
        private static long ReadCooldown()
        {
            string key = CooldownKey();
            Player player = Player.m_localPlayer;
            return key != null && player != null && player.m_customData.TryGetValue(key, out string value) &&
                   long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long cooldown)
                ? cooldown : 0L;
        }

        /// <summary>
        /// Stores the end time in the player's custom data and, if notify is set and time remains,
        /// shows minutes and seconds left: 125 s shows as 2 and 5.
        /// </summary>
        private static void StoreCooldown(long until, bool notify = true)
        {
            Player player = Player.m_localPlayer;
            string key = CooldownKey();
            if (player == null || key == null) return;
            player.m_customData[key] = until.ToString(CultureInfo.InvariantCulture);
            long remaining = until - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (notify && remaining > 0)
                player.Message(MessageHud.MessageType.Center,
                    $"Способность: осталось {remaining / 60} мин {remaining % 60} сек");
        }

        /// <summary>
        /// The host activates directly; a client only asks, and the server decides.
        /// </summary>
        private void UseAbility()
        {
            ZNet network = ZNet.instance;
            if (network == null) return;
            if (network.IsServer())
                ActivateAbility(ZNet.GetUID());
            else
                network.GetServerRPC()?.Invoke(AbilityRequest);
        }

        /// <summary>
        /// Server-only activation. The caster must control its character, be alive and hold a team;
        /// a remote caster's profile must also match the one last synced.
        /// </summary>
        private void ActivateAbility(long uid)
        {
            ZNet network = ZNet.instance;
            if (network == null || !network.IsServer() ||
                !TryCharacter(uid, out ZDOID caster, out ZDO casterData) ||
                ReadHealth(casterData) <= 0f || !RemoteTeams.TryGetValue(uid, out Team team))
                return;
            long profile = casterData.GetLong(ZDOVars.s_playerID, 0L);
            // A profile of 0 means no character data yet and blocks activation.
            if (profile == 0L || (uid != ZNet.GetUID() &&
                (!TeamProfiles.TryGetValue(uid, out long active) || active != profile)))
                return;
            (string, long) cooldownKey = (uid == ZNet.GetUID() ? string.Empty : network.GetPeer(uid).m_socket.GetHostName(), profile);
            Cooldowns.TryGetValue(cooldownKey, out long cooldown);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (uid == ZNet.GetUID())
                cooldown = Math.Max(cooldown, Math.Min(ReadCooldown(), now + 1200L));
            // Still cooling down: the caster gets the end time again with notify on, so the
            // remaining time is shown and nothing fires.
            if (cooldown > now)
            {
                if (uid == ZNet.GetUID()) StoreCooldown(cooldown);
                else network.GetPeer(uid)?.m_rpc.Invoke(CooldownUpdate, cooldown, true);
                return;
            }
            // Starts a 20-minute cooldown: now + 1200 s.
            cooldown = now + 1200L;
            Cooldowns[cooldownKey] = cooldown;
            // The host takes its live position; a remote caster's position comes from its ZDO.
            Vector3 center = uid == ZNet.GetUID() && Player.m_localPlayer != null
                ? Player.m_localPlayer.transform.position
                : casterData.GetPosition();
            float poison = PoisonDamage.Value;
            // NaN, infinite or negative config values become 0, which the cloud loop treats as no
            // damage.
            if (float.IsNaN(poison) || float.IsInfinity(poison) || poison < 0f) poison = 0f;
            // A Draugr effect goes only to the caster's peer; Slimes and Wolves effects go to
            // every ready peer. The host then plays it locally as well.
            foreach (ZNetPeer peer in network.GetPeers())
                if (peer.IsReady() && (team != Team.Draugr || peer.m_uid == uid))
                    peer.m_rpc.Invoke(AbilityEffect, (int)team, caster, center, poison);
            PlayAbility(team, caster, center, poison);
            // On success the new cooldown is stored silently; notify false avoids the time
            // message.
            if (uid == ZNet.GetUID())
            {
                string key = CooldownKey();
                if (key != null) Player.m_localPlayer.m_customData[key] = cooldown.ToString(CultureInfo.InvariantCulture);
            }
            else
                network.GetPeer(uid)?.m_rpc.Invoke(CooldownUpdate, cooldown, false);
        }

        /// <summary>
        /// Runs on every machine that receives the effect. Slimes start a damage cloud everywhere,
        /// Wolves within 20 m of the centre (or the caster) get a 12 s speed buff, and only a
        /// Draugr caster gets a 10 s guard.
        /// </summary>
        private void PlayAbility(Team team, ZDOID caster, Vector3 center, float damage)
        {
            Player player = Player.m_localPlayer;
            bool localCaster = player != null && player.GetZDOID() == caster;
            if (team == Team.Slimes)
            {
                if (localCaster)
                    TeamEffects.Ability(player, team);
                // Every receiving machine runs the cloud, but each one damages only the characters
                // it owns.
                StartCoroutine(CloudDamage(caster, center, damage, _session));
            }
            else if (player != null && !player.IsDead() && LocalTeam == team)
            {
                if (team == Team.Wolves && (localCaster || Vector3.Distance(player.transform.position, center) <= 20f))
                {
                    _wolfBuffEnd = Time.time + 12f;
                    TeamEffects.Ability(player, team);
                }
                else if (team == Team.Draugr && localCaster)
                {
                    _draugrGuardEnd = Time.time + 10f;
                    TeamEffects.Ability(player, team);
                }
            }
        }

        /// <summary>
        /// Up to 10 one-second ticks of poison in a 5 m radius. The loop stops on a new session,
        /// when the caster's ZDO shows no health, or once the caster is known to be on another
        /// team.
        /// </summary>
        private IEnumerator CloudDamage(ZDOID caster, Vector3 center, float damage, int session)
        {
            for (int second = 0; second < CloudDurationSeconds; second++)
            {
                if (session != _session) yield break;
                ZDO casterData = ZDOMan.instance?.GetZDO(caster);
                if (casterData != null && ReadHealth(casterData) <= 0f) yield break;
                // A caster missing from RemoteTeams does not stop the cloud; only a known
                // non-Slimes team does.
                if (RemoteTeams.TryGetValue(caster.UserID, out Team current) && current != Team.Slimes) yield break;
                CloudVisual(center);
                // Iterates a copy because applying damage can change the character list.
                foreach (Character target in Character.GetAllCharacters().ToArray())
                {
                    // Only characters owned here are hit, so each target takes at most one tick
                    // per machine; the caster and anything beyond 5 m are skipped.
                    if (damage <= 0f || target == null || !target.IsOwner() || target.IsDead() ||
                        target.GetZDOID() == caster || Vector3.Distance(target.transform.position, center) > 5f)
                        continue;
                    // Slimes players and players with PvP off are never harmed by the cloud.
                    if (target is Player targetPlayer &&
                        (GetTeam(targetPlayer) == Team.Slimes || !targetPlayer.IsPVPEnabled()))
                        continue;
                    HitData hit = new HitData();
                    hit.m_attacker = caster;
                    hit.m_point = target.GetCenterPoint();
                    hit.m_damage.m_poison = damage;
                    hit.m_hitType = HitData.HitType.Poisoned;
                    // Resistances first, then armour: a player's own body armour, or for creatures
                    // the world-level base armour when the world level is above 0.
                    hit.ApplyResistance(target.GetDamageModifiers(null), out HitData.DamageModifier modifier);
                    if (target is Player)
                        hit.ApplyArmor(target.GetBodyArmor());
                    else if (Game.m_worldLevel > 0)
                        hit.ApplyArmor(Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC);
                    // Goes through ApplyDamage, so the hooks on it also see the cloud's hits with
                    // the caster set as attacker.
                    target.ApplyDamage(hit, true, false, modifier);
                }
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// The host accepts the kill itself; a client forwards it to the server.
        /// </summary>
        private void ReportKill(ZDOID victim, ZDOID attacker)
        {
            ZNet network = ZNet.instance;
            if (network == null) return;
            if (network.IsServer())
                AcceptKill(ZNet.GetUID(), victim, attacker);
            else
                network.GetServerRPC()?.Invoke(KillReport, victim, attacker);
        }

        /// <summary>
        /// Rejects empty or self kills and victims already rewarded. It requires that the reporter
        /// owns the victim and that the attacker still controls that exact character as a Draugr. A
        /// victim already at zero health is rewarded at once; otherwise a poll starts.
        /// </summary>
        private void AcceptKill(long reporter, ZDOID victim, ZDOID attacker)
        {
            if (victim.IsNone() || attacker.IsNone() || victim == attacker || RewardedKills.Contains(victim)) return;
            ZDO target = ZDOMan.instance?.GetZDO(victim);
            if (target == null || target.GetOwner() != reporter ||
                !TryCharacter(attacker.UserID, out ZDOID currentAttacker, out _) || currentAttacker != attacker ||
                !RemoteTeams.TryGetValue(attacker.UserID, out Team team) || team != Team.Draugr)
                return;
            if (target.GetFloat(ZDOVars.s_health, 1f) <= 0f)
            {
                RewardKill(victim, attacker);
                return;
            }
            // Health may not have reached the victim's ZDO yet, so ConfirmKill polls it.
            StartCoroutine(ConfirmKill(victim, attacker, reporter, _session));
        }

        /// <summary>
        /// Polls every 0.2 s in real time, 10 times, about 2 s in all. It gives up if the victim's
        /// ownership changes or the session ends.
        /// </summary>
        private IEnumerator ConfirmKill(ZDOID victim, ZDOID attacker, long reporter, int session)
        {
            for (int i = 0; i < CloudDurationSeconds && session == _session; i++)
            {
                yield return new WaitForSecondsRealtime(.2f);
                ZDO target = ZDOMan.instance?.GetZDO(victim);
                if (target == null || target.GetOwner() != reporter) yield break;
                if (target.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                {
                    RewardKill(victim, attacker);
                    yield break;
                }
            }
        }

        /// <summary>
        /// Rechecks the attacker, because time may have passed since AcceptKill. RewardedKills.Add
        /// comes last, so a victim is marked only when a heal is actually sent.
        /// </summary>
        private static void RewardKill(ZDOID victim, ZDOID attacker)
        {
            if (!TryCharacter(attacker.UserID, out ZDOID currentAttacker, out _) || currentAttacker != attacker ||
                !RemoteTeams.TryGetValue(attacker.UserID, out Team team) || team != Team.Draugr || !RewardedKills.Add(victim))
                return;
            if (attacker.UserID == ZNet.GetUID())
                HealKiller(attacker);
            else
                ZNet.instance.GetPeer(attacker.UserID)?.m_rpc.Invoke(HealEffect, attacker);
        }

        /// <summary>
        /// Heals 10 only if this machine's player is that attacker, alive and still a Draugr.
        /// </summary>
        private static void HealKiller(ZDOID attacker)
        {
            Player player = Player.m_localPlayer;
            if (player != null && player.GetZDOID() == attacker && !player.IsDead() && LocalTeam == Team.Draugr)
                player.Heal(10f, true);
        }

        /// <summary>
        /// Reads the per-world groups file under the config folder, or starts empty if it is
        /// missing. The cache is reused while the path matches, and a parse error or a null list
        /// gives false.
        /// </summary>
        private static bool LoadGroups()
        {
            if (!TryGetWorldId(out long worldId)) return false;
            string path = Path.Combine(Paths.ConfigPath, "TeamsRoulette", worldId + ".groups.json");
            if (_groupsPath == path && _groups != null) return true;
            try
            {
                _groups = File.Exists(path) ? JsonUtility.FromJson<GroupFile>(File.ReadAllText(path)) : new GroupFile();
                _groupsPath = path;
                return _groups?.Groups != null;
            }
            catch (Exception ex) { Instance.LogWarning("Groups load failed: " + ex.Message); return false; }
        }

        /// <summary>
        /// Writes a temp file and then replaces or moves it into place, so the old file is never
        /// left half written. On failure the cache is dropped, so the next load rereads the disk
        /// and the unsaved change is lost.
        /// </summary>
        private static bool SaveGroups()
        {
            string temp = _groupsPath + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_groupsPath));
                File.WriteAllText(temp, JsonUtility.ToJson(_groups, true));
                if (File.Exists(_groupsPath)) File.Replace(temp, _groupsPath, null);
                else File.Move(temp, _groupsPath);
                return true;
            }
            catch (Exception ex)
            {
                _groups = null;
                Instance.LogWarning("Groups save failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The server accepts group requests only from ready peers; clients accept replies and tags
        /// only over the server connection.
        /// </summary>
        private static void RegisterGroupPeer(ZNetPeer peer)
        {
            if (ZNet.instance.IsServer())
                peer.m_rpc.Register<int, string>(GroupRequest, (rpc, action, value) => { if (peer.IsReady()) HandleGroupRequest(peer.m_uid, action, value); });
            else
            {
                peer.m_rpc.Register<int, string>(GroupReply, (rpc, action, value) =>
                {
                    if (rpc == ZNet.instance.GetServerRPC()) ShowGroupReply(action, value);
                });
                peer.m_rpc.Register<string>(GroupTags, (rpc, tags) => { if (rpc == ZNet.instance.GetServerRPC()) ReadGroupTags(tags); });
            }
        }

        /// <summary>
        /// Prefers the platform user id, of the local user or of the matching entry in the player
        /// list. Otherwise it falls back to "profile:" plus the character profile id, for example
        /// "profile:42". Null when the uid controls no character or has no profile.
        /// </summary>
        private static string GroupAccount(long uid)
        {
            if (!TryCharacter(uid, out ZDOID id, out ZDO zdo)) return null;
            if (uid == ZNet.GetUID()) { Splatform.PlatformUserID local = UserInfo.GetLocalUser().UserId; if (local.IsValid) return local.ToString(); }
            else foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                    if (info.m_characterID == id && info.m_userInfo.m_id.IsValid)
                        return info.m_userInfo.m_id.ToString();
            long profile = zdo.GetLong(ZDOVars.s_playerID, 0L);
            return profile == 0L ? null : "profile:" + profile.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// For an account like "Steam_765", a group member stored as the bare number "765" is
        /// rewritten to the prefixed form, as long as no group holds the prefixed form yet.
        /// </summary>
        private static void MigrateSteamGroupKey(string account)
        {
            if (!account.StartsWith("Steam_", StringComparison.Ordinal)) return;
            // Six is the length of the "Steam_" prefix.
            string oldKey = account.Substring(6);
            if (!ulong.TryParse(oldKey, out _) || FindGroup(account) != null) return;
            Group group = FindGroup(oldKey);
            if (group == null) return;
            // Replaced in place, so the member's position and any leadership carry over.
            group.Members[group.Members.IndexOf(oldKey)] = account;
            if (group.Leader == oldKey) group.Leader = account;
            // A failed save here drops the cache, which is why callers load groups again after
            // migrating.
            SaveGroups();
        }

        /// <summary>
        /// First group listing the account; it expects _groups to be loaded.
        /// </summary>
        private static Group FindGroup(string account) => _groups.Groups.Find(group => group.Members.Contains(account));

        /// <summary>
        /// Builds one row per ready peer plus the host as uid, tab, group name, tab, 1 for the
        /// leader or 0. It applies the rows locally and sends them to every ready peer, and returns
        /// false only if groups cannot be loaded.
        /// </summary>
        private static bool SendGroupTags()
        {
            if (!LoadGroups()) return false;
            ZNet network = ZNet.instance;
            List<string> rows = new List<string>();
            foreach (long uid in network.GetPeers().Where(peer => peer.IsReady()).Select(peer => peer.m_uid).Append(ZNet.GetUID()))
            {
                string account = GroupAccount(uid); if (account == null) continue; MigrateSteamGroupKey(account);
                // Migration may have dropped the cache through a failed save, so groups are loaded
                // again before the lookup.
                if (!LoadGroups()) return false;
                Group group = FindGroup(account);
                if (group != null) rows.Add(uid + "\t" + group.Name + "\t" + (group.Leader == account ? "1" : "0"));
            }
            string payload = string.Join("\n", rows);
            ReadGroupTags(payload);
            foreach (ZNetPeer peer in network.GetPeers()) if (peer.IsReady()) peer.m_rpc.Invoke(GroupTags, payload);
            return true;
        }

        /// <summary>
        /// Replaces all tags at once; rows without exactly three columns or a numeric uid are
        /// skipped, and an empty payload clears every tag.
        /// </summary>
        private static void ReadGroupTags(string payload)
        {
            GroupNames.Clear(); _ownGroup = null; _groupLeader = false;
            foreach (string row in payload.Split('\n'))
            {
                string[] columns = row.Split('\t');
                long uid;
                if (columns.Length == 3 && long.TryParse(columns[0], out uid))
                {
                    GroupNames[uid] = columns[1];
                    if (uid == ZNet.GetUID()) { _ownGroup = columns[1]; _groupLeader = columns[2] == "1"; }
                }
            }
        }

        /// <summary>
        /// After trimming: 1 to 32 characters made of letters, digits, spaces, hyphens or
        /// underscores. "Red Wolves" passes and "a.b" fails.
        /// </summary>
        private static bool ValidGroupName(string value)
        {
            string name = value?.Trim();
            return !string.IsNullOrEmpty(name) && name.Length <= 32 &&
                name.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_');
        }

        /// <summary>
        /// Runs on the server. A search works without an account, but any change needs one, because
        /// members are keyed by it.
        /// </summary>
        private static void HandleGroupRequest(long uid, int action, string value)
        {
            string account = GroupAccount(uid);
            string text = account == null && action != SearchGroups
                ? "Данные персонажа ещё загружаются. Повтори попытку." : ChangeGroup(account, action, value);
            // Search replies keep the search code so the client shows a list; every other reply
            // uses 0 and shows as a plain message.
            int replyAction = action == SearchGroups ? SearchGroups : 0;
            if (uid == ZNet.GetUID()) ShowGroupReply(replyAction, text);
            else ZNet.instance.GetPeer(uid)?.m_rpc.Invoke(GroupReply, replyAction, text);
        }

        /// <summary>
        /// Applies one group action and returns the text shown to the player. A search returns
        /// names joined by newlines, sorted case-insensitively, and an empty string when there are
        /// none or loading failed.
        /// </summary>
        private static string ChangeGroup(string account, int action, string value)
        {
            if (!LoadGroups()) return action == SearchGroups ? "" : "Список команд недоступен.";
            string name = (value ?? "").Trim();
            if (action == SearchGroups)
                return string.Join("\n", _groups.Groups.Select(group => group.Name).OrderBy(groupName => groupName, StringComparer.OrdinalIgnoreCase));
            MigrateSteamGroupKey(account);
            if (!LoadGroups()) return "Список команд недоступен.";

            Group current = FindGroup(account);
            // Joining the group you are already in changes nothing but still refreshes the tags.
            if (action == JoinGroup && current != null && string.Equals(current.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                SendGroupTags();
                return "Ты уже в этой команде.";
            }

            // Leaving removes the member; an empty group is deleted, and otherwise leadership
            // passes to the first remaining member if the leaver led.
            if (action == LeaveGroup)
            {
                if (current == null) return "Ты ещё не в команде.";
                current.Members.Remove(account);
                if (current.Members.Count == 0) _groups.Groups.Remove(current);
                else if (current.Leader == account) current.Leader = current.Members[0];
            }
            else
            {
                // Creating or joining requires leaving the current group first, and names are
                // matched without regard to case.
                if (current != null) return "Сначала выйди из текущей команды.";
                if (!ValidGroupName(name)) return "Введи название до 32 символов.";
                Group group = _groups.Groups.Find(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
                if (action == CreateGroup)
                {
                    if (group != null) return "Команда с таким названием уже есть.";
                    group = new Group { Name = name, Leader = account };
                    _groups.Groups.Add(group);
                }
                else if (action != JoinGroup || group == null) return "Команда не найдена.";
                group.Members.Add(account);
            }
            // Tags are broadcast only after the file is saved, so peers never see a change that
            // failed to persist.
            if (!SaveGroups()) return "Не удалось сохранить команды.";
            SendGroupTags();
            return action == LeaveGroup ? "Ты вышел из команды." : action == CreateGroup ? "Команда создана." : "Ты вступил в команду.";
        }

        /// <summary>
        /// The host handles its own request directly; a client sends it to the server.
        /// </summary>
        private static void RequestGroup(int action, string value = "")
        {
            ZNet network = ZNet.instance;
            if (network == null) return;
            if (network.IsServer()) HandleGroupRequest(ZNet.GetUID(), action, value);
            else network.GetServerRPC()?.Invoke(GroupRequest, action, value);
        }

        /// <summary>
        /// A member sees a leave prompt. Others see a prompt whose yes button opens name entry for
        /// a new group and whose no button searches; those buttons are renamed through
        /// LabelGroupMenu.
        /// </summary>
        private static void OpenGroupMenu()
        {
            if (!UnifiedPopup.IsAvailable() || UnifiedPopup.IsVisible()) return;
            if (_ownGroup != null)
                Choice(_ownGroup, (_groupLeader ? "Ты лидер команды. " : "") + "Выйти из команды?",
                    () => RequestGroup(LeaveGroup), () => { });
            else
                Choice("Команды", "Создай свою команду или найди команду других игроков.",
                    () => Entry("Создать команду", "Введи название команды.", ValidGroupName,
                        name => RequestGroup(CreateGroup, name)),
                    () => RequestGroup(SearchGroups), true);
        }

        /// <summary>
        /// Both callbacks clear the tracked popup and pop it before running the action, so the
        /// action can push its own popup.
        /// </summary>
        private static void Choice(string title, string body, Action yes, Action no, bool useGroupLabels = false)
        {
            YesNoPopup popup = new YesNoPopup(title, body, delegate
            {
                _groupMenuPopup = null;
                UnifiedPopup.Pop();
                yes();
            }, delegate
            {
                _groupMenuPopup = null;
                UnifiedPopup.Pop();
                no();
            });
            if (useGroupLabels)
                _groupMenuPopup = popup;
            UnifiedPopup.Push(popup);
        }

        /// <summary>
        /// Postfix on ShowYesNo that renames the two buttons only for the group menu popup, leaving
        /// every other yes/no prompt unchanged.
        /// </summary>
        private static void LabelGroupMenu(YesNoPopup popup, TMP_Text ___buttonRightText, TMP_Text ___buttonLeftText)
        {
            if (!ReferenceEquals(popup, _groupMenuPopup))
                return;
            ___buttonRightText.text = "Создать команду";
            ___buttonLeftText.text = "Поиск команд";
        }

        /// <summary>
        /// Cancel just pops. Submit runs only for valid input and pops before submitting.
        /// </summary>
        private static void Entry(string title, string body, Func<string, bool> valid, Action<string> submit)
        {
            UnifiedPopup.Push(new TextEntryPopup(title, body, "", UnifiedPopup.Pop, value => valid(value),
                value => { if (valid(value)) { UnifiedPopup.Pop(); submit(value); } }));
        }

        /// <summary>
        /// A non-empty search result opens the paged list; an empty one or any other reply shows a
        /// plain warning.
        /// </summary>
        private static void ShowGroupReply(int action, string text)
        {
            if (Player.m_localPlayer == null || !UnifiedPopup.IsAvailable()) return;
            if (action == SearchGroups && !string.IsNullOrEmpty(text))
                ShowGroupList(text.Split('\n'));
            else
                UnifiedPopup.Push(new WarningPopup("Команды", action == SearchGroups ? "Команды не найдены." : text, UnifiedPopup.Pop));
        }

        /// <summary>
        /// Mutable holder needed because ConditionalWeakTable values must be reference types.
        /// </summary>
        private sealed class DamageSource
        {
            public ZDOID Attacker;
        }

        /// <summary>
        /// Serialized with JsonUtility, which needs public fields. Leader holds an account key that
        /// is also in Members.
        /// </summary>
        [Serializable]
        private sealed class Group
        {
            public string Name;
            public string Leader;
            public List<string> Members = new List<string>();
        }

        [Serializable]
        private sealed class GroupFile
        {
            public List<Group> Groups = new List<Group>();
        }

        /// <summary>
        /// Carries the names and the page offset; its rows are drawn by the ConfigureGroupList
        /// postfix.
        /// </summary>
        private sealed class GroupListPopup : WarningPopup
        {
            public readonly string[] Names;
            public readonly int Offset;

            public GroupListPopup(string[] names, int offset) : base("Список команд", "", UnifiedPopup.Pop)
            {
                Names = names;
                Offset = offset;
            }
        }

        private static void ShowGroupList(string[] names)
        {
            UnifiedPopup.Push(new GroupListPopup(names, 0));
        }

        /// <summary>
        /// Deactivates before destroying, because Destroy takes effect at the end of the frame and
        /// the rows should disappear at once.
        /// </summary>
        private static void ClearGroupRows()
        {
            if (_groupRows == null)
                return;
            _groupRows.SetActive(false);
            Destroy(_groupRows);
            _groupRows = null;
        }

        /// <summary>
        /// Postfix on ShowWarning for group list popups only. Under the body text it adds up to
        /// three buttons cloned from the centre button, 35 px apart, then turns the centre button
        /// into Next or Close.
        /// </summary>
        private static void ConfigureGroupList(WarningPopup popup, Button ___buttonCenter, TMP_Text ___bodyText)
        {
            if (!(popup is GroupListPopup list))
                return;
            _groupRows = new GameObject("PTR_GroupRows", typeof(RectTransform));
            RectTransform area = (RectTransform)_groupRows.transform;
            area.SetParent(___bodyText.rectTransform, false);
            area.anchorMin = area.anchorMax = new Vector2(.5f, 1f);
            area.pivot = new Vector2(.5f, 1f);
            area.anchoredPosition = Vector2.zero;
            area.sizeDelta = new Vector2(250f, 128f);

            // Pages of three: with 7 names, offset 3 shows names 4 to 6 and, since 6 is less than
            // 7, a Next button; offset 6 shows one name and Close.
            string[] visible = list.Names.Skip(list.Offset).Take(3).ToArray();
            for (int i = 0; i < visible.Length; i++)
            {
                string name = visible[i];
                // Cloned so the rows keep the game's button style.
                Button button = Instantiate(___buttonCenter, area, false);
                RectTransform rect = (RectTransform)button.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(.5f, 1f);
                rect.pivot = new Vector2(.5f, 1f);
                rect.anchoredPosition = new Vector2(0f, -i * 35f);
                rect.sizeDelta = new Vector2(242f, 30f);
                TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
                RectTransform labelRect = label.rectTransform;
                // The label is moved under the button root and stretched to it with small insets.
                labelRect.SetParent(rect, false);
                labelRect.SetAsLastSibling();
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = new Vector2(10f, 2f);
                labelRect.offsetMax = new Vector2(-10f, -2f);
                labelRect.localScale = Vector3.one;
                labelRect.localRotation = Quaternion.identity;
                label.font = ___bodyText.font;
                label.fontSharedMaterial = ___bodyText.fontSharedMaterial;
                label.color = Color.white;
                label.canvasRenderer.SetAlpha(1f);
                label.alignment = TextAlignmentOptions.Center;
                label.margin = Vector4.zero;
                label.richText = false;
                label.raycastTarget = false;
                label.enableWordWrapping = false;
                label.overflowMode = TextOverflowModes.Ellipsis;
                label.fontSize = 18f;
                label.fontSizeMin = 11f;
                label.fontSizeMax = 18f;
                label.enableAutoSizing = true;
                label.text = name;
                label.enabled = true;
                label.gameObject.SetActive(true);
                // A fresh event object drops every listener copied from the centre button, so a
                // row only joins its group.
                button.onClick = new Button.ButtonClickedEvent();
                // name is declared inside the loop, so each button captures its own group name.
                button.onClick.AddListener(() => { UnifiedPopup.Pop(); RequestGroup(JoinGroup, name); });
            }
            if (list.Offset + 3 < list.Names.Length)
            {
                // Next replaces the centre button's listeners and opens the following page.
                ___buttonCenter.GetComponentInChildren<TMP_Text>().text = "Далее";
                ___buttonCenter.onClick.RemoveAllListeners();
                ___buttonCenter.onClick.AddListener(() =>
                {
                    UnifiedPopup.Pop();
                    UnifiedPopup.Push(new GroupListPopup(list.Names, list.Offset + 3));
                });
            }
            else ___buttonCenter.GetComponentInChildren<TMP_Text>().text = "Закрыть";
        }

        /// <summary>
        /// Adds the group name in small white text under the player's hover name.
        /// </summary>
        private static void AddGroupToHoverName(Player __instance, ref string __result)
        {
            if (GroupNames.TryGetValue(__instance.GetZDOID().UserID, out string group))
                __result += "\n<color=#FFFFFF><size=50%>" + group + "</size></color>";
        }

        /// <summary>
        /// The local player's team is read from custom data and only accepted as 1 to 3. Any other
        /// player's team comes from RemoteTeams by the uid that owns its ZDO; errors give None.
        /// </summary>
        internal static Team GetTeam(Player player)
        {
            if (player == null) return Team.None;
            if (player == Player.m_localPlayer)
            {
                string key = WorldKey();
                if (key != null && player.m_customData != null &&
                    player.m_customData.TryGetValue(key, out string value) &&
                    int.TryParse(value, out int team) && team >= 1 && team <= 3)
                    return (Team)team;
                return Team.None;
            }
            try
            {
                ZNetView view = player.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.GetZDO() != null)
                {
                    long uid = view.GetZDO().m_uid.UserID;
                    if (RemoteTeams.TryGetValue(uid, out Team team)) return team;
                }
            }
            catch { }
            return Team.None;
        }

        /// <summary>
        /// Order matters only in that all three sets of handlers are in place for the new peer.
        /// </summary>
        private static void RegisterPeer(ZNetPeer __0)
        {
            TeamCommands.RegisterPeer(__0);
            RegisterGameplayPeer(__0);
            RegisterGroupPeer(__0);
        }

        /// <summary>
        /// Stores a team for this world. It returns false without a player, world key or real team.
        /// A same-team call returns replace, and a different team is refused unless replace is set,
        /// so a wheel result cannot overwrite an existing team.
        /// </summary>
        internal bool SetLocalTeam(Team selected, bool replace = false, bool keepWheel = false)
        {
            Player player = Player.m_localPlayer;
            string key = WorldKey();
            if (player == null || key == null || player.m_customData == null || selected == Team.None)
                return false;

            Team current = GetTeam(player);
            if (current == selected)
                return replace;
            if (!replace && current != Team.None)
                return false;

            player.m_customData[key] = ((int)selected).ToString(CultureInfo.InvariantCulture);
            // A team now exists, so any pending spawn check must not open the roulette.
            _spawnGate.Cancel();
            if (replace)
            {
                // Replacing closes the wheel unless keepWheel is set, ends running buffs and
                // clears the old team's ability.
                if (!keepWheel && _ui != null && _ui.IsOpen) _ui.Close();
                _wolfBuffEnd = _draugrGuardEnd = 0f;
                TeamEffects.ClearAbility(player, current);
            }
            TeamEffects.Ensure(player, selected);
            TintOwnMarker();
            RequestMapRefresh();
            Logger.LogInfo("Selected team " + selected + " for world " + WorldKey());
            return true;
        }

        /// <summary>
        /// Arms the spawn gate for this player; the first check can run 1 s later.
        /// </summary>
        private void QueueSpawnCheck(Player player)
        {
            _spawnPlayer = player;
            _spawnGate.Start();
            _spawnAt = Time.unscaledTime + 1f;
            _nextTempleCheck = 0f;
            _spawnWaitLogged = false;
            Logger.LogInfo("Spawn check queued; waiting for world, intro completion and StartTemple data.");
        }

        /// <summary>
        /// Polled from Update at most every 0.5 s after the initial delay. SpawnGate decides from
        /// readiness, intro state, existing team and the player's distance to the temple.
        /// </summary>
        private void CheckSpawn(Player player, bool worldReady)
        {
            if (!_spawnGate.Pending || Time.unscaledTime < _spawnAt || Time.unscaledTime < _nextTempleCheck)
                return;
            _nextTempleCheck = Time.unscaledTime + 0.5f;
            // The temple is looked up only when the world is ready and no intro or cutscene is
            // playing.
            bool intro = player.InIntro() || player.InCutscene();
            Vector3 temple = Vector3.zero;
            bool hasTemple = worldReady && !intro && TryGetTemplePosition(out temple);
            Vector3 playerPosition = player.transform.position;
            SpawnDecision decision = _spawnGate.Evaluate(
                worldReady, intro, LocalTeam != Team.None, hasTemple,
                playerPosition.x, playerPosition.z, temple.x, temple.z);
            if (decision == SpawnDecision.Wait)
            {
                // The wait reason is logged once per queued check, not on every poll.
                if (!_spawnWaitLogged)
                    Logger.LogInfo("Spawn check waiting: worldReady=" + worldReady +
                        "; intro=" + intro + "; templeReady=" + hasTemple);
                _spawnWaitLogged = true;
                return;
            }
            Logger.LogInfo("Spawn check result: " + decision +
                "; role=" + (ZNet.instance.IsServer() ? "host/server" : "client"));
            if (decision == SpawnDecision.Open && _ui != null)
                _ui.Open();
        }

        /// <summary>
        /// Resets per-player state when the player or world changes, sends a team report every 2 s,
        /// and opens the group menu on J. Spawn checks, team effects, immunity cleaning and the
        /// ability key wait until the server has confirmed the current character.
        /// </summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            bool worldIsReady = TryGetWorldId(out long currentWorldId);
            // A world change needs a previously known uid, so the first world after start is not
            // treated as a change.
            bool newWorld = worldIsReady && _worldId != 0 && currentWorldId != _worldId;
            if (player != _lastPlayer || newWorld)
            {
                _lastPlayer = player;
                _nextBroadcast = 0f;
                _nextClean = 0f;
                _nextTeamEffectCheck = 0f;
                _wolfBuffEnd = _draugrGuardEnd = 0f;
                RequestMapRefresh();
                if (_ui != null && _ui.IsOpen) _ui.Close();
                if (player == null)
                {
                    _spawnGate.Cancel();
                    _spawnPlayer = null;
                }
                else if (_spawnPlayer != player || newWorld)
                    QueueSpawnCheck(player);
            }
            // A briefly missing world keeps the old uid; only a vanished ZNet clears it.
            if (worldIsReady)
                _worldId = currentWorldId;
            else if (ZNet.instance == null)
                _worldId = 0;
            // Runs every frame, even with no player or world.
            TeamCommands.ExpireAssignments();
            if (player == null || !worldIsReady)
                return;
            if (Time.unscaledTime >= _nextBroadcast)
            {
                _nextBroadcast = Time.unscaledTime + 2f;
                BroadcastTeam();
                TintOwnMarker();
            }
            if (!MenuVisible && !player.IsDead() && Input.GetKeyDown(KeyCode.J) && !IsUiBlocking())
                OpenGroupMenu();
            // Until a roster result names this character, nothing team-related runs for it.
            if (player.IsDead() || _rosterCharacter != player.GetZDOID()) return;
            CheckSpawn(player, worldIsReady);
            if (LocalTeam != Team.None && Time.unscaledTime >= _nextTeamEffectCheck)
            {
                _nextTeamEffectCheck = Time.unscaledTime + 1f;
                TeamEffects.Ensure(player, LocalTeam);
            }
            if (LocalTeam == Team.None)
                return;
            // Effects that got through anyway are removed every 0.4 s.
            if (Time.unscaledTime >= _nextClean)
            {
                _nextClean = Time.unscaledTime + 0.4f;
                CleanImmunities();
            }
            if (!MenuVisible && AbilityKey.Value != KeyCode.None &&
                Input.GetKeyDown(AbilityKey.Value) && !player.IsDead() && !IsUiBlocking())
                UseAbility();
        }

        /// <summary>
        /// True while chat, the map, a focused text field, a popup, the console, the menu, text
        /// input or the inventory is active, so key presses there do not trigger the ability or
        /// group menu.
        /// </summary>
        private static bool IsUiBlocking()
        {
            if (Chat.instance != null && (Chat.instance.HasFocus() ||
                Chat.instance.m_input != null && Chat.instance.m_input.gameObject.activeInHierarchy))
                return true;
            if (Minimap.IsOpen() || Minimap.InTextInput()) return true;
            GameObject selected = EventSystem.current?.currentSelectedGameObject;
            if (selected != null)
            {
                TMP_InputField tmpInput = selected.GetComponentInParent<TMP_InputField>();
                InputField input = selected.GetComponentInParent<InputField>();
                if (tmpInput != null && tmpInput.isFocused || input != null && input.isFocused) return true;
            }
            return UnifiedPopup.IsVisible() || Console.IsVisible() || Menu.IsVisible() ||
                TextInput.IsVisible() || InventoryGui.instance != null && InventoryGui.IsVisible();
        }

        /// <summary>
        /// Removes the status effect the local team is immune to; BlockNegativeStatus stops new
        /// ones, and this clears any already present.
        /// </summary>
        private void CleanImmunities()
        {
            if (Player.m_localPlayer == null) return;
            SEMan effects = Player.m_localPlayer.GetSEMan();
            if (effects == null) return;
            if (LocalTeam == Team.Slimes) effects.RemoveStatusEffect("Poison".GetStableHashCode(), true);
            if (LocalTeam == Team.Wolves) effects.RemoveStatusEffect("Cold".GetStableHashCode(), true);
            if (LocalTeam == Team.Draugr) effects.RemoveStatusEffect("Wet".GetStableHashCode(), true);
        }

        /// <summary>
        /// Every local spawn queues a spawn check and reapplies team effects right away.
        /// </summary>
        private static void PlayerSpawned(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Instance == null) return;
            Instance.QueueSpawnCheck(__instance);
            if (LocalTeam != Team.None) TeamEffects.Ensure(__instance, LocalTeam);
        }

        /// <summary>
        /// Returning false skips the original method and makes it report no input while the
        /// roulette is open.
        /// </summary>
        private static bool TakeInput(Player __instance, ref bool __result)
        {
            if (__instance == Player.m_localPlayer && IsSpinning)
            {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same block for the controller path, which reads its player from a private field.
        /// </summary>
        private static bool ControllerTakeInput(Player ___m_character, ref bool __result)
        {
            if (___m_character == Player.m_localPlayer && IsSpinning)
            {
                __result = false;
                return false;
            }
            return true;
        }

        private static void BlockMouseLook(Player __instance, ref Vector2 __0)
        {
            if (__instance == Player.m_localPlayer && IsSpinning)
                __0 = Vector2.zero;
        }

        /// <summary>
        /// Queued attacks are cancelled too, so none fires after the wheel closes.
        /// </summary>
        private static bool BlockAttackInput(Player __instance, ref float ___m_queuedAttackTimer,
            ref float ___m_queuedSecondAttackTimer)
        {
            if (__instance != Player.m_localPlayer || !IsSpinning) return true;
            ___m_queuedAttackTimer = ___m_queuedSecondAttackTimer = 0f;
            return false;
        }

        /// <summary>
        /// Skips the game's mouse capture and keeps the cursor visible during the spin.
        /// </summary>
        private static bool BlockCamera()
        {
            if (!IsSpinning) return true;
            RouletteUI.ShowCursor();
            return false;
        }

        /// <summary>
        /// A new minimap has new marker images, so cached colours are dropped before tinting.
        /// </summary>
        private static void MapStart(Minimap __instance)
        {
            if (Instance == null) return;
            Instance._localMarkerColors.Clear();
            Instance.TintOwnMarker();
        }

        private void TintOwnMarker()
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            Team team = LocalTeam;
            TintLocalMarker(map.m_smallMarker, team);
            TintLocalMarker(map.m_largeMarker, team);
        }

        /// <summary>
        /// The original colour is cached the first time an image is seen, so team None restores it
        /// exactly.
        /// </summary>
        private void TintLocalMarker(RectTransform marker, Team team)
        {
            if (marker == null) return;
            foreach (Image image in marker.GetComponentsInChildren<Image>(true))
            {
                if (!_localMarkerColors.TryGetValue(image, out Color original))
                {
                    original = image.color;
                    _localMarkerColors[image] = original;
                }
                image.color = team == Team.None ? original : TeamColor(team);
            }
        }

        /// <summary>
        /// A team shows its icon drawn in white. With no team, the override is removed only if it
        /// is one of this plugin's sprites, so overrides set by anything else stay.
        /// </summary>
        private void ApplyMapIcon(Image image, Team team)
        {
            if (image == null || _mapIcons == null) return;
            Sprite sprite = team == Team.None ? null : _mapIcons[(int)team - 1];
            if (sprite != null)
            {
                image.overrideSprite = sprite;
                image.color = Color.white;
            }
            else if (image.overrideSprite != null && Array.IndexOf(_mapIcons, image.overrideSprite) >= 0)
                image.overrideSprite = null;
        }

        /// <summary>
        /// Sets the minimap's private flag so it rebuilds its pins, which fires the
        /// UpdatePlayerPins postfix.
        /// </summary>
        private static void RequestMapRefresh()
        {
            if (Minimap.instance != null) PinUpdateField?.SetValue(Minimap.instance, true);
        }

        /// <summary>
        /// When the private player pin and player info lists exist, entries are paired by index.
        /// Otherwise every "Player" pin is matched to the nearest public player within 35 m who has
        /// not been used yet. Failures are logged once.
        /// </summary>
        private static void UpdatePlayerPins(Minimap __instance)
        {
            if (__instance == null || Instance == null || Instance._mapIcons == null) return;
            try
            {
                IList pins = PlayerPinsField?.GetValue(__instance) as IList;
                IList infos = PlayerInfosField?.GetValue(__instance) as IList;
                if (pins != null && infos != null)
                {
                    // The lists may differ in length, so only the common prefix is paired.
                    int count = Mathf.Min(pins.Count, infos.Count);
                    for (int i = 0; i < count; i++)
                    {
                        object pin = pins[i], data = infos[i];
                        if (pin == null || data == null) continue;
                        // The info type is known only at runtime, so its field is looked up on
                        // each entry.
                        FieldInfo characterField = AccessTools.Field(data.GetType(), "m_characterID");
                        if (characterField == null) continue;
                        if (!(characterField.GetValue(data) is ZDOID id)) continue;
                        ColorRemotePin(pin, id.UserID);
                    }
                    return;
                }

                IList allPins = AllPinsField?.GetValue(__instance) as IList;
                if (allPins == null || ZNet.instance == null) return;
                List<ZNet.PlayerInfo> characters = new List<ZNet.PlayerInfo>();
                ZNet.instance.GetOtherPublicPlayers(characters);
                HashSet<long> taken = new HashSet<long>();
                foreach (object pin in allPins)
                {
                    if (pin == null || !string.Equals(ReadField(pin, "m_type")?.ToString(), "Player", StringComparison.Ordinal) ||
                        !(ReadField(pin, "m_pos") is Vector3 position))
                        continue;
                    // Squared distance of 35 m, 1225, avoiding square roots.
                    float best = 35f * 35f;
                    long userId = 0;
                    foreach (ZNet.PlayerInfo character in characters)
                    {
                        long candidate = character.m_characterID.UserID;
                        if (taken.Contains(candidate)) continue;
                        float distance = (character.m_position - position).sqrMagnitude;
                        if (distance < best)
                        {
                            best = distance;
                            userId = candidate;
                        }
                    }
                    // A pin with no player within 35 m is left alone.
                    if (userId == 0) continue;
                    taken.Add(userId);
                    ColorRemotePin(pin, userId);
                }
            }
            catch (Exception ex)
            {
                if (Instance != null && !Instance._mapWarningIssued)
                {
                    Instance._mapWarningIssued = true;
                    Instance.Logger.LogWarning("Could not apply team map icons: " + ex.Message);
                }
            }
        }

        private static object ReadField(object source, string name) =>
            source == null ? null : AccessTools.Field(source.GetType(), name)?.GetValue(source);

        /// <summary>
        /// Sets the team icon, then colours the pin's name text if it exposes a writable Color
        /// property, found as a property or a field; with no team the name returns to white.
        /// </summary>
        private static void ColorRemotePin(object pin, long userId)
        {
            Image icon = ReadField(pin, "m_iconElement") as Image;
            if (icon == null)
                return;
            RemoteTeams.TryGetValue(userId, out Team team);
            Instance.ApplyMapIcon(icon, team);

            object data = ReadField(pin, "m_NamePinData");
            object nameText = data == null ? null :
                AccessTools.Property(data.GetType(), "PinNameText")?.GetValue(data) ?? ReadField(data, "PinNameText");
            if (nameText == null) return;
            PropertyInfo color = AccessTools.Property(nameText.GetType(), "color");
            if (color != null && color.CanWrite && color.PropertyType == typeof(Color))
                color.SetValue(nameText, team == Team.None ? Color.white : TeamColor(team));
        }

        /// <summary>
        /// Compares enum names, so skills are referred to by name.
        /// </summary>
        private static bool Matches(Skills.SkillType type, string name) =>
            type.ToString() == name;

        /// <summary>
        /// Prefix on RaiseSkill for the local player's skills only: team skills gain 30% more
        /// experience per raise, so a 1.0 raise becomes 1.3.
        /// </summary>
        private static void RaiseSkill(Skills __instance, Skills.SkillType __0, ref float __1)
        {
            if (__instance == null || Player.m_localPlayer == null || __instance != Player.m_localPlayer.GetSkills())
                return;
            Team team = LocalTeam;
            if ((team == Team.Slimes && (Matches(__0, "Jump") || Matches(__0, "Swim"))) ||
                (team == Team.Wolves && (Matches(__0, "Run") || Matches(__0, "Sneak"))) ||
                (team == Team.Draugr && Matches(__0, "Bows")))
                __1 *= 1.3f;
        }

        /// <summary>
        /// Draugr bow level is raised by 10 and capped at 100: 95 reads as 100.
        /// </summary>
        private static void GetSkillLevel(Skills __instance, Skills.SkillType __0, ref float __result)
        {
            if (__instance != null && Player.m_localPlayer != null && __instance == Player.m_localPlayer.GetSkills() &&
                LocalTeam == Team.Draugr && Matches(__0, "Bows"))
                __result = Mathf.Min(100f, __result + 10f);
        }

        /// <summary>
        /// Wolves run 10% faster permanently.
        /// </summary>
        private static void RunSpeed(Player __instance, ref float __result)
        {
            if (__instance != Player.m_localPlayer) return;
            if (LocalTeam == Team.Wolves) __result *= 1.10f;
        }

        /// <summary>
        /// A further 15% during the wolf buff, so about 1.10 × 1.15, roughly 1.27, while it lasts.
        /// </summary>
        private static void WolfSpeed(SEMan __instance, ref float __0)
        {
            Player player = Player.m_localPlayer;
            if (player != null && __instance == player.GetSEMan() && LocalTeam == Team.Wolves &&
                Instance != null && Time.time < Instance._wolfBuffEnd)
                __0 *= 1.15f;
        }

        /// <summary>
        /// Returning false skips AddStatusEffect, so the team's immune effect is never added to the
        /// local player.
        /// </summary>
        private static bool BlockNegativeStatus(SEMan __instance, int __0)
        {
            if (__instance == null || Player.m_localPlayer == null || __instance != Player.m_localPlayer.GetSEMan()) return true;
            Team team = LocalTeam;
            if (team == Team.Slimes && __0 == "Poison".GetStableHashCode()) return false;
            if (team == Team.Wolves && __0 == "Cold".GetStableHashCode()) return false;
            if (team == Team.Draugr && __0 == "Wet".GetStableHashCode()) return false;
            return true;
        }

        /// <summary>
        /// Wolves use 15% less running stamina; Slimes use 10% more when the fourth argument is
        /// true.
        /// </summary>
        private static void RunDrain(SEMan __instance, ref float __1, bool __3)
        {
            Player player = Player.m_localPlayer;
            if (player == null || __instance != player.GetSEMan()) return;
            Team team = LocalTeam;
            if (team == Team.Wolves) __1 *= .85f;
            if (team == Team.Slimes && __3) __1 *= 1.1f;
        }

        /// <summary>
        /// Draugr regenerate health at 80% of normal.
        /// </summary>
        private static void HealthRegen(SEMan __instance, ref float __0)
        {
            Player player = Player.m_localPlayer;
            if (player != null && __instance == player.GetSEMan() && LocalTeam == Team.Draugr)
                __0 *= .8f;
        }

        /// <summary>
        /// Slimes spend 25% less stamina swimming.
        /// </summary>
        private static void SwimDrain(SEMan __instance, ref float __1)
        {
            if (__instance != null && Player.m_localPlayer != null && __instance == Player.m_localPlayer.GetSEMan() && LocalTeam == Team.Slimes)
                __1 *= .75f;
        }

        /// <summary>
        /// Scales the local Slimes player's jump force by the square root of 1.15, about 1.072; the
        /// old force goes to __state for the finalizer.
        /// </summary>
        private static void JumpBefore(Character __instance, out float? __state)
        {
            __state = null;
            if (__instance == Player.m_localPlayer && LocalTeam == Team.Slimes)
            {
                __state = __instance.m_jumpForce;
                __instance.m_jumpForce *= Mathf.Sqrt(1.15f);
            }
        }

        private static void JumpAfter(Character __instance, float? __state)
        {
            if (__state.HasValue) __instance.m_jumpForce = __state.Value;
        }

        /// <summary>
        /// Applies only to hits by the local player on others. Slimes melee hits get an 8% chance
        /// of +8 poison. Wolves do 15% less with bows and crossbows and 10% more against targets
        /// under 30% health, so a bow shot at a target on 20% health is scaled by 0.935.
        /// </summary>
        private static void OutgoingDamage(Character __instance, HitData hit)
        {
            if (hit == null || Player.m_localPlayer == null || hit.GetAttacker() != Player.m_localPlayer || __instance == Player.m_localPlayer) return;
            Team team = LocalTeam;
            if (team == Team.Slimes && !hit.m_ranged && !Matches(hit.m_skill, "Bows") &&
                !Matches(hit.m_skill, "Crossbows") && !Matches(hit.m_skill, "ElementalMagic") && UnityEngine.Random.value < .08f)
                hit.m_damage.m_poison += 8f;
            if (team != Team.Wolves) return;
            float multiplier = hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows ? .85f : 1f;
            float maxHealth = __instance.GetMaxHealth();
            if (maxHealth > 0f && __instance.GetHealth() / maxHealth < .3f) multiplier *= 1.1f;
            if (multiplier != 1f) hit.m_damage.Modify(multiplier);
        }

        /// <summary>
        /// Prefix on RPC_Damage. It tracks the hit for poison and burning attribution, removes
        /// poison for Slimes, and cuts Draugr physical damage to 95%, or 76% while the local
        /// Draugr's guard lasts.
        /// </summary>
        private static void IncomingDamage(Character __instance, HitData hit, out HitData __state)
        {
            __state = _incomingHit;
            _incomingHit = hit;
            if (hit == null || !(__instance is Player player)) return;
            Team team = GetTeam(player);
            if (team == Team.Slimes) hit.m_damage.m_poison = 0f;
            if (team == Team.Draugr)
            {
                float multiplier = .95f;
                // The guard timer lives on the machine that cast it, so the extra cut applies only
                // to the local player.
                if (player == Player.m_localPlayer && Instance != null && Time.time < Instance._draugrGuardEnd)
                    multiplier *= .8f;
                hit.m_damage.m_blunt *= multiplier;
                hit.m_damage.m_slash *= multiplier;
                hit.m_damage.m_pierce *= multiplier;
                hit.m_damage.m_chop *= multiplier;
                hit.m_damage.m_pickaxe *= multiplier;
            }
        }

        /// <summary>
        /// Spawns a local-only cloud effect for 12 s. The prefab comes from ZNetScene, or from the
        /// soft reference, which is loaded once on first use; a missing prefab is logged once.
        /// </summary>
        private void CloudVisual(Vector3 center)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            GameObject prefab = ZNetScene.instance?.GetPrefab("vfx_blob_attack");
            if (prefab == null && _blobEffect.IsValid)
            {
                if (!_blobEffectLoaded)
                {
                    _blobEffect.Load();
                    _blobEffectLoaded = true;
                }
                prefab = _blobEffect.Asset;
            }
            if (prefab == null)
            {
                if (!_cloudEffectWarningIssued)
                {
                    _cloudEffectWarningIssued = true;
                    Logger.LogWarning("Could not load the Valheim prefab vfx_blob_attack.");
                }
                return;
            }
            // Turns off network view setup during Instantiate so the copy stays local, then
            // restores the old flag even if it throws.
            bool oldInit = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            GameObject cloud;
            try
            {
                cloud = Instantiate(prefab, center, Quaternion.identity);
            }
            finally { ZNetView.m_forceDisableInit = oldInit; }
            Destroy(cloud, 12f);
        }

        /// <summary>
        /// Reads rows of Base64 account, tab, team 1 to 3 from the per-world roster file. Any bad
        /// row fails the whole load and keeps the previous roster; the path is not stored, so the
        /// next call tries again.
        /// </summary>
        private static bool LoadRoster()
        {
            if (!TryGetWorldId(out long worldId)) return false;
            string path = Path.Combine(Paths.ConfigPath, "TeamsRoulette", worldId + ".roster");
            if (_rosterPath == path) return true;
            try
            {
                Dictionary<string, Team> loaded = new Dictionary<string, Team>(StringComparer.Ordinal);
                if (File.Exists(path))
                    foreach (string row in File.ReadLines(path))
                    {
                        string[] columns = row.Split('\t');
                        if (columns.Length != 2 || !int.TryParse(columns[1], out int team) || team < 1 || team > 3)
                            throw new InvalidDataException("Invalid roster row.");
                        loaded.Add(Encoding.UTF8.GetString(Convert.FromBase64String(columns[0])), (Team)team);
                    }
                Roster.Clear();
                foreach (KeyValuePair<string, Team> entry in loaded) Roster.Add(entry.Key, entry.Value);
                _rosterPath = path;
                return true;
            }
            catch (Exception ex) { Instance.LogWarning("Roster load failed: " + ex.Message); return false; }
        }

        /// <summary>
        /// The host uses its platform user id and a remote peer its socket host name; null when
        /// that peer is gone.
        /// </summary>
        private static string Account(long uid) => uid == ZNet.GetUID() ?
            UserInfo.GetLocalUser().UserId.ToString() : ZNet.instance.GetPeer(uid)?.m_socket.GetHostName();

        /// <summary>
        /// Writes account to team to the roster. An unchanged entry succeeds without writing. The
        /// file is written through a temp file and a replace, and on failure the in-memory entry
        /// goes back to its previous state.
        /// </summary>
        private static bool SaveAssignment(string account, Team team)
        {
            if (string.IsNullOrEmpty(account) || !LoadRoster()) return false;
            // changed here is true when the account already had an entry, which decides how to
            // roll back.
            bool changed = Roster.TryGetValue(account, out Team previous);
            if (changed && previous == team) return true;
            Roster[account] = team;
            string temp = _rosterPath + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_rosterPath));
                File.WriteAllLines(temp, Roster.Select(entry =>
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(entry.Key)) + '\t' + (int)entry.Value));
                if (File.Exists(_rosterPath)) File.Replace(temp, _rosterPath, null);
                else File.Move(temp, _rosterPath);
                return true;
            }
            catch (Exception ex)
            {
                if (changed) Roster[account] = previous; else Roster.Remove(account);
                Instance.LogWarning("Roster save failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Counts members per team and picks at random among the least-filled teams: counts of 2, 1
        /// and 1 tie teams 2 and 3, and randomIndex(2) chooses between them. Entries outside 1 to 3
        /// would break the count indexing.
        /// </summary>
        internal static Team PickTeam(IEnumerable<Team> roster, Func<int, int> randomIndex)
        {
            int[] counts = new int[3];
            foreach (Team team in roster) counts[(int)team - 1]++;
            int minimum = counts.Min();
            int[] tied = Enumerable.Range(0, counts.Length).Where(index => counts[index] == minimum).ToArray();
            return (Team)(tied[randomIndex(tied.Length)] + 1);
        }

        /// <summary>
        /// Called by the roulette UI; whenever no request can be made it gets Team.None back at
        /// once.
        /// </summary>
        internal void RequestRoll()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null)
            {
                if (_ui != null) _ui.FinishRequest(Team.None);
                return;
            }
            if (ZNet.instance.IsServer()) ResolveRoll(ZNet.GetUID(), player.GetZDOID());
            else
            {
                ZRpc server = ZNet.instance.GetServerRPC();
                if (server != null) server.Invoke(RollRequest, player.GetZDOID());
                else if (_ui != null) _ui.FinishRequest(Team.None);
            }
        }

        /// <summary>
        /// A stored team is returned as is. Without one, a team is rolled only when the player
        /// stands within the temple radius; a failed save turns the roll into None. A reply with
        /// roll true is always sent, so the wheel can stop.
        /// </summary>
        private static void ResolveRoll(long uid, ZDOID requested)
        {
            Team result = Team.None;
            string account = Account(uid);
            // No roll while a command assignment is pending for the uid, or for a dead or
            // mismatched character.
            if (!TeamCommands.IsAssigning(uid) && !string.IsNullOrEmpty(account) && TryCharacter(uid, out ZDOID current, out ZDO data) &&
                current == requested && ReadHealth(data) > 0f && LoadRoster())
            {
                if (!Roster.TryGetValue(account, out result) && TryGetTemplePosition(out Vector3 temple))
                {
                    Vector3 p = uid == ZNet.GetUID() ? Player.m_localPlayer.transform.position : data.GetPosition();
                    Vector2 delta = new Vector2(p.x - temple.x, p.z - temple.z);
                    if (delta.sqrMagnitude <= SpawnGate.TempleRadius * SpawnGate.TempleRadius)
                    {
                        result = PickTeam(Roster.Values, count => UnityEngine.Random.Range(0, count));
                        if (!SaveAssignment(account, result)) result = Team.None;
                    }
                }
                if (result != Team.None) SyncRosterTeam(uid, data, result);
            }
            SendRosterResult(uid, requested, result, true);
        }

        /// <summary>
        /// Records the character's profile and publishes the team only if it differs from the one
        /// known.
        /// </summary>
        private static void SyncRosterTeam(long uid, ZDO character, Team team)
        {
            TeamProfiles[uid] = character.GetLong(ZDOVars.s_playerID, 0L);
            RemoteTeams.TryGetValue(uid, out Team previous);
            if (previous != team) PublishTeam(uid, team);
        }

        /// <summary>
        /// The host delivers to itself directly; others get the RPC if still connected.
        /// </summary>
        private static void SendRosterResult(long uid, ZDOID character, Team team, bool roll)
        {
            if (uid == ZNet.GetUID()) ReceiveRosterResult(character, team, roll);
            else ZNet.instance.GetPeer(uid)?.m_rpc.Invoke(RosterResult, character, (int)team, roll);
        }

        /// <summary>
        /// Ignored unless it is about the current local character. An open wheel finishes with the
        /// result; a team is stored with replace. A report with no team while a team is stored
        /// locally means the server holds none, so the local team is removed and the spawn check
        /// queued again.
        /// </summary>
        private static void ReceiveRosterResult(ZDOID character, Team team, bool roll)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetZDOID() != character || Instance == null) return;
            Instance._rosterCharacter = character;
            if (Instance._ui != null && Instance._ui.IsOpen && (roll || team != Team.None))
            {
                Instance._ui.FinishRequest(team);
                return;
            }
            if (team != Team.None)
            {
                Instance.SetLocalTeam(team, replace: true);
                return;
            }
            if (!roll && LocalTeam != Team.None)
            {
                Team staleTeam = LocalTeam;
                player.m_customData.Remove(WorldKey());
                TeamEffects.ClearAbility(player, staleTeam);
                TeamEffects.Ensure(player, Team.None);
                Instance._wolfBuffEnd = Instance._draugrGuardEnd = 0f;
                Instance.QueueSpawnCheck(player);
                Instance.TintOwnMarker();
            }
        }

        /// <summary>
        /// Anything other than Wolves or Slimes, None included, gets the Draugr name.
        /// </summary>
        internal static string TeamName(Team team) => team == Team.Wolves ? "ВОЛКИ" : team == Team.Slimes ? "СЛИЗНИ" : "ДРАУГРЫ";
    }
}

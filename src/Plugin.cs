/*
 * Lets the host of a networked lobby secretly assign traitor or crew roles to connected players
 * and shows each player their own role on screen. A Harmony prefix on the HUD chat submit catches
 * lines starting with "/traitor" and keeps them out of chat. The host runs these commands
 * directly, while clients send them to the host as a named message. The host keeps the role table,
 * shuffles players on start or reroll, and sends each role privately; replies and a reset marker
 * travel back as text messages. Update polls every 0.4 seconds to bind three named-message
 * handlers to the current NetworkManager, and unbinding clears all session state. OnGUI draws a
 * status banner, plus a role card and notices that each stay up for five seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace CompanyBetrayal
{
    [BepInPlugin("DortaDex.CompanyBetrayal", "CompanyBetrayal", "0.2.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake so the static Harmony prefix can reach the live plugin; while it is null
        /// the prefix lets vanilla chat run.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Named-message channels: Request goes from client to host, while Reply (text) and Role
        /// (one byte) go from host to client. Both sides must use the same strings.
        /// </summary>
        private const string Request = "CompanyBetrayal.Request.v2";
        private const string Reply = "CompanyBetrayal.Reply.v2";
        private const string Role = "CompanyBetrayal.Role.v2";
        private Harmony harmony;
        /// <summary>
        /// Only feeds the on-screen diagnostic banner (CHAT OK/ERROR).
        /// </summary>
        private bool chatPatched;
        /// <summary>
        /// True while the F8 test card is shown instead of a real role; ApplyRole and Unregister
        /// clear it.
        /// </summary>
        private bool debugPreview;
        /// <summary>
        /// The NetworkManager whose CustomMessagingManager currently holds our handlers; null means
        /// none are registered.
        /// </summary>
        private NetworkManager registered;
        /// <summary>
        /// Host-side flag for a running round; it blocks a second start until stop or reroll.
        /// </summary>
        private bool active;
        /// <summary>
        /// Local view of this machine's own role; set by ApplyRole and cleared by reset, stop or
        /// unregister.
        /// </summary>
        private bool hasRole;
        private bool isTraitor;
        private int generation;
        private int traitorCount = 1; // Liczba zdrajców na losowanie
        /// <summary>
        /// Deadlines in Time.unscaledTime seconds for the role card and the notice box, so pausing
        /// or time scaling does not stretch them.
        /// </summary>
        private float roleUntil;
        private float infoUntil;
        /// <summary>
        /// Earliest unscaledTime at which Update may check registration again.
        /// </summary>
        private float nextRegister;
        private string info = "";
        private Texture2D traitorIcon;
        private Texture2D crewIcon;
        private GUIStyle titleStyle;
        private GUIStyle subStyle;
        private GUIStyle infoStyle;
        private static Texture2D pixel;
        private readonly System.Random rng = new System.Random();
        /// <summary>
        /// Host-only map from client id to traitor flag, rebuilt on each start or reroll and
        /// cleared on stop and unregister.
        /// </summary>
        private readonly Dictionary<ulong, bool> assignedRoles = new Dictionary<ulong, bool>();

        private void Awake()
        {
            Instance = this;
            Logger.LogInfo("CompanyBetrayal 0.2.1 DIAG: Awake start");
            // Icons load before patching, so a patch failure still leaves the role card able to
            // draw them.
            LoadIcons();

            harmony = new Harmony("DortaDex.CompanyBetrayal.Patches");
            try
            {
                MethodInfo target = AccessTools.Method(typeof(HUDManager), "SubmitChat_performed");
                MethodInfo prefix = AccessTools.Method(typeof(Plugin), nameof(ChatPrefix));
                if (target == null || prefix == null)
                    throw new MissingMethodException("HUDManager.SubmitChat_performed or chat prefix not found");
                
                // Priority.First makes this prefix run ahead of other prefixes on the same method,
                // so it can veto the line before they see it.
                harmony.Patch(target, prefix: new HarmonyMethod(prefix) { priority = Priority.First });
                chatPatched = true;
                Logger.LogInfo($"CompanyBetrayal chat patch OK: {target.DeclaringType.FullName}.{target.Name}");
            }
            catch (Exception e)
            {
                // On failure the plugin keeps running without chat commands; the banner then shows
                // CHAT ERROR.
                chatPatched = false;
                Logger.LogError("CompanyBetrayal CHAT PATCH FAILED: " + e);
            }
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original SubmitChat_performed, and returning
        /// true lets it run. InterceptChat returns false only for "/traitor" lines.
        /// </summary>
        private static bool ChatPrefix(HUDManager __instance)
        {
            // returns false = skip original
            return Instance == null || Instance.InterceptChat(__instance);
        }

        private void Update()
        {
            // Throttles the registration check to once every 0.4 s instead of every frame;
            // UpdateRegistrationNow forces an immediate pass by zeroing nextRegister.
            if (Time.unscaledTime < nextRegister) return;
            nextRegister = Time.unscaledTime + 0.4f;
            NetworkManager current = NetworkManager.Singleton;
            if (current == null || !current.IsListening || current.CustomMessagingManager == null)
            {
                // Leaving the session or shutting down the network drops handlers and resets all
                // role state through Unregister.
                if (registered != null) Unregister();
                return;
            }
            // A new NetworkManager instance (for example after rejoining) fails this check, so the
            // old handlers are removed before binding to the new one.
            if (registered == current) return;
            Unregister();
            try
            {
                current.CustomMessagingManager.RegisterNamedMessageHandler(Request, OnRequest);
                current.CustomMessagingManager.RegisterNamedMessageHandler(Reply, OnReply);
                current.CustomMessagingManager.RegisterNamedMessageHandler(Role, OnRole);
                // Set only after all three registrations succeed, so a throw leaves registered
                // null and the next poll retries.
                registered = current;
                Logger.LogInfo($"CompanyBetrayal network handlers registered. Server={current.IsServer}, ClientId={current.LocalClientId}");
            }
            catch (Exception e) { Logger.LogError("Register failed: " + e); }
        }

        private void Unregister()
        {
            if (registered == null) return;
            try { CustomMessagingManager manager = registered.CustomMessagingManager; if (manager != null) { manager.UnregisterNamedMessageHandler(Request); manager.UnregisterNamedMessageHandler(Reply); manager.UnregisterNamedMessageHandler(Role); } }
            catch (Exception e) { Logger.LogWarning(e); }
            // Runs even if unregistering throws, so a lost session never leaves an old role or
            // round flag behind.
            registered = null; active = false; assignedRoles.Clear(); hasRole = false; debugPreview = false; roleUntil = 0f;
        }

        private void LoadIcons()
        {
            foreach (string name in new[] { "traitor", "crew" })
            {
                try
                {
                    // Resource names are "CompanyBetrayal.Assets.traitor.png" and
                    // "CompanyBetrayal.Assets.crew.png"; a missing resource only logs, and that
                    // icon stays null so the card draws without it.
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("CompanyBetrayal.Assets." + name + ".png"))
                    {
                        if (s == null) { Logger.LogWarning("Missing embedded icon: " + name); continue; }
                        byte[] data = new byte[s.Length]; int read = 0;
                        // Stream.Read may return fewer bytes than asked, so the loop keeps reading
                        // until the buffer is full or the stream ends.
                        while (read < data.Length) { int n = s.Read(data, read, data.Length - read); if (n <= 0) break; read += n; }
                        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        // LoadImage resizes the 2x2 placeholder to the PNG's real size; if
                        // decoding fails, the texture is destroyed so it does not leak.
                        if (!ImageConversion.LoadImage(t, data)) { Destroy(t); continue; }
                        if (name == "traitor") traitorIcon = t; else crewIcon = t;
                    }
                }
                catch (Exception e) { Logger.LogWarning("Icon load failed: " + e); }
            }
        }

        // ===================== CHAT INTERCEPTION =====================
        // Intercepts on the ORIGINAL SubmitChat_performed (before it runs).
        // Returns false = block vanilla submitting this line (so "/traitor" never goes into chat).

        private static object GetChatInput(HUDManager chat)
        {
            // Tries a field named chatTextField first, then a property of the same name, so either
            // member shape works; null makes InterceptChat fall back to vanilla.
            FieldInfo f = AccessTools.Field(chat.GetType(), "chatTextField");
            if (f != null) return f.GetValue(chat);
            PropertyInfo p = AccessTools.Property(chat.GetType(), "chatTextField");
            if (p != null) return p.GetValue(chat, null);
            return null;
        }

        internal bool InterceptChat(HUDManager chat)
        {
            string typedRaw;
            object input; PropertyInfo text;
            try
            {
                // Every early return of true hands the line back to vanilla chat; a read error
                // also falls through to vanilla rather than blocking chat.
                if (chat == null) return true;
                input = GetChatInput(chat);
                if (input == null) return true;
                text = AccessTools.Property(input.GetType(), "text");
                if (text == null) { Logger.LogWarning("CompanyBetrayal: chat input has no text property"); return true; }
                string raw = text.GetValue(input, null) as string;
                if (string.IsNullOrWhiteSpace(raw)) return true; // empty, let vanilla handle
                typedRaw = raw.Trim();
                // Matches "/traitor" alone or followed by a space, ignoring case: "/TRAITOR start"
                // matches, "/traitors" does not.
                if (!typedRaw.Equals("/traitor", StringComparison.OrdinalIgnoreCase) && !typedRaw.StartsWith("/traitor ", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch (Exception ex) { Logger.LogError("Chat read error: " + ex); return true; }

            // From here on the line is consumed; the finally block always clears and closes the
            // field, even if Execute throws.
            Logger.LogInfo("CompanyBetrayal command intercepted: " + typedRaw);
            try { Execute(typedRaw); }
            catch (Exception ex) { Logger.LogError("Command execution error: " + ex); Notice("Blad wykonania komendy; sprawdz LogOutput.log."); }
            finally
            {
                // clear field, deactivate, reset typing flags
                try { text.SetValue(input, string.Empty, null); } catch (Exception ex) { Logger.LogWarning("Clear chat input: " + ex); }
                try
                {
                    // Handles both a parameterless DeactivateInputField and a single-bool
                    // overload, and invokes the bool form with false.
                    MethodInfo dInput = AccessTools.Method(input.GetType(), "DeactivateInputField", null, null);
                    if (dInput != null)
                    {
                        ParameterInfo[] pars = dInput.GetParameters();
                        if (pars.Length == 0) dInput.Invoke(input, null);
                        else if (pars.Length == 1 && pars[0].ParameterType == typeof(bool)) dInput.Invoke(input, new object[] { false });
                    }
                }
                catch (Exception ex) { Logger.LogWarning("Deactivate chat field: " + ex); }
                try
                {
                    GameNetworkManager gm = GameNetworkManager.Instance;
                    // Resets the player's typing flag and hides the typing indicator, which
                    // vanilla submit would normally do but is skipped here.
                    if (gm != null && gm.localPlayerController != null) gm.localPlayerController.isTypingChat = false;
                    FieldInfo ti = AccessTools.Field(chat.GetType(), "typingIndicator");
                    object typing = ti == null ? null : ti.GetValue(chat);
                    if (typing != null) { PropertyInfo en = AccessTools.Property(typing.GetType(), "enabled"); if (en != null) en.SetValue(typing, false, null); }
                }
                catch (Exception ex) { Logger.LogWarning("Chat UI cleanup: " + ex); }
            }
            // Returning false here stops the command text from ever reaching vanilla chat.
            return false; // block vanilla handling of this input
        }

        private void Execute(string command)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening) { Notice("Musisz byc w lobby."); return; }
            // A command typed before the 0.4 s poll has bound the handlers forces a registration
            // pass first.
            if (registered != manager) UpdateRegistrationNow();
            if (registered != manager) { Notice("Siec jeszcze nie jest gotowa. Sprobuj ponownie."); return; }
            Logger.LogInfo($"Command dispatch: server={manager.IsServer}, clientId={manager.LocalClientId}");
            // The host handles its own command locally with its own client id, so HandleCommand
            // treats it as the host sender.
            if (manager.IsServer) { HandleCommand(manager.LocalClientId, command); return; }
            try
            {
                // The raw command string goes unchanged to the host; parsing happens only in
                // HandleCommand on the host.
                using (FastBufferWriter writer = new FastBufferWriter(512, Allocator.Temp, -1))
                { writer.WriteValueSafe(command, false); manager.CustomMessagingManager.SendNamedMessage(Request, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced); }
            }
            catch (Exception e) { Logger.LogError(e); Notice("Nie udalo sie wyslac komendy."); }
        }

        private void UpdateRegistrationNow() { nextRegister = 0f; Update(); }

        // ========== MESSAGING ==========
        private void OnRequest(ulong sender, FastBufferReader reader)
        {
            // Only the host acts on requests; a client that receives one ignores it.
            NetworkManager manager = NetworkManager.Singleton; if (manager == null || !manager.IsServer) return;
            try { reader.ReadValueSafe(out string command, false); HandleCommand(sender, command); }
            catch (Exception e) { Logger.LogError("Request error: " + e); }
        }

        private void HandleCommand(ulong sender, string command)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer) return;
            // Drops requests from ids that are not currently connected, so no role or reply is
            // sent to a stale id.
            if (!manager.ConnectedClientsIds.Contains(sender)) { Logger.LogWarning("Rejected unconnected sender: " + sender); return; }
            Logger.LogInfo($"Host handling command: {command} sender={sender}");
            // Splits on spaces with empties removed, and parts[1] is the subcommand: "/traitor
            // count 2" gives ["/traitor","count","2"]. A bare "/traitor" has no parts[1] and falls
            // to help.
            string[] parts = (command ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string sub = parts.Length > 1 ? parts[1].ToLowerInvariant() : "help";

            if (sub == "role")
            {
                // The host reads its own role locally; other players get their stored role resent
                // privately, and never anyone else's.
                if (sender == manager.LocalClientId) ShowOwnRole();
                else if (assignedRoles.TryGetValue(sender, out bool traitor)) SendRole(sender, traitor);
                else SendText(sender, "Nie masz jeszcze roli. Host musi wpisac /traitor start.");
                return;
            }
            if (sub == "status") { SendText(sender, $"Tryb: {(active ? "AKTYWNY" : "nieaktywny")}; zdrajcy: {traitorCount}; gracze: {GetPlayers().Count}"); return; }
            // "count" with no number only reports the setting and is open to everyone; "count N"
            // below is host-only.
            if (sub == "count" && parts.Length == 2) { SendText(sender, $"Ustawiona liczba zdrajcow: {traitorCount}"); return; }
            if (sub == "help") { SendText(sender, "/traitor start | stop | reroll | count N | count | role | status"); return; }

            // host-only management
            if (sender != NetworkManager.ServerClientId) { SendText(sender, "Tylko host moze uzyc tej komendy."); return; }
            if (sub == "count")
            {
                // Needs exactly three parts and an integer of at least 1. Whether it fits the
                // player count is checked only at start or reroll.
                if (parts.Length != 3 || !int.TryParse(parts[2], out int n) || n < 1) { SendText(sender, "Uzycie: /traitor count 2 (liczba >= 1)"); return; }
                traitorCount = n; SendText(sender, $"Ustawiono {n} zdrajcow na kolejne losowanie."); return;
            }
            if (sub == "stop")
            {
                // The generation bump and BroadcastReset make every client clear its role and show
                // the end-of-round notice.
                active = false; assignedRoles.Clear(); generation++; BroadcastReset(); SendText(sender, "Rozgrywka zatrzymana."); Logger.LogInfo("Traitor mode stopped by host"); return;
            }
            if (sub == "start" || sub == "reroll")
            {
                if (sub == "start" && active) { SendText(sender, "Gra juz trwa. Uzyj /traitor reroll albo /traitor stop."); return; }
                List<ulong> players = GetPlayers();
                if (players.Count < 2) { SendText(sender, "Potrzeba minimum 2 graczy."); return; }
                // At least one crew member must remain: with 4 players, traitorCount 4 is rejected
                // and the maximum shown is 3.
                if (traitorCount >= players.Count) { SendText(sender, $"Za duzo zdrajcow! Maksymalnie {players.Count - 1} dla {players.Count} graczy."); return; }
                // Fisher-Yates shuffle with j drawn from 0..i. The first traitorCount ids after
                // the shuffle become traitors, e.g. 5 players and count 2 give indices 0 and 1
                // true.
                for (int i = players.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); ulong tmp = players[i]; players[i] = players[j]; players[j] = tmp; }
                assignedRoles.Clear();
                for (int i = 0; i < players.Count; i++) assignedRoles[players[i]] = i < traitorCount;
                active = true; generation++;
                // Each player receives only their own flag; the host's entry is applied locally
                // inside SendRole.
                foreach (KeyValuePair<ulong, bool> pair in assignedRoles) SendRole(pair.Key, pair.Value);
                SendText(sender, $"Wylosowano {traitorCount} zdrajcow wsrod {players.Count} graczy.");
                Logger.LogInfo($"Roles assigned: players={players.Count}, traitors={traitorCount}, generation={generation}");
                return;
            }
            SendText(sender, "Nieznana komenda. /traitor - pomoc");
        }

        private List<ulong> GetPlayers()
        {
            NetworkManager manager = NetworkManager.Singleton; if (manager == null) return new List<ulong>();
            // Distinct guards against a client id appearing twice in ConnectedClientsIds, which
            // would skew the shuffle and count.
            return manager.ConnectedClientsIds.Distinct().ToList();
        }

        private void SendRole(ulong client, bool traitor)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // The host never messages itself; its role is applied directly.
            if (client == manager.LocalClientId) { ApplyRole(traitor); return; }
            using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp, -1))
            { byte value = traitor ? (byte)1 : (byte)0; writer.WriteValueSafe(in value); manager.CustomMessagingManager.SendNamedMessage(Role, client, writer, NetworkDelivery.ReliableSequenced); }
        }

        private void OnRole(ulong sender, FastBufferReader reader)
        {
            // Accepts roles only from the server id, so a message from another client cannot set
            // this player's role.
            if (NetworkManager.Singleton == null || sender != NetworkManager.ServerClientId) return;
            try { reader.ReadValueSafe(out byte value); ApplyRole(value == 1); }
            catch (Exception e) { Logger.LogError("Role receive error: " + e); }
        }

        /// <summary>
        /// Every role delivery reopens the card for 5 s and replaces any F8 preview.
        /// </summary>
        private void ApplyRole(bool traitor) { hasRole = true; debugPreview = false; isTraitor = traitor; roleUntil = Time.unscaledTime + 5f; Logger.LogInfo("Private role received: " + (traitor ? "TRAITOR" : "CREW")); }
        /// <summary>
        /// Reads the host's own entry from assignedRoles; hasRole being false means no round has
        /// given this machine a role yet.
        /// </summary>
        private void ShowOwnRole() { if (!hasRole) { Notice("Nie masz jeszcze roli. Host musi wpisac /traitor start."); return; } ApplyRole(assignedRoles[NetworkManager.Singleton.LocalClientId]); }

        private void BroadcastReset()
        {
            // The host clears its own role directly, and every other connected client gets the
            // "#RESET#" marker.
            NetworkManager manager = NetworkManager.Singleton; hasRole = false; roleUntil = 0f;
            foreach (ulong client in GetPlayers()) if (client != manager.LocalClientId) SendText(client, "#RESET#");
        }

        private void SendText(ulong client, string message)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Text for the host itself goes straight to ReceiveText instead of through the
            // network.
            if (client == manager.LocalClientId) { ReceiveText(message); return; }
            try
            {
                using (FastBufferWriter writer = new FastBufferWriter(1024, Allocator.Temp, -1))
                { writer.WriteValueSafe(message, false); manager.CustomMessagingManager.SendNamedMessage(Reply, client, writer, NetworkDelivery.ReliableSequenced); }
            }
            catch (Exception e) { Logger.LogError("Reply send error: " + e); }
        }

        private void OnReply(ulong sender, FastBufferReader reader)
        {
            // Replies from anyone other than the server are dropped.
            if (sender != NetworkManager.ServerClientId) return;
            try { reader.ReadValueSafe(out string message, false); ReceiveText(message); }
            catch (Exception e) { Logger.LogError("Reply receive error: " + e); }
        }

        private void ReceiveText(string message)
        { if (message == "#RESET#") { hasRole = false; roleUntil = 0f; Notice("Rozgrywka zdrajcow zakonczona."); } else Notice(message); }

        private void Notice(string message)
        {
            // A new notice replaces the previous one and restarts the 5 s window; the same text is
            // also shown as a HUD tip when the HUD exists.
            info = message; infoUntil = Time.unscaledTime + 5f;
            Logger.LogInfo("CompanyBetrayal: " + message);
            // also show as a HUD tip
            try { if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip("COMPANY BETRAYAL", message, false, false, "LC_Tip1"); }
            catch (Exception e) { Logger.LogWarning("DisplayTip failed (OnGUI still available): " + e); }
        }

        private void OnGUI()
        {
            // F8 test: independent render test (no role)
            if (Event.current != null && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.F8)
            {
                debugPreview = true; isTraitor = false; roleUntil = Time.unscaledTime + 5f;
                Logger.LogInfo("CompanyBetrayal F8 local UI test triggered");
                Notice("TEST GRAFIKI OK (F8). To nie jest wylosowana rola.");
                Event.current.Use();
            }

            // Diag banner always
            Color restore = GUI.color; GUI.color = new Color(0.65f, 1f, 0.75f, 1f);
            // Drawn on every OnGUI pass, even with no role, showing whether the chat patch and
            // network handlers are in place.
            GUI.Label(new Rect(10, Screen.height - 30, 660, 24), "CompanyBetrayal 0.2.1 DIAG | CHAT " + (chatPatched ? "OK" : "ERROR") + " | NET " + (registered != null ? "OK" : "WAIT") + " | F8: TEST UI");
            GUI.color = restore;

            // Once both the role card and the notice have expired, nothing else is drawn.
            if (Time.unscaledTime >= roleUntil && Time.unscaledTime >= infoUntil) return;
            // Styles are built lazily here because GUI.skin is only valid inside OnGUI.
            if (titleStyle == null)
            {
                titleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 29, fontStyle = FontStyle.Bold, wordWrap = true };
                subStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 17, wordWrap = true };
                infoStyle = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 16, wordWrap = true };
            }
            // Scales from a 1000x650 base, clamped to 0.65..1.5: at 1920x1080 the minimum is 1.66,
            // clamped to 1.5; at 800x600 it is 0.8.
            float scale = Mathf.Min(Screen.width / 1000f, Screen.height / 650f); scale = Mathf.Clamp(scale, 0.65f, 1.5f);
            // The card needs either a real role or the F8 preview, so an expired or reset role
            // hides it even if roleUntil is still ahead.
            if (Time.unscaledTime < roleUntil && (hasRole || debugPreview))
            {
                float w = 440f * scale, h = 350f * scale, x = (Screen.width - w) / 2f, y = (Screen.height - h) / 2f;
                Color bg = isTraitor ? new Color(0.16f, 0.035f, 0.055f, 0.96f) : new Color(0.035f, 0.14f, 0.09f, 0.96f);
                // Fills a translucent background and adds a thin red or green strip on top, 5
                // units tall before scaling.
                DrawRect(new Rect(x, y, w, h), bg); DrawRect(new Rect(x, y, w, 5f * scale), isTraitor ? Color.red : Color.green);
                Texture2D icon = isTraitor ? traitorIcon : crewIcon;
                if (icon != null) GUI.DrawTexture(new Rect(x + w / 2f - 72f * scale, y + 30f * scale, 144f * scale, 144f * scale), icon, ScaleMode.ScaleToFit, true);
                titleStyle.fontSize = Mathf.RoundToInt(29f * scale); titleStyle.normal.textColor = isTraitor ? new Color(1f, 0.3f, 0.34f) : new Color(0.35f, 1f, 0.56f);
                GUI.Label(new Rect(x + 12 * scale, y + 194 * scale, w - 24 * scale, 55 * scale), debugPreview ? "TEST: JESTES GITEM" : isTraitor ? "JESTES ZDRAJCA" : "JESTES GITEM", titleStyle);
                subStyle.fontSize = Mathf.RoundToInt(16f * scale); subStyle.normal.textColor = Color.white;
                GUI.Label(new Rect(x + 20 * scale, y + 260 * scale, w - 40 * scale, 55 * scale), isTraitor ? "Sabotuj misje. Nie daj sie wykryc." : "Wykonuj misje. Uwazaj na zdrajcow.", subStyle);
            }
            if (Time.unscaledTime < infoUntil && !string.IsNullOrEmpty(info)) { infoStyle.fontSize = Mathf.RoundToInt(16f * scale); GUI.Box(new Rect(Screen.width * .2f, Screen.height * .07f, Screen.width * .6f, 65f * scale), info, infoStyle); }
        }

        /// <summary>
        /// Lazily creates one shared 1x1 white texture and tints it through GUI.color, then
        /// restores the previous color so later GUI calls are unaffected.
        /// </summary>
        private static void DrawRect(Rect r, Color color) { if (pixel == null) { pixel = new Texture2D(1,1); pixel.SetPixel(0,0,Color.white); pixel.Apply(); } Color old = GUI.color; GUI.color=color; GUI.DrawTexture(r,pixel); GUI.color=old; }

        /// <summary>
        /// Removes the message handlers, undoes the Harmony patches, and frees the loaded icon
        /// textures.
        /// </summary>
        private void OnDestroy() { Unregister(); harmony?.UnpatchSelf(); if (traitorIcon != null) Destroy(traitorIcon); if (crewIcon != null) Destroy(crewIcon); }
    }
}

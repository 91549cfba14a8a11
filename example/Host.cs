/*
 * Runs a text-command harness over the game loop. Execute trims and splits each line, skips blank
 * and # lines, echoes the rest and passes the words to Run, which dispatches on the first word;
 * any exception a command throws is printed after a "?" and the session goes on. Simulated time
 * moves only through Frames, which steps EngineLoop in fixed 1/60 s frames, so input commands set
 * a key or button, run frames, then release it. Network commands go through GameSession and the
 * remote connections it returns, while object commands find creatures and items among the live
 * Unity objects by network id. _inboxRead remembers, per remote player, how many inbox messages
 * were already printed, so each inbox command shows only new ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using FishNet.Connection;
using FishNet.Object;
using FishVsHunters.net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FishVsHunters.Example
{
    /// <summary>
    /// The host's part: loads the plugin the way BepInEx does, runs Unity's frame loop over the
    /// stand-in game, and turns typed commands into the player's keys and the game's events.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Every simulated frame advances by exactly this step, and wait durations are rounded to
        /// whole multiples of it.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        private readonly TextWriter _out;
        /// <summary>
        /// Number of inbox messages already printed for each remote player name, matched
        /// case-insensitively; a missing name counts as zero.
        /// </summary>
        private readonly Dictionary<string, int> _inboxRead = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public Host(TextWriter output) { _out = output; }

        /// <summary>BepInEx's loader: every BaseUnityPlugin with a BepInPlugin attribute goes on one object.</summary>
        public static BaseUnityPlugin LoadPlugins(Assembly assembly)
        {
            // All matching plugin types become components of this one new object, in the order
            // GetTypes yields them; only the last one added is returned, or null when none match.
            var manager = new GameObject("BepInEx_Manager");
            BaseUnityPlugin last = null;
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                last = (BaseUnityPlugin)manager.AddComponent(type);
            return last;
        }

        public void Frames(float seconds)
        {
            // Rounds to the nearest whole frame count and always runs at least one: 0.5 s gives
            // 0.5 / (1/60) = 30 frames, while 0, 0.001 s or a negative time still gives 1.
            int n = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < n; i++) EngineLoop.Frame(FrameTime);
        }

        /// <summary>Runs one command line; returns false on quit.</summary>
        public bool Execute(string line)
        {
            // Splits on spaces only and drops empty words, so runs of spaces collapse; a line
            // whose first word starts with # is a comment and is not echoed.
            var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#")) return true;
            _out.WriteLine("> " + line.Trim());
            // Missing arguments (an out-of-range index on a[1]) and bad numbers also land here, so
            // they print as a "?" line and the session keeps going.
            try { return Run(parts); }
            catch (Exception e)
            {
                _out.WriteLine("? " + e.Message);
                return true;
            }
        }

        private bool Run(string[] a)
        {
            // The command word is matched case-insensitively; any words beyond what a command
            // reads are ignored.
            switch (a[0].ToLowerInvariant())
            {
                case "wait": Frames(F(a[1])); break;
                case "key":
                    // Key names parse case-insensitively, so "space" and "Space" both work.
                    var key = (Key)Enum.Parse(typeof(Key), a[1], true);
                    Keyboard.current[key].Set(true);
                    // Holds the key for the given seconds, or for one frame by default: "key W
                    // 0.5" keeps W down for 30 frames before releasing it.
                    Frames(a.Length > 2 ? F(a[2]) : FrameTime);
                    Keyboard.current[key].Set(false);
                    break;
                case "click": Mouse.current.leftButton.Set(true); Frames(FrameTime); Mouse.current.leftButton.Set(false); break;
                case "look": Mouse.current.delta.SetNextFrame(new Vector2(F(a[1]), F(a[2]))); Frames(FrameTime); break;
                case "scroll": Mouse.current.scroll.SetNextFrame(new Vector2(0f, F(a[1]))); Frames(FrameTime); break;
                // Rejoins every remaining word with single spaces so labels that contain spaces
                // can be clicked, e.g. "button Start Game".
                case "button": GUI.Click(string.Join(" ", a.Skip(1))); Frames(FrameTime); break;
                case "hud":
                    // Lists the last frame's GUI calls top to bottom, then left to right, skips
                    // calls without text, and flattens multi-line text with " | ".
                    foreach (var call in GUI.LastFrame.OrderBy(c => c.Rect.y).ThenBy(c => c.Rect.x))
                        if (!string.IsNullOrEmpty(call.Text)) _out.WriteLine($"  {call.Kind} {call.Rect}: {call.Text.Replace("\n", " | ")}");
                    break;
                // With no name given, the session is hosted as "World".
                case "host": GameSession.Host(a.Length > 1 ? a[1] : "World"); break;
                case "join": GameSession.Join(a[1]); break;
                case "drop": GameSession.Drop(a[1]); break;
                // Forgets the printed count for this player, so the next inbox starts counting
                // from the first message again.
                case "rejoin": GameSession.Rejoin(a[1]); _inboxRead.Remove(a[1]); break;
                case "send": Send(a); break;
                case "inbox": Inbox(a[1]); break;
                case "spawn":
                    // Takes the spawnable id and then x y z: "spawn rod 1 2 3" spawns a rod at (1,
                    // 2, 3).
                    var prefab = GameInfo.GetSpawnable(a[1]) ?? throw new ArgumentException("no spawnable " + a[1]);
                    var item = ItemManager.Instance.SpawnNewItem(prefab, V(a, 2), Quaternion.identity);
                    _out.WriteLine($"  spawned {a[1]} #{item.ObjectId}");
                    break;
                case "move":
                    var mover = Player(a[1]);
                    // Teleports the creature body the player's connection owns if there is one,
                    // otherwise the player object itself.
                    var target = (Component)BodyOf(mover) ?? mover;
                    target.transform.position = V(a, 2);
                    // Zeroes the velocity so the body does not keep the motion it had before the
                    // teleport.
                    if (target.GetComponent<Rigidbody>() is { } rb) rb.linearVelocity = Vector3.zero;
                    break;
                case "hurt":
                    // A first argument that parses as a number is taken as a creature's network
                    // id, so a player whose name is all digits cannot be hurt by name.
                    if (int.TryParse(a[1], out int objectId)) HitCreature(objectId, int.Parse(a[2]));
                    else Player(a[1]).Vitals.TakeDamage(int.Parse(a[2]), Vector3.zero);
                    break;
                case "respawn":
                    var dead = Player(a[1]);
                    // The local player respawns itself; any other player is respawned through the
                    // server's respawn logic, called with that player's owning connection.
                    if (dead == global::Player.LocalPlayer) dead.Dying.LocalRespawn();
                    else Server.Instance.RpcLogic___RespawnPlayer___2210451296(dead.Owner);
                    break;
                case "pickup": Pickup(Player(a[1]), a[2]); break;
                case "hook": Hook(a[1]); break;
                // Each call flips the pause flag and prints the new value.
                case "pause": PauseManager.IsPaused = !PauseManager.IsPaused; _out.WriteLine("  paused=" + PauseManager.IsPaused); break;
                case "travel": GameSession.Travel(byte.Parse(a[1])); break;
                case "save": SaveManager.SaveServer(); break;
                case "stop": GameSession.Stop(); break;
                case "state": State(); break;
                // Returning false ends the read loop of the caller.
                case "quit": EngineLoop.Quit(); return false;
                default: _out.WriteLine("? unknown command " + a[0]); break;
            }
            return true;
        }

        /// <summary>
        /// Invariant culture keeps "1.5" parsing the same way whatever the machine's locale is.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        /// <summary>
        /// Reads three consecutive arguments starting at index i as x, y and z.
        /// </summary>
        private static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));

        /// <summary>
        /// Throws instead of returning null, so an unknown name ends the command with a "?" line
        /// from Execute.
        /// </summary>
        private static Player Player(string name) => GameSession.Find(name) ?? throw new ArgumentException("no player " + name);

        /// <summary>The creature body a player's connection owns, if any.</summary>
        public static Creature BodyOf(Player player) =>
            UnityEngine.Object.FindObjectsByType<Creature>().FirstOrDefault(c => c.IsServerInitialized && c.Owner != null && c.Owner == player.Owner);

        private void Send(string[] a)
        {
            // Only remote players have a connection here; a[2] names the request and a[3], where a
            // request needs it, is its byte or int value.
            var conn = GameSession.Connection(a[1]) ?? throw new ArgumentException("no remote player " + a[1]);
            switch (a[2].ToLowerInvariant())
            {
                case "become": conn.SendToServer(new C2S_BecomeFishRequest { Leave = false }); break;
                case "leave": conn.SendToServer(new C2S_BecomeFishRequest { Leave = true }); break;
                case "mutation": conn.SendToServer(new C2S_MutationChoice { OptionIndex = byte.Parse(a[3]) }); break;
                case "skin": conn.SendToServer(new C2S_SkinChoice { OptionIndex = byte.Parse(a[3]) }); break;
                case "path": conn.SendToServer(new C2S_PathChoice { Path = byte.Parse(a[3]) }); break;
                // The eaten flag is optional and defaults to false: "send bob bite 50 true"
                // reports 50 XP with the prey eaten.
                case "bite": conn.SendToServer(new C2S_BiteReport { XpAmount = int.Parse(a[3]), WasPreyEaten = a.Length > 4 && bool.Parse(a[4]) }); break;
                case "bitevisual": conn.SendToServer(new C2S_BiteVisual()); break;
                case "wave": conn.SendToServer(new C2S_Wave()); break;
                default: throw new ArgumentException("unknown request " + a[2]);
            }
            // SendToServer only queues the request, and the network manager's Update delivers it
            // to the server handlers, so one frame is run to get it handled.
            Frames(FrameTime);
        }

        private void Inbox(string name)
        {
            var conn = GameSession.Connection(name) ?? throw new ArgumentException("no remote player " + name);
            // ReadInbox decodes the whole inbox on every call, so the messages already printed are
            // skipped: with 5 messages and 3 seen, the last 2 print and 5 is stored.
            var messages = conn.ReadInbox();
            _inboxRead.TryGetValue(name, out int seen);
            foreach (var m in messages.Skip(seen)) _out.WriteLine("  " + Describe(m));
            _inboxRead[name] = messages.Count;
        }

        public static string Describe(object message)
        {
            // GetFields with no flags lists public static fields as well as instance ones; each
            // array element is described recursively and joined with "; " inside brackets.
            var fields = message.GetType().GetFields().Select(f =>
            {
                var v = f.GetValue(message);
                if (v is Array arr) v = "[" + string.Join("; ", arr.Cast<object>().Select(Describe)) + "]";
                else if (v != null && v.GetType().IsValueType && !v.GetType().IsPrimitive && !v.GetType().IsEnum) v = "{" + Describe(v) + "}";
                return f.Name + "=" + v;
            });
            return message.GetType().Name + " " + string.Join(" ", fields);
        }

        /// <summary>A hunter's weapon: the game's own hit on the server.</summary>
        private void HitCreature(int objectId, int damage)
        {
            var creature = UnityEngine.Object.FindObjectsByType<Creature>().FirstOrDefault(c => c.IsServerInitialized && c.ObjectId == objectId)
                ?? throw new ArgumentException("no creature #" + objectId);
            // The hit points are read before the hit so the line below can show the change, e.g.
            // "hp 100 -> 75/100".
            int before = creature._hp.Value;
            // The hit is given no source object and a zero direction, at the creature's own
            // position.
            Server.Instance.HitCreature(creature, null, damage, creature.transform.position, Vector3.zero);
            _out.WriteLine($"  hit {creature.name} #{objectId}: hp {before} -> {creature._hp.Value}/{creature.MaxHp}");
        }

        private void Pickup(Player player, string id)
        {
            // "none" empties the player's hand through slot -1 instead of picking anything up.
            if (id == "none") { player.Inventory.ApplySlot(-1); return; }
            // A numeric id looks for an existing item with that network id; anything else spawns a
            // new item of that spawnable at the player's position.
            Item item = int.TryParse(id, out int objectId)
                ? UnityEngine.Object.FindObjectsByType<Item>().FirstOrDefault(i => i.ObjectId == objectId)
                : ItemManager.Instance.SpawnNewItem(GameInfo.GetSpawnable(id) ?? throw new ArgumentException("no spawnable " + id), player.transform.position, Quaternion.identity);
            // Reached when a numeric id matches no item.
            if (item == null) throw new ArgumentException("no item " + id);
            player.PickUp(item);
            _out.WriteLine($"  {player.SteamName} holds {item.name} #{item.ObjectId}");
        }

        private void Hook(string id)
        {
            // The rod appears at the local player's position, or at the origin when there is no
            // local player.
            var from = global::Player.LocalPlayer != null ? global::Player.LocalPlayer.transform.position : Vector3.zero;
            // Picks the creature of that kind nearest to the rod that no connection owns, so
            // players' own bodies are never hooked.
            var creature = UnityEngine.Object.FindObjectsByType<Creature>().Where(c => c.SpawnableId == id && c.IsServerInitialized && c.Owner == null)
                .OrderBy(c => Vector3.Distance(c.transform.position, from)).FirstOrDefault() ?? throw new ArgumentException("no creature " + id);
            var rod = ItemManager.Instance.SpawnNewItem(GameInfo.GetSpawnable("rod"), from, Quaternion.identity);
            creature.SetAttachedRod(rod);
            _out.WriteLine($"  rod #{rod.ObjectId} hooked {creature.name} #{creature.ObjectId}");
        }

        private void State()
        {
            // The Unity bool conversion skips null and destroyed player objects in the list.
            foreach (var p in PlayerManager.Players.Where(p => p))
            {
                // Counts renderers on inactive children too; a player with no renderer enabled, or
                // with none at all, shows as hidden.
                bool hidden = !p.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled);
                _out.WriteLine($"  player {p.SteamName} {p.Owner} pos={p.transform.position} hp={p.Vitals.Health} fullness={p.Vitals.Fullness:0} dead={p.Dying.IsDead} hidden={hidden} blockInputs={p.BlockInputs} camera={p.Camera.enabled} sounds={p.Underwater.SoundsPlaying}");
            }
            foreach (var c in UnityEngine.Object.FindObjectsByType<Creature>().Where(c => c.IsServerInitialized).OrderBy(c => c.ObjectId))
            {
                // Only components on the creature's own object whose type name starts with "Fish"
                // are listed, not those on its children.
                var comps = string.Join(",", c.GetComponentsInChildren<MonoBehaviour>(false).Where(x => x.gameObject == c.gameObject && x.GetType().Name.StartsWith("Fish")).Select(x => x.GetType().Name));
                var legs = c.GetComponentsInChildren<CrabLegs>(false).FirstOrDefault();
                _out.WriteLine($"  creature {c.SpawnableId} #{c.ObjectId} pos={c.transform.position} hp={c._hp.Value}/{c.MaxHp} owner={(c.Owner != null ? c.Owner.ToString() : "none")} scale={c.transform.localScale.x:0.00}{(legs != null ? " legs=" + legs.LastVelocity : "")} {comps}");
            }
            // Scenes with build index 0 are left out and the rest are shifted down by one, so
            // build index 3 is listed as island 2.
            var loaded = Enumerable.Range(0, UnityEngine.SceneManagement.SceneManager.sceneCount)
                .Select(UnityEngine.SceneManagement.SceneManager.GetSceneAt).Where(s => s.buildIndex > 0).Select(s => s.buildIndex - 1);
            _out.WriteLine($"  islands loaded=[{string.Join(",", loaded)}] current={OnlineIslandManager.CurIsland}");
            // The boat line is printed only while a boat exists.
            if (BoatManager.Boat != null) _out.WriteLine($"  boat pos={BoatManager.Boat.HiddenPhysicsRig.transform.position}");
            _out.WriteLine($"  sea swell={WaterManager.WaveHeights} fog={RenderSettings.fogDensity} effects=[{string.Join(", ", VFXManager.Played.Select(p => p.Key + " x" + p.Value))}]");
        }
    }
}

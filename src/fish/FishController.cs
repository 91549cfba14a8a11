/*
 * Gives the local player control of a fish creature and carries its combat, abilities and
 * progression prompts. Initialize wires up the body, camera and HUD. Movement, bites and abilities
 * stay locked until the host's private state arrives through ApplyPrivateState, which sets
 * _stateReady and feeds Stats, level and mutation stacks. Update reads key presses and choice
 * keys, and latches hop and dash presses for FixedUpdate, which moves and turns the rigidbody and
 * clears those latches. LateUpdate handles fog, the aim label and left-click bites. Bites, rams
 * and bleed ticks hurt targets through Server.Instance and report XP to the host with
 * NetHub.SendBiteReport.
 */
using System;
using System.Collections.Generic;
using FishNet.Object;
using FishVsHunters.match;
using FishVsHunters.net;
using FishVsHunters.ui;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FishVsHunters.fish
{
    /// <summary>
    /// Drives the local fish creature: reads keyboard+mouse input, uses stats from the host (or computed from the
    /// current level until they arrive), moves the rigidbody, detects bites.
    /// DefaultExecutionOrder(32000): runs after the creature's own scripts so our FixedUpdate has the last word.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    internal class FishController : MonoBehaviour
    {
        /// <summary>
        /// Set from outside; while true, IsLocallyControlled is false, so input, movement, bites,
        /// rams and bleed ticks all stop.
        /// </summary>
        public bool Eliminated { get; set; }

        /// <summary>
        /// Mutation stack counts keyed by id, written only by ApplyPrivateState; a missing key
        /// reads as 0 through StackOf.
        /// </summary>
        private readonly Dictionary<MutationId, int> _stacks = new Dictionary<MutationId, int>();

        private Creature _creature;
        private Rigidbody _rig;
        private RigidbodySync _rigSync;
        private FishCamera _camera;
        private FishHud _hud;
        private Player _humanPlayer;
        /// <summary>
        /// Makes Release run its teardown once, though it is called from OnDestroy and may also be
        /// called directly.
        /// </summary>
        private bool _released;

        // Host-authoritative state, received via S2C_FishPrivateState.
        private bool _stateReady;
        /// <summary>
        /// Only meaningful once _stateReady is true; until then Stats computes values locally.
        /// </summary>
        private CalculatedFishStats _hostStats;
        private int _nextXp;
        /// <summary>
        /// Time Initialize ran; used only to show how long the host state took to arrive in the log
        /// messages.
        /// </summary>
        private float _attachedAt;
        /// <summary>
        /// Starts at 0, so the first Update without host state warns at once and then every 3
        /// seconds.
        /// </summary>
        private float _nextStuckWarning;

        // Private host-authoritative progression, received via S2C_FishPrivateState.
        private int _level = 1;
        private int _xp;
        private int _skinIndex;
        private bool _awaitingSkinChoice;
        private int[] _pendingSkinIndices;   // null = no unclaimed choice; non-null = 1-3 offered
        /// <summary>
        /// Cast straight from the byte in the host message; compared against Primal and
        /// Intelligence for path-specific rules.
        /// </summary>
        private EvolutionPath _path;
        private bool _awaitingPathChoice;
        /// <summary>
        /// Null means no mutation prompt. ApplyMutationOffer sets it, and choosing or a state with
        /// AwaitingMutationChoice false clears it.
        /// </summary>
        private MutationId[] _pendingChoice;

        /// <summary>
        /// These ready-at timestamps are compared with Time.time; starting at 0 means each ability
        /// is ready at once.
        /// </summary>
        private float _nextDashTime;
        private float _nextBiteTime;
        private float _nextRamTime;
        private string _aimLabel;
        private float _nextSonarTime;
        /// <summary>
        /// Local gate for the R key only, fixed at 12 seconds; it only limits how often SendWave is
        /// called.
        /// </summary>
        private float _nextWaveInputTime;
        /// <summary>
        /// One upward hop per air phase; re-armed in FixedUpdate on entering water or touching
        /// something.
        /// </summary>
        private bool _airHopUsed;
        /// <summary>
        /// Presses are latched in Update and consumed by the next FixedUpdate, which then clears
        /// both flags.
        /// </summary>
        private bool _hopPressed;
        private bool _dashPressed;
        /// <summary>
        /// SonarLines returns null once Time.time passes this, which hides the sonar readout.
        /// </summary>
        private float _sonarLinesUntil;
        private List<string> _sonarLines;
        /// <summary>
        /// Ready-at time of the next bleed tick; one tick damages every bleeding hunter together.
        /// </summary>
        private float _nextBleedTickTime;
        private float _nextBloodScentUpdate;
        private List<string> _bloodScentLines;

        public Creature Body { get { return _creature; } }
        public Player HumanPlayer { get { return _humanPlayer; } }
        public int Level { get { return _level; } }
        public int Xp { get { return _xp; } }
        public int NextThreshold
        {
            // Before host state, the next threshold comes from Config.XpForLevel; e.g. at level 1
            // that is XpForLevel(2).
            get { return _stateReady ? _nextXp : Config.XpForLevel(_level + 1); }
        }
        public MutationId[] PendingChoice { get { return _pendingChoice; } }
        public bool AwaitingSkinChoice { get { return _awaitingSkinChoice; } }
        public IReadOnlyList<int> PendingSkinIndices { get { return _pendingSkinIndices; } }
        public EvolutionPath Path { get { return _path; } }
        public bool AwaitingPathChoice { get { return _awaitingPathChoice; } }
        public SkinDefinition Skin { get { return SkinCatalog.GetByIndex(_skinIndex); } }
        public string SkinDisplayName
        {
            // Falls back to "?" when SkinCatalog returns null for the current index.
            get { SkinDefinition s = SkinCatalog.GetByIndex(_skinIndex); return s != null ? s.DisplayName : "?"; }
        }

        public CalculatedFishStats Stats
        {
            // Before the host state, stats are computed from the skin, level and stacks; at start
            // that is level 1 with no stacks. After it, the host's values are used unchanged.
            get { return _stateReady ? _hostStats : CalculatedFishStats.Compute(SkinCatalog.GetByIndex(_skinIndex), _level, _stacks); }
        }

        public int StackOf(MutationId id)
        {
            int c;
            return _stacks.TryGetValue(id, out c) ? c : 0;
        }

        /// <summary>
        /// Clamped to 0 once ready; e.g. ready at 10.5 with Time.time 10 gives 0.5 seconds.
        /// </summary>
        public float BiteCooldownRemaining { get { return Mathf.Max(0f, _nextBiteTime - Time.time); } }
        public float DashCooldownRemaining { get { return Mathf.Max(0f, _nextDashTime - Time.time); } }
        public float SonarCooldownRemaining { get { return Mathf.Max(0f, _nextSonarTime - Time.time); } }
        public string AimLabel { get { return _aimLabel; } }
        public IReadOnlyList<string> SonarLines
        {
            get { return Time.time < _sonarLinesUntil ? _sonarLines : null; }
        }

        /// <summary>
        /// Raised only from ApplyPrivateState, with the new level, when it is above the stored one;
        /// a jump from 3 to 5 fires once with 5.
        /// </summary>
        public event Action<int> OnLevelUp;

        /// <summary>
        /// Must run before the other members are used: it caches the rigidbody and sync, adjusts
        /// the physics of fish bodies, and attaches the camera and HUD.
        /// </summary>
        public void Initialize(Creature creature, Player humanPlayer)
        {
            _creature = creature;
            _rig = creature.Rig;
            _rigSync = creature.RigidbodySync;
            _humanPlayer = humanPlayer;

            // Only yaw is driven by us (MoveRotation below); X and Z rotation stay frozen.
            _rig.constraints |= RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;

            _attachedAt = Time.time;
            Debug.Log(string.Format("[FishVsHunters] Fish components attached locally (body={0}); awaiting host private state before bite/movement unlock.",
                creature.ObjectId));

            // Joint motors are swapped for springs that hold each joint at 0. The bowhead whale
            // gets a softer spring and damper (1800/900 instead of 10000/1000).
            Fish vanillaFish = creature as Fish;
            if (vanillaFish != null)
            {
                bool isBow = creature is BowheadWhale;
                foreach (HingeJoint j in vanillaFish._joints)
                {
                    if (j == null) continue;
                    j.useMotor = false;
                    JointSpring js = j.spring;
                    js.targetPosition = 0f;
                    js.spring = isBow ? 1800f : 10000f;
                    js.damper = isBow ? 900f : 1000f;
                    j.spring = js;
                    j.useSpring = true;
                }
                // ResetJoint is called for every fish except the bowhead whale.
                if (!isBow) vanillaFish.ResetJoint();
                // Every child rigidbody except the root has gravity off, motion zeroed and is set
                // non-kinematic. Damping becomes at least 8/12 (18/25 for the bowhead), and Max
                // keeps any higher value already set.
                foreach (Rigidbody part in vanillaFish.GetComponentsInChildren<Rigidbody>(true))
                {
                    if (part == null || part == _rig) continue;
                    part.useGravity = false;
                    part.linearVelocity = Vector3.zero;
                    part.angularVelocity = Vector3.zero;
                    part.isKinematic = false;
                    part.linearDamping = Mathf.Max(part.linearDamping, isBow ? 18f : 8f);
                    part.angularDamping = Mathf.Max(part.angularDamping, isBow ? 25f : 12f);
                }
            }
            // Gravity starts off on the root; FixedUpdate turns it on only while above the water.
            _rig.useGravity = false;

            // Camera and HUD live on this game object; Release removes both.
            _camera = gameObject.AddComponent<FishCamera>();
            _camera.Initialize(transform, humanPlayer, this);

            _hud = gameObject.AddComponent<FishHud>();
            _hud.Initialize(creature, this);
        }

        private void OnDestroy()
        {
            Release();
        }

        /// <summary>
        /// Safe to call more than once: the _released flag returns early. Resetting the fog depends
        /// on MatchController.LocalFishController.
        /// </summary>
        internal void Release()
        {
            if (_released) return;
            _released = true;

            // Cleanup runs and the camera is disabled before Destroy because Destroy takes effect
            // at the end of the frame.
            if (_camera != null)
            {
                _camera.Cleanup();
                _camera.enabled = false;   // stop LateUpdate running on a dying instance this frame
                Destroy(_camera);
            }
            if (_hud != null) Destroy(_hud);

            // Only the active fish instance (or none at all) may reset the global fog.
            if (MatchController.LocalFishController == null || MatchController.LocalFishController == this)
                ShaderManager.SetFog(FogState.None);
        }

        // Apply the authoritative private state the host sent for us.
        public void ApplyPrivateState(S2C_FishPrivateState msg)
        {
            // Logs only the first state, with the time elapsed since Initialize.
            if (!_stateReady)
                Debug.Log(string.Format("[FishVsHunters] Private state received (body={0}); bite/movement unlocked after {1:0.0}s.",
                    _creature != null ? _creature.ObjectId : -1, Time.time - _attachedAt));
            // Stats and _stateReady are set before the level check, so OnLevelUp handlers see host
            // stats; _level still holds the old value while they run.
            _hostStats = msg.Stats.ToStats();
            _nextXp = msg.NextXp;
            _stateReady = true;
            if (msg.Level > _level && OnLevelUp != null) OnLevelUp(msg.Level);
            _level = msg.Level;
            _xp = msg.Xp;
            _skinIndex = msg.SkinIndex;
            _awaitingSkinChoice = msg.AwaitingSkinChoice;
            // The mutation prompt is dropped only when the host reports no pending choice;
            // otherwise an offer already shown stays.
            if (!msg.AwaitingMutationChoice) _pendingChoice = null;
            // Skin options are cleared when the host is not awaiting a skin choice. If it still
            // is, the options from ApplySkinOffer are kept.
            if (!_awaitingSkinChoice) _pendingSkinIndices = null;
            _path = (EvolutionPath)msg.Path;
            _awaitingPathChoice = msg.AwaitingPathChoice;
            // Every known stack is overwritten from the message, so local counts always mirror the
            // host.
            _stacks[MutationId.ThickSkin]    = msg.ThickSkin;
            _stacks[MutationId.Armor]        = msg.Armor;
            _stacks[MutationId.Devourer]     = msg.Devourer;
            _stacks[MutationId.Regeneration] = msg.Regeneration;
            _stacks[MutationId.SharpTeeth]   = msg.SharpTeeth;
            _stacks[MutationId.FastJaw]      = msg.FastJaw;
            _stacks[MutationId.Bleed]        = msg.Bleed;
            _stacks[MutationId.Predator]     = msg.Predator;
            _stacks[MutationId.FastFins]     = msg.FastFins;
            _stacks[MutationId.Maneuverability] = msg.Maneuverability;
            _stacks[MutationId.Dash]         = msg.Dash;
            _stacks[MutationId.ImprovedDash] = msg.ImprovedDash;
            _stacks[MutationId.Growth]       = msg.Growth;
            _stacks[MutationId.Gigantism]    = msg.Gigantism;
            _stacks[MutationId.Ram]          = msg.Ram;
            _stacks[MutationId.Sonar]        = msg.Sonar;
            _stacks[MutationId.ImprovedSonar] = msg.ImprovedSonar;
            _stacks[MutationId.BloodScent]   = msg.BloodScent;
            _stacks[MutationId.TidalWave]    = msg.TidalWave;
            _stacks[MutationId.Manipulation] = msg.Manipulation;
        }

        /// <summary>
        /// Takes up to three options; a Count above 3 still yields three. A Count of 0 leaves a
        /// non-null empty array, and ChooseMutation then rejects every key.
        /// </summary>
        public void ApplyMutationOffer(S2C_MutationOffer msg)
        {
            var o = new List<MutationId>(msg.Count);
            if (msg.Count > 0) o.Add((MutationId)msg.Option0);
            if (msg.Count > 1) o.Add((MutationId)msg.Option1);
            if (msg.Count > 2) o.Add((MutationId)msg.Option2);
            _pendingChoice = o.ToArray();
        }

        /// <summary>
        /// Like ApplyMutationOffer, but it also raises _awaitingSkinChoice so the skin prompt takes
        /// priority over mutation input in Update.
        /// </summary>
        public void ApplySkinOffer(S2C_SkinOffer msg)
        {
            var o = new List<int>(msg.Count);
            if (msg.Count > 0) o.Add(msg.Option0);
            if (msg.Count > 1) o.Add(msg.Option1);
            if (msg.Count > 2) o.Add(msg.Option2);
            _pendingSkinIndices = o.ToArray();
            _awaitingSkinChoice = true;
        }

        /// <summary>
        /// The path prompt is checked first in Update, ahead of skin and mutation prompts.
        /// </summary>
        public void ApplyPathOffer()
        {
            _awaitingPathChoice = true;
        }

        /// True only once the host state has arrived and our rigidbody is simulated locally and non-kinematic.
        private bool IsLocallyControlled
        {
            get
            {
                // Every condition must hold: host state received, not released or eliminated, body
                // alive, simulated on this machine, and the rigidbody non-kinematic.
                return _stateReady && !_released && !Eliminated && _creature != null && !_creature.IsDead
                    && _rigSync != null && _rigSync.IsSimulatedLocal
                    && _rig != null && !_rig.isKinematic;
            }
        }

        /// <summary>
        /// Bites at once when controlled, ignoring and not starting the bite cooldown.
        /// </summary>
        public void DebugForceBite()
        {
            if (IsLocallyControlled) DoBite(Stats);
        }

        private void FixedUpdate()
        {
            if (!IsLocallyControlled) return;

            var stats = Stats;
            // In water means the transform's y is below the water surface height at its own
            // position.
            bool inWater = transform.position.y < WaterManager.GetWaterHeight(transform.position);

            // Re-arm the air hop on water or contact.
            if (inWater || _creature.IsColliding) _airHopUsed = false;

            // Gravity only out of the water, so the air phase falls naturally.
            _rig.useGravity = !inWater;

            // Fresh keyboard inputs every tick.
            Vector2 move = ReadMoveAxis();
            // Space is the swim-up axis only in water; in the air it works through the hop latch
            // instead.
            float vertical = inWater ? ReadVerticalAxis() : 0f;

            float yaw = _camera != null ? _camera.Yaw : transform.eulerAngles.y;
            Quaternion yawRot = Quaternion.Euler(0f, yaw, 0f);
            Vector3 camFwd = _camera != null ? _camera.Forward : transform.forward;
            // Camera right and forward with vertical input, clamped to unit length; e.g. W plus
            // Space gives length √2 and is normalized.
            Vector3 wishDir = (_camera != null ? _camera.Right : transform.right) * move.x
                              + camFwd * move.y
                              + Vector3.up * vertical;
            if (wishDir.sqrMagnitude > 1f) wishDir.Normalize();

            // Intelligence: slightly lower acceleration in the air.
            bool isIntelligence = !inWater && _path == EvolutionPath.Intelligence;
            // In the air, Intelligence uses factor 3.2 instead of 3.5, so it reaches target
            // velocity a little more slowly.
            float accel = isIntelligence ? 3.2f : 3.5f;
            // Exponential blend, so the response does not depend on the physics step; e.g.
            // Acceleration 2, factor 3.5 and step 0.02 give 1 − e^−0.14 ≈ 0.13 per tick.
            float lerpT = 1f - Mathf.Exp(-stats.Acceleration * accel * Time.fixedDeltaTime);

            if (inWater)
            {
                // Bowhead whales swim 1.75× faster; vertical speed is also scaled by
                // VerticalSpeedMultiplier.
                float bowSpeedMul = _creature is BowheadWhale ? 1.75f : 1f;
                float speed = stats.SwimSpeed * bowSpeedMul;
                Vector3 targetVel = new Vector3(
                    wishDir.x * speed,
                    wishDir.y * speed * Config.VerticalSpeedMultiplier.Value,
                    wishDir.z * speed);
                _rig.linearVelocity = Vector3.Lerp(_rig.linearVelocity, targetVel, lerpT);
                // With no input and speed under 0.8 (0.64 is its square), velocity snaps to zero
                // so the fish does not drift forever.
                if (wishDir.sqrMagnitude < 0.0001f && _rig.linearVelocity.sqrMagnitude < 0.64f)
                {
                    _rig.linearVelocity = Vector3.zero;
                }
            }
            else
            {
                // AirControlMultiplier scales horizontal pushes only — gravity (useGravity=true above) is untouched.
                float aMul = isIntelligence ? stats.SwimSpeed : stats.SwimSpeed * Config.AirControlMultiplier.Value;
                Vector3 currVel = _rig.linearVelocity;
                Vector3 targetAir = new Vector3(wishDir.x * aMul, 0f, wishDir.z * aMul);
                // Only X and Z are blended; the current Y velocity is kept, so falling and the hop
                // are not damped.
                Vector3 blendedAir = Vector3.Lerp(new Vector3(currVel.x, 0f, currVel.z), targetAir, lerpT);
                _rig.linearVelocity = new Vector3(blendedAir.x, currVel.y, blendedAir.z);
                // One air hop per air phase on Space.
                if (!_airHopUsed && _hopPressed)
                {
                    // Adds upward speed once; the flag blocks further hops until water or contact
                    // re-arms it.
                    _rig.linearVelocity += Vector3.up * Config.AirHopForce.Value;
                    _airHopUsed = true;
                }
            }
            // Rotation: angular velocity zeroed first, then turn toward the camera yaw.
            _rig.angularVelocity = Vector3.zero;
            // Turns at 1.35× TurnSpeedDegPerSec; e.g. 90°/s with a 0.02 s step gives at most 2.43°
            // per tick.
            _rig.MoveRotation(Quaternion.RotateTowards(_rig.rotation, yawRot, stats.TurnSpeedDegPerSec * 1.35f * Time.fixedDeltaTime));

            // Dash runs only in water; the latches are cleared anyway, so a Q press in the air is
            // dropped.
            if (inWater) HandleDash(wishDir, yawRot, stats);
            // Presses noted in Update are used once, by the first physics step after them.
            _hopPressed = _dashPressed = false;
        }

        private void Update()
        {
            // Runs before the control check so a missing host state keeps being reported every 3
            // seconds.
            if (!_stateReady && !_released && Time.time >= _nextStuckWarning)
            {
                _nextStuckWarning = Time.time + 3f;
                Debug.LogWarning(string.Format("[FishVsHunters] Still no host private state {0:0.0}s after attaching (body={1}) - bite/movement stay locked until it arrives.",
                    Time.time - _attachedAt, _creature != null ? _creature.ObjectId : -1));
            }
            if (!IsLocallyControlled) return;

            // Keyboard 1/2/3 selects among the offered path, skins or mutations.
            if (_awaitingPathChoice) HandlePathChoiceInput();
            else if (_pendingSkinIndices != null) HandleSkinChoiceInput();
            else HandleMutationChoiceInput();

            TickBleed();

            var stats = Stats;
            var kb = Keyboard.current;
            // Latched because wasPressedThisFrame is per rendered frame and could be missed by
            // physics steps; FixedUpdate clears the latch.
            if (kb != null && kb.spaceKey.wasPressedThisFrame) _hopPressed = true;
            if (kb != null && kb.qKey.wasPressedThisFrame) _dashPressed = true;
            // Tidal Wave: R, Primal path only.
            if (_path == EvolutionPath.Primal
                && StackOf(MutationId.TidalWave) > 0
                && kb != null && kb.rKey.wasPressedThisFrame
                && Time.time >= _nextWaveInputTime)
            {
                NetHub.SendWave();
                _nextWaveInputTime = Time.time + 12.0f;
            }
            // The sonar cooldown comes from the current stats and starts when the sonar fires.
            if (stats.SonarUnlocked && kb != null && kb.eKey.wasPressedThisFrame && Time.time >= _nextSonarTime)
            {
                ActivateSonar(stats);
                _nextSonarTime = Time.time + stats.SonarCooldown;
            }

            UpdateBloodScent(stats);
        }

        /// <summary>
        /// Blood Scent: lists every alive hunter below the HP threshold within range, refreshed every
        /// BloodScentUpdateInterval seconds. Runs only locally and only drives the HUD.
        /// </summary>
        private void UpdateBloodScent(CalculatedFishStats stats)
        {
            // Rechecks at most once per BloodScentUpdateInterval; the interval restarts even when
            // nobody qualifies.
            if (!stats.BloodScentUnlocked || Time.time < _nextBloodScentUpdate) return;
            _nextBloodScentUpdate = Time.time + Config.BloodScentUpdateInterval.Value;

            List<string> lines = null;
            foreach (var p in PlayerManager.AlivePlayers)
            {
                if (p == null || p == _humanPlayer || MatchController.IsHumanHidden(p)) continue;
                int hp = p.Vitals.Health;
                // Compares the hunter's Health value directly with BloodScentHpThresholdPercent;
                // hunters at or above it are skipped.
                if (hp >= Config.BloodScentHpThresholdPercent.Value) continue;
                float dist = Vector3.Distance(p.Transform.position, transform.position);
                if (dist > Config.BloodScentRange.Value) continue;
                if (lines == null) lines = new List<string>();
                lines.Add(string.Format("{0}: {1}хп, {2:0}м", p.SteamName, hp, dist));
            }
            // Replaced on each refresh; stays null when nobody qualifies, so the HUD shows
            // nothing.
            _bloodScentLines = lines;
        }

        /// HUD lines for Blood Scent; null when nobody qualifies.
        public IReadOnlyList<string> BloodScentLines { get { return _bloodScentLines; } }

        private void HandleMutationChoiceInput()
        {
            if (_pendingChoice == null) return;
            var kb = Keyboard.current;
            if (kb == null) return;
            if (kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame) ChooseMutation(0);
            else if (kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame) ChooseMutation(1);
            else if (kb.digit3Key.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame) ChooseMutation(2);
        }

        /// <summary>
        /// Sends the slot index (0–2), not the mutation id; the host maps it back to its offer.
        /// </summary>
        private void ChooseMutation(int index)
        {
            if (_pendingChoice == null || index < 0 || index >= _pendingChoice.Length) return;
            NetHub.SendMutationChoice((byte)index);
            _pendingChoice = null;   // optimistic hide until host's confirming state arrives
        }

        private void HandleSkinChoiceInput()
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            if (kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame) ChooseSkin(0);
            else if (kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame) ChooseSkin(1);
            else if (kb.digit3Key.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame) ChooseSkin(2);
        }

        /// <summary>
        /// The prompt is cleared locally at once; _awaitingSkinChoice stays as is until the host's
        /// next state.
        /// </summary>
        private void ChooseSkin(int index)
        {
            if (_pendingSkinIndices == null || index < 0 || index >= _pendingSkinIndices.Length) return;
            NetHub.SendSkinChoice((byte)index);
            _pendingSkinIndices = null;
        }

        private void HandlePathChoiceInput()
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            // Key 1 picks Primal and 2 picks Intelligence; key 3 is ignored here.
            if (kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame) ChoosePath(EvolutionPath.Primal);
            else if (kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame) ChoosePath(EvolutionPath.Intelligence);
        }

        // Same optimistic-local pattern as ChooseMutation — hides the prompt instantly, waits for
        // the host's confirming S2C_FishPrivateState to sync authoritatively.
        private void ChoosePath(EvolutionPath path)
        {
            NetHub.SendPathChoice((byte)path);
            _awaitingPathChoice = false;
        }

        /// <summary>
        /// A snapshot of distances at the moment of activation; the list is not refreshed while it
        /// is shown.
        /// </summary>
        private void ActivateSonar(CalculatedFishStats stats)
        {
            _sonarLines = new List<string>();
            foreach (var player in PlayerManager.AlivePlayers)
            {
                // Skips this player, null entries and humans MatchController marks as hidden.
                if (player == null || player == _humanPlayer || MatchController.IsHumanHidden(player)) continue;
                float dist = Vector3.Distance(player.Transform.position, transform.position);
                _sonarLines.Add(string.Format("{0}: {1:0}м", player.SteamName, dist));
            }
            // A fallback line is added so the readout is never empty.
            if (_sonarLines.Count == 0) _sonarLines.Add("(охотники не найдены)");
            _sonarLinesUntil = Time.time + stats.SonarDuration;
            Debug.Log("[FishVsHunters] SONAR -> " + string.Join(", ", _sonarLines));
        }

        private void LateUpdate()
        {
            if (!IsLocallyControlled) return;
            UpdateFog();
            UpdateAimPreview();

            var mouse = Mouse.current; var stats = Stats;
            // Intelligence + holding an item: left-click does not bite.
            bool giveAwayMode = _path == EvolutionPath.Intelligence
                && _humanPlayer != null && _humanPlayer.Holding != null
                && _humanPlayer.Holding.HeldItem != null;
            // The bite cooldown starts only for player-triggered bites, not for DebugForceBite.
            if (!giveAwayMode && mouse != null && mouse.leftButton.wasPressedThisFrame && Time.time >= _nextBiteTime)
            {
                DoBite(stats);
                _nextBiteTime = Time.time + stats.BiteCooldown;
            }
        }

        private void UpdateFog()
        {
            Camera cam = _humanPlayer != null ? _humanPlayer.CurCam : null;
            // Uses the player's camera position when there is one, otherwise the fish's own
            // position.
            Vector3 p = cam != null ? cam.transform.position : transform.position;
            // Density is set only while that point is underwater; above water it is left as it
            // was.
            if (p.y < WaterManager.GetWaterHeight(p))
                RenderSettings.fogDensity = Config.UnderwaterFogDensity.Value;
        }

        /// <summary>Camera-relative WASD (forward = where the mouse looks).</summary>
        private static Vector2 ReadMoveAxis()
        {
            var kb = Keyboard.current;
            if (kb == null) return Vector2.zero;
            float x = (kb.dKey.isPressed ? 1f : 0f) - (kb.aKey.isPressed ? 1f : 0f);
            float y = (kb.wKey.isPressed ? 1f : 0f) - (kb.sKey.isPressed ? 1f : 0f);
            Vector2 m = new Vector2(x, y);
            // Diagonal input (1,1) becomes about (0.707, 0.707), so it is no faster than one key.
            return m.sqrMagnitude > 1f ? m.normalized : m;   // diagonal = same speed as the orthogonals
        }

        private static float ReadVerticalAxis()
        {
            var kb = Keyboard.current;
            if (kb == null) return 0f;
            float up = kb.spaceKey.isPressed ? 1f : 0f;
            float down = (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed) ? 1f : 0f;
            // Space and Ctrl together cancel to 0.
            return up - down;
        }

        // Velocity-based dash: adds a flat stats.DashForce along the wish direction (or facing when idle).
        private void HandleDash(Vector3 wishDir, Quaternion yawRot, CalculatedFishStats stats)
        {
            if (!stats.DashUnlocked) return;
            // Needs the Dash unlock, a latched Q press and an expired cooldown.
            if (!_dashPressed || Time.time < _nextDashTime) return;

            // With no input the fish dashes along its yaw forward; otherwise along the input
            // direction, which may include vertical.
            Vector3 dashDir = wishDir.sqrMagnitude > 0.01f ? wishDir.normalized : (yawRot * Vector3.forward);
            // Adds DashForce on top of the current velocity instead of replacing it; the next
            // ticks' blend then brings speed back down.
            _rig.linearVelocity += dashDir * stats.DashForce;
            _nextDashTime = Time.time + stats.DashCooldown;
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (!IsLocallyControlled) return;
            var stats = Stats;
            // Ramming needs the Ram unlock and an expired RamCooldown.
            if (!stats.RamUnlocked || Time.time < _nextRamTime) return;

            Player hunter = PlayerManager.GetPlayerFromBodyPart(collision.transform);
            // Only colliders belonging to another player count; prey and scenery do nothing.
            if (hunter == null || hunter == _humanPlayer) return;

            float speed = _rig.linearVelocity.magnitude;
            if (speed < Config.RamMinSpeed.Value) return;

            // The cooldown starts before damage so several contacts in one impact cannot hit
            // repeatedly.
            _nextRamTime = Time.time + Config.RamCooldown.Value;
            float speedExcess = speed - Config.RamMinSpeed.Value;
            // Damage grows with speed over the minimum, scaled by mass, and is capped; e.g. base
            // 10, minimum 5, speed 9, multiplier 2, mass 1.5 give 10 + 4·2·1.5 = 22 before the
            // cap.
            int dmg = Mathf.RoundToInt(Mathf.Min(Config.RamBaseDamage.Value + speedExcess * Config.RamSpeedDamageMultiplier.Value * stats.MassMultiplier, Config.RamMaxDamage.Value));
            // Lethality is judged from health before the hit; it decides the log tag and the kill
            // XP bonus.
            bool lethal = hunter.Vitals.Health - dmg <= 0;
            // Knockback points from the fish to the first contact, flattened; it falls back to the
            // fish's forward when the offset is almost zero.
            Vector3 outward = collision.GetContact(0).point - transform.position;
            outward.y = 0f;
            Vector3 knockDir = (outward.sqrMagnitude > 0.001f ? outward.normalized : transform.forward) * Config.RamKnockback.Value;
            Server.Instance.HitPlayer(hunter, dmg, knockDir, collision.GetContact(0).point, (byte)DamageType.Electric, null);
            Debug.Log(string.Format("[FishVsHunters] RAM -> {0} (-{1}hp, speed={2:0.0})", hunter.SteamName, dmg, speed) + (lethal ? " [KILL]" : ""));
            // XP is per point of damage dealt, plus a kill bonus when lethal.
            ReportXp(Config.XpFromHunterDamagePerPoint.Value * dmg + (lethal ? Config.XpFromHunterKill.Value : 0), false);
        }

        private void TickBleed()
        {
            // Idle while nobody bleeds or the interval has not passed.
            if (_bleedingUntil.Count == 0 || Time.time < _nextBleedTickTime) return;
            _nextBleedTickTime = Time.time + Config.BleedTickInterval.Value;
            var stats = Stats;
            List<Player> expired = null;
            foreach (var kv in _bleedingUntil)
            {
                Player p = kv.Key;
                // Null, expired or no-longer-alive hunters are only collected here because the
                // dictionary cannot change while it is enumerated.
                if (p == null || Time.time >= kv.Value || !PlayerManager.AlivePlayers.Contains(p))
                {
                    if (expired == null) expired = new List<Player>();
                    expired.Add(p);
                    continue;
                }
                // At least 1 damage per tick; e.g. 0.4 rounds to 0 and becomes 1.
                int dmg = Mathf.Max(1, Mathf.RoundToInt(stats.BleedDamagePerTick));
                Server.Instance.HitPlayer(p, dmg, Vector3.zero, p.Transform.position, (byte)DamageType.Electric, null);
                ReportXp(Config.XpFromHunterDamagePerPoint.Value * dmg, false);
            }
            if (expired != null) foreach (var p in expired) _bleedingUntil.Remove(p);
        }

        // Bite radius = (BiteRange + BiteRadius) * Scale, capped at 8m and at Config.BiteRadiusMaximum.
        private float ComputeBiteRadius(CalculatedFishStats stats)
        {
            // e.g. range 1.5 plus radius 0.5 at scale 2 gives 4 m; any scale is cut down to 8 m or
            // the config maximum, whichever is smaller.
            return Mathf.Min(8f, Config.BiteRadiusMaximum.Value, (stats.BiteRange + stats.BiteRadius) * stats.Scale);
        }

        /// <summary>
        /// Uses the same sphere and filters as DoBite and labels the nearest candidate by collider
        /// position, so the HUD shows what a bite would reach.
        /// </summary>
        private void UpdateAimPreview()
        {
            _aimLabel = null;
            var stats = Stats;
            Vector3 center = _rig.worldCenterOfMass;
            float radius = ComputeBiteRadius(stats);

            int playerMask = (int)GameInfo.PlayerLayer;
            int itemMask = (int)GameInfo.ItemPartLayer;
            Collider[] cols = Physics.OverlapSphere(center, radius, playerMask | itemMask);
            float best = float.MaxValue;
            foreach (var col in cols)
            {
                Player p = PlayerManager.GetPlayerFromBodyPart(col.transform);
                if (p != null && p != _humanPlayer)
                {
                    float d = (col.transform.position - center).sqrMagnitude;
                    // Player colliders never fall through to the item check, even when they are
                    // not the nearest.
                    if (d < best) { best = d; _aimLabel = p.SteamName; }
                    continue;
                }
                Item item = ItemManager.Get(col);
                Creature c = item != null ? item.Creature : null;
                // Skips missing creatures, this fish, bosses and dead creatures, as DoBite does.
                if (c == null || c == _creature || c.BossType != BossType.None || c.IsDead) continue;
                float d2 = (col.transform.position - center).sqrMagnitude;
                if (d2 < best) { best = d2; _aimLabel = c.GetName(); }
            }
        }

        private void DoBite(CalculatedFishStats stats)
        {
            // The bite visual is sent even when nothing is in range.
            NetHub.SendBiteVisual();

            Vector3 center = _rig.worldCenterOfMass;
            float radius = ComputeBiteRadius(stats);

            int playerMask = (int)GameInfo.PlayerLayer;
            int itemMask = (int)GameInfo.ItemPartLayer;
            Collider[] cols = Physics.OverlapSphere(center, radius, playerMask | itemMask);
            // The sets make a target with several colliders in the sphere get hit once per bite.
            var huntersHit = new HashSet<Player>();
            var creaturesHit = new HashSet<Creature>();
            var labels = new List<string>();
            foreach (var col in cols)
            {
                Player hunter = PlayerManager.GetPlayerFromBodyPart(col.transform);
                if (hunter != null)
                {
                    // Damage originates at the collider's closest point to the bite center.
                    if (hunter != _humanPlayer && huntersHit.Add(hunter)) { labels.Add(hunter.SteamName); BiteHunter(hunter, col.ClosestPoint(center), stats); }
                    continue;
                }
                Item item = ItemManager.Get(col);
                Creature c = item != null ? item.Creature : null;
                if (c == null || c == _creature || c.BossType != BossType.None || c.IsDead) continue;
                if (creaturesHit.Add(c)) { labels.Add(c.GetName() + " (" + c.GetType().Name + ")"); BitePrey(c, col.ClosestPoint(center), stats); }
            }
            Debug.Log(labels.Count > 0
                ? string.Format("[FishVsHunters] BITE -> {0} (radius={1:0.0}m, rawHits={2})", string.Join(", ", labels), radius, cols.Length)
                : string.Format("[FishVsHunters] BITE -> (nothing) (radius={0:0.0}m, rawHits={1})", radius, cols.Length));
        }

        private void BiteHunter(Player hunter, Vector3 origin, CalculatedFishStats stats)
        {
            float dmgF = stats.BiteDamage;
            // Below the Predator threshold, damage is raised by the percent bonus; e.g. 20 with a
            // 50% bonus becomes 30.
            if (stats.PredatorUnlocked && hunter.Vitals.Health < Config.PredatorHpThresholdPercent.Value) dmgF *= (1f + stats.PredatorBonusDamagePercent / 100f);
            int dmg = Mathf.RoundToInt(dmgF);
            bool lethal = hunter.Vitals.Health - dmg <= 0;
            Vector3 awayXZ = hunter.Transform.position - transform.position; awayXZ.y = 0f;
            Vector3 knockDir = (awayXZ.sqrMagnitude > 0.001f ? awayXZ.normalized : transform.forward) * Config.BiteKnockback.Value;
            Server.Instance.HitPlayer(hunter, dmg, knockDir, origin, (byte)DamageType.Electric, null);
            Debug.Log(string.Format("[FishVsHunters] HIT -> {0} (-{1}hp)", hunter.SteamName, dmg) + (lethal ? " [KILL]" : ""));
            // Only surviving hunters start bleeding; biting again resets the expiry to a full
            // BleedDuration.
            if (stats.BleedUnlocked && !lethal)
                _bleedingUntil[hunter] = Time.time + Config.BleedDuration.Value;
            int xp = Config.XpFromHunterDamagePerPoint.Value * dmg;
            if (lethal) xp += Config.XpFromHunterKill.Value;
            ReportXp(xp, false);
        }

        private void BitePrey(Creature prey, Vector3 origin, CalculatedFishStats stats)
        {
            int dmg = Mathf.RoundToInt(stats.BiteDamage);
            // Health is read before the hit so lethality and the log use the pre-bite value.
            int hpBefore = prey._hp.Value;
            bool lethal = hpBefore - dmg <= 0;
            Vector3 knockDir = (prey.transform.position - transform.position).normalized;

            Server.Instance.HitCreature(prey, _humanPlayer, dmg, origin, knockDir);
            Debug.Log(string.Format("[FishVsHunters] HIT -> {0} (-{1}hp, {2}/{3} -> {4}/{5})",
                prey.GetName(), dmg, hpBefore, prey.MaxHp, Mathf.Max(0, hpBefore - dmg), prey.MaxHp) + (lethal ? " [EATEN]" : ""));

            if (lethal)
            {
                // XP from the prey's worth, clamped to [XpMin, XpMax]; e.g. base 5 plus worth 20 ×
                // 0.5 gives 15 before clamping.
                int xp = Mathf.Clamp(Config.XpBase.Value + Mathf.RoundToInt(prey.DefaultWorth * Config.XpPerWorth.Value), Config.XpMin.Value, Config.XpMax.Value);
                Debug.Log(string.Format("[FishVsHunters] EAT -> {0} (+{1} XP)", prey.GetName(), xp));
                // A killing bite also destroys the prey item after the hit, which counts as eaten.
                prey.DestroyItem((byte)DamageType.Electric, byte.MaxValue);
                ReportXp(xp, true);
            }
        }

        private static void ReportXp(int amount, bool wasPreyEaten)
        {
            // Skipped only when there is no XP and nothing was eaten; an eaten prey is always
            // reported, even with 0 XP.
            if (amount <= 0 & !wasPreyEaten) return;
            NetHub.SendBiteReport(amount, wasPreyEaten);
        }

        /// <summary>
        /// Hunter to bleed end time. BiteHunter adds or refreshes entries, and TickBleed damages
        /// and removes them.
        /// </summary>
        private readonly Dictionary<Player, float> _bleedingUntil = new Dictionary<Player, float>();
    }
}

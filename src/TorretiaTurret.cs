/*
 * Runs an automated turret on the client that owns the object's network view. Each frame it
 * searches for a target every 0.4 seconds. It scores live characters by a weighted distance, turns
 * a yaw part and a tilt part toward a predicted aim point at a capped speed and within limits set
 * per type, and fires once both angles are within 10 degrees and the shot delay has run out.
 * Damage and timers stay on the owner. Every launch, impact and detonation is also sent as a named
 * RPC so all peers spawn the same effects. Awake copies the public damage fields into hit data
 * once and picks children and rotation limits by Type, so values must be in place before Awake to
 * take effect.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn;
using UnityEngine;
using RalveDor.Models;

namespace RalveDor.Scripts
{
    public class TorretiaTurret : MonoBehaviour
    {
        /// <summary>
        /// Picks the fire routine in Update and the children and rotation limits loaded in Awake.
        /// Gun and LightGun share the hitscan routine, SignalTurret launches a flare, and
        /// MissileGun flies one guided missile at a time.
        /// </summary>
        public enum TurretType
        {
            Gun,
            SignalTurret,
            LightGun,
            MissileGun
        }
    
        /// <summary>
        /// NoTarget recentres the turret, ScanTarget tracks a chosen target without firing, and
        /// AttackTarget tracks and fires. SetTarget picks among them from the weighted score of the
        /// best target.
        /// </summary>
        public enum TurretPatrolType
        {
            NoTarget,
            ScanTarget,
            AttackTarget
        }
    
        /// <summary>
        /// Used as the attack threshold in SetTarget, the 1.5x search radius, the base for the
        /// priority penalties in FindNewTarget, and the flamethrower capsule length.
        /// </summary>
        public float Range = 20f;
        /// <summary>
        /// Targets nearer than this get twice Range added to their score, so a turret with a dead
        /// zone prefers anything farther out.
        /// </summary>
        public float MinimumRange;
        /// <summary>
        /// Seconds added to the shot delay after each gun or signal shot. For the missile it is the
        /// delay set once the missile detonates.
        /// </summary>
        public float FireInterval = 1f;
        public float Damage;
        public float BluntDamage;
        public float PierceDamage;
        public float FireDamage;
        public float FrostDamage;
        public float LightningDamage;
        public float PoisonDamage;
        public float SpiritDamage;
        /// <summary>
        /// Radius of the missile's area damage sphere, and the divisor of the falloff ratio in
        /// DamageAreaTargets.
        /// </summary>
        public float DamageRadius;
    
        // Ranged
        public float RangedDamage;
        public float RangedBluntDamage;
        public float RangedPierceDamage;
        public float RangedFireDamage;
        public float RangedFrostDamage;
        public float RangedLightningDamage;
        public float RangedPoisonDamage;
        public float RangedSpiritDamage;
    
        public TurretType Type;
    
        /// <summary>
        /// Seconds between target searches. Update adds it to the timer rather than resetting the
        /// timer, so searches keep an even rate.
        /// </summary>
        private readonly float _targetUpdateInterval = 0.4f;
    
        /// <summary>
        /// Layers that count as blocking line of sight in CanSeeCharacter. Character layers are
        /// left out, so other creatures do not hide a target.
        /// </summary>
        private readonly int _viewBlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
            "terrain", "viewblock", "vehicle");
        /// <summary>
        /// Character layers only, used to find whatever character stands first between the turret
        /// and a candidate.
        /// </summary>
        private readonly int _viewBlockMaskPlayersCharactersOnly = LayerMask.GetMask("character", "character_net",
            "character_ghost", "character_noenv");
        /// <summary>
        /// Solids plus character and hitbox layers. Gun rays, missile rays and the area damage
        /// overlaps use it, so shots stop at walls and terrain as well as at bodies.
        /// </summary>
        private readonly int _rayMaskSolids = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
            "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv",
            "vehicle");
    
        /// <summary>
        /// Built once in Awake. Each hit clones it first, so changes made for one hit, such as
        /// zeroing blunt and pierce against players, do not carry over.
        /// </summary>
        private HitData _hitData;
        /// <summary>
        /// Damage applied over DamageRadius when a missile detonates, separate from the direct-hit
        /// damage in _hitData.
        /// </summary>
        private HitData _rangedHitData;
        private Character _target;
        private float _updateTargetTimer;
        /// <summary>
        /// Counts down only while positive. Firing adds FireInterval, and a missile launch parks it
        /// at float.MaxValue until DetonateMissile resets it.
        /// </summary>
        private float _nextShootDelayTimer;
    
        /// <summary>
        /// Filled in Awake from children named LaunchPosition1, LaunchPosition2 and so on. It stays
        /// empty for the signal type.
        /// </summary>
        private List<Barrel> _barrelList = new List<Barrel>();
        /// <summary>
        /// Round-robin index into _barrelList shared by gun and missile fire. Its current value is
        /// sent in the fire RPCs, so it is advanced only after sending.
        /// </summary>
        private int _nextBarrelIdToUse;
    
        private AudioSource[] _audioSources;
    
        private GameObject _turretTurn;
        private GameObject _turretTilt;
        private GameObject _turretAimPoint;
        private TurretPatrolType _turretMode = TurretPatrolType.NoTarget;
        private GameObject _lightYellow;
        private GameObject _lightRed;
        private GameObject _lightLaser;
        private GameObject _dirtImpactPrefab;
        
        private GameObject _signalFlare;
        private GameObject _signalLaunchEffect;
    
        private GameObject _missileGameObject;
        private GameObject _missileExplosionEffect;
        private GameObject _missileExplosionEffectLight;
    
        /// <summary>
        /// Set by the owner at launch and cleared at detonation. Update moves the missile only
        /// while both this and _missileActiveInGame are true.
        /// </summary>
        private bool _missileActiveInFlight;
        /// <summary>
        /// Set and cleared by the launch and detonate RPC handlers, so it follows the missile
        /// object's shown state on every peer.
        /// </summary>
        private bool _missileActiveInGame;
        /// <summary>
        /// Radians per second passed to Vector3.RotateTowards, so 1.1 is about 63 degrees a second
        /// of course change.
        /// </summary>
        private float _missileTurnRate = 1.1f;
        /// <summary>
        /// Units per second. With the 100-unit self-detonation check, a missile fired straight out
        /// lasts about 5 seconds.
        /// </summary>
        private float _missileVelocity = 20f;

        /// <summary>
        /// The yaw and tilt angles that the rotation code in Update chases. The current target sets
        /// them, or they are zeroed when there is no target.
        /// </summary>
        private DegreesSpecifier _aimResult;
        /// <summary>
        /// Scratch result written by both target validation and aim updates.
        /// UpdateAimInfoForCurrentTarget copies its fields into _aimResult, so candidate checks in
        /// a search do not move the live aim.
        /// </summary>
        private DegreesSpecifier _aimResultTempCalcHolder;
    
        /// <summary>
        /// Degrees by which both current angles may differ from the aim before Update lets the
        /// turret fire.
        /// </summary>
        private float _allowedAimDeviance = 10f;
        /// <summary>
        /// Rotation limits in degrees set per type in Awake. A value of zero or less turns off that
        /// limit in both the rotation and validation checks.
        /// </summary>
        private float _maxRotationHorizontalLeft;
        private float _maxRotationHorizontalRight;
        private float _maxRotationVerticalUp;
        private float _maxRotationVerticalDown;

        /// <summary>
        /// Degrees per second for both yaw and tilt.
        /// </summary>
        private float _rotationSpeed;
        /// <summary>
        /// Current yaw and tilt in local degrees. They are wrapped back into about -180 to 180
        /// whenever a step passes those bounds.
        /// </summary>
        private float _currentRotationY;
        private float _currentRotationX;
    
        private ZNetView _zNetView;

        private void Awake()
        {
            // Every AudioSource on this object is routed to the game's ambient mixer group and
            // scaled by the configured turret volume.
            _audioSources = GetComponents<AudioSource>();
            foreach (AudioSource audioSource in _audioSources)
            {
                audioSource.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
            }

            // Listen to sound volume setting change
            SetVolume();
            // Keeps the volume in step with the config while the turret lives. OnDestroy removes
            // this handler.
            ZTurretDefense.TurretVolume.SettingChanged += SetVolume;

            Jotunn.Logger.LogDebug($"### Turret[{gameObject.GetInstanceID()}]: Register ZNetView");
            _zNetView = GetComponent<ZNetView>();
            // The RPC names and parameter types must match the InvokeRPC calls exactly, or the
            // calls will not reach these handlers on other peers.
            _zNetView.Register<int, Vector3, Vector3>("ZTD_FireTurretGun", RPC_FireTurretGun);
            _zNetView.Register<Vector3>("ZTD_FireSignalFlare", RPC_FireSignalFlare);
            _zNetView.Register<int>("ZTD_LaunchMissile", RPC_LaunchMissile);
            _zNetView.Register<Vector3, Vector3>("ZTD_DetonateMissile", RPC_DetonateMissile);
            Jotunn.Logger.LogDebug($"### Turret[{gameObject.GetInstanceID()}]: Register ZNetView - Done");

            // Reads the public damage fields as they are at this moment. Changing them later does
            // not change this HitData.
            _hitData = new HitData
            {
                m_damage =
                {
                    m_damage = Damage,
                    m_blunt = BluntDamage,
                    m_pierce = PierceDamage,
                    m_fire = FireDamage,
                    m_frost = FrostDamage,
                    m_lightning = LightningDamage,
                    m_poison = PoisonDamage,
                    m_spirit = SpiritDamage
                },
                m_ranged = true,
                m_staggerMultiplier = 1.4f
            };

            // Used only for missile area damage. Its stagger multiplier is 5.0, against 1.4 for
            // direct hits.
            _rangedHitData = new HitData
            {
                m_damage =
                {
                    m_damage = RangedDamage,
                    m_blunt = RangedBluntDamage,
                    m_pierce = RangedPierceDamage,
                    m_fire = RangedFireDamage,
                    m_frost = RangedFrostDamage,
                    m_lightning = RangedLightningDamage,
                    m_poison = RangedPoisonDamage,
                    m_spirit = RangedSpiritDamage
                },
                m_ranged = true,
                m_staggerMultiplier = 5.0f
            };

            // Children are looked up by name. Of these, only the lights are null-checked before
            // use.
            _turretTurn = HelperLib.GetChildGameObject(this.gameObject, "TurretTurn");
            _turretTilt = HelperLib.GetChildGameObject(this.gameObject, "TurretTilt");
            _turretAimPoint = HelperLib.GetChildGameObject(this.gameObject, "AimPoint");

            _lightYellow = HelperLib.GetChildGameObject(gameObject, "Light (Yellow)");
            _lightRed = HelperLib.GetChildGameObject(gameObject, "Light (Red)");
            _lightLaser = HelperLib.GetChildGameObject(gameObject, "Light (Laser)");

            _dirtImpactPrefab = HelperLib.GetChildGameObject(gameObject, "DirtImpact");

            // Only the signal turret loads the flare and its launch effect, and only
            // RPC_FireSignalFlare uses them.
            if (Type == TurretType.SignalTurret)
            {
                _signalFlare = HelperLib.GetChildGameObject(this.gameObject, "LightFlareEffect");
                _signalLaunchEffect = HelperLib.GetChildGameObject(this.gameObject, "SignalTurretLaunchEffect");
            }

            // The missile and its explosion effects are single children reused for every launch.
            if (Type == TurretType.MissileGun)
            {
                _missileGameObject = HelperLib.GetChildGameObject(this.gameObject, "MissilePrefab");
                _missileExplosionEffect = HelperLib.GetChildGameObject(this.gameObject, "MissileImpactEffect");
                _missileExplosionEffectLight = HelperLib.GetChildGameObject(this.gameObject, "MissileImpactEffectLight");
            }

            // Collect barrel gunObjects
            if (Type == TurretType.Gun || Type == TurretType.LightGun || Type == TurretType.MissileGun)
            {
                // The signal turret skips this, so its barrel list stays empty.
                _barrelList = FindBarrels();
            }

            _aimResult = new DegreesSpecifier();
            _aimResultTempCalcHolder = new DegreesSpecifier();

            // For example, a Gun yaws up to 120 degrees either way, tilts 65 up (negative X) and
            // 40 down, at 130 degrees a second. A SignalTurret can turn all the way around at 360
            // degrees a second.
            switch (Type)
            {
                case TurretType.Gun:
                    _maxRotationHorizontalLeft = 120f;
                    _maxRotationHorizontalRight = 120f;
                    _maxRotationVerticalUp = 65f;
                    _maxRotationVerticalDown = 40f;
                    _rotationSpeed = 130f;
                    break;

                case TurretType.SignalTurret:
                    _maxRotationHorizontalLeft = 180f;
                    _maxRotationHorizontalRight = 180f;
                    _maxRotationVerticalUp = 90f;
                    _maxRotationVerticalDown = 85f;
                    _rotationSpeed = 360f;
                    break;

                case TurretType.LightGun:
                    _maxRotationHorizontalLeft = 120f;
                    _maxRotationHorizontalRight = 120f;
                    _maxRotationVerticalUp = 45f;
                    _maxRotationVerticalDown = 25f;
                    _rotationSpeed = 50f;
                    break;
                
                case TurretType.MissileGun:
                    _maxRotationHorizontalLeft = 120f;
                    _maxRotationHorizontalRight = 120f;
                    _maxRotationVerticalUp = 65f;
                    _maxRotationVerticalDown = 40f;
                    _rotationSpeed = 100f;
                    break;
            }

            // A random start spreads the searches of many turrets placed together across different
            // frames.
            _updateTargetTimer = UnityEngine.Random.Range(0f, _targetUpdateInterval);
        }

        /// <summary>
        /// Counts up from 1 and stops at the first missing LaunchPosition number. With children 1,
        /// 2 and 4, only two barrels are found.
        /// </summary>
        private List<Barrel> FindBarrels()
        {
            int barrelId = 0;
            GameObject foundGameObject;

            List<Barrel> barrelList = new List<Barrel>();
            do
            {
                barrelId++;
                foundGameObject = FindBarrelGameObjectById(barrelId);
                if (foundGameObject != null)
                {
                    barrelList.Add(TurnGameObjectIntoBarrel(foundGameObject));
                }
            } while (foundGameObject != null);

            return barrelList;
        }

        private GameObject FindBarrelGameObjectById(int id)
        {
            return HelperLib.GetChildGameObject(gameObject, $"LaunchPosition{id}");
        }

        /// <summary>
        /// Pairs a barrel with its LaunchEffect and LaunchAudio children, which the fire RPCs clone
        /// at the barrel's position.
        /// </summary>
        private Barrel TurnGameObjectIntoBarrel(GameObject barrelGameObject)
        {
            GameObject launchEffect = HelperLib.GetChildGameObject(barrelGameObject, "LaunchEffect");
            GameObject launchAudio = HelperLib.GetChildGameObject(barrelGameObject, "LaunchAudio");
            return new Barrel(barrelGameObject, launchEffect, launchAudio);
        }

        /// <summary>
        /// Copies a config entry onto the public fields. Enum.Parse ignores case here and throws on
        /// a type name that matches no TurretType member.
        /// </summary>
        public void Initialize(TurretConfig turretConfig)
        {
            Type = (TurretType)Enum.Parse(typeof(TurretType), turretConfig.type, true);
            Range = turretConfig.range;
            MinimumRange = turretConfig.minimumRange;
            FireInterval = turretConfig.fireInterval;
            Damage = turretConfig.damage;
            BluntDamage = turretConfig.bluntDamage;
            PierceDamage = turretConfig.pierceDamage;
            FireDamage = turretConfig.fireDamage;
            FrostDamage = turretConfig.frostDamage;
            LightningDamage = turretConfig.lightningDamage;
            PoisonDamage = turretConfig.poisonDamage;
            SpiritDamage = turretConfig.spiritDamage;
            DamageRadius = turretConfig.damageRadius;
            
            RangedDamage = turretConfig.rangedDamage;
            RangedBluntDamage = turretConfig.rangedBluntDamage;
            RangedPierceDamage = turretConfig.rangedPierceDamage;
            RangedFireDamage = turretConfig.rangedFireDamage;
            RangedFrostDamage = turretConfig.rangedFrostDamage;
            RangedLightningDamage = turretConfig.rangedLightningDamage;
            RangedPoisonDamage = turretConfig.rangedPoisonDamage;
            RangedSpiritDamage = turretConfig.rangedSpiritDamage;
        }

        /// <summary>
        /// Mirrors the check at the top of Update: a missing view counts as not owning.
        /// </summary>
        public bool IsOwner()
        {
            if (_zNetView == null || !_zNetView.IsOwner())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Matches the SettingChanged event signature and forwards to the parameterless version.
        /// </summary>
        private void SetVolume(object sender, EventArgs e)
        {
            SetVolume();
        }

        /// <summary>
        /// Reads the current config value and applies it to every audio source.
        /// </summary>
        private void SetVolume()
        {
            Jotunn.Logger.LogDebug($"### Turret[{gameObject.GetInstanceID()}]: Sound Volume: {ZTurretDefense.TurretVolume.Value}");
            // Configs are in 0-100 range so normalize to 0-1 and then scale to 0-0.5
            foreach (var audioSource in _audioSources)
            {
                // A config value of 100 gives volume 0.5, and 50 gives 0.25.
                audioSource.volume = ZTurretDefense.TurretVolume.Value * 0.005f;
            }
        }

        /// <summary>
        /// Awake fills _audioSources just before it subscribes, so a non-null array marks that the
        /// subscription was made.
        /// </summary>
        private void OnDestroy()
        {
            // Remove sound volume setting listener
            if (_audioSources != null)
            {
                ZTurretDefense.TurretVolume.SettingChanged -= SetVolume;
            }
        }
    
        /// <summary>
        /// Steps run in this order each frame on the owner only: move any missile, search on timer,
        /// drop a dead target or refresh aim, recentre with no target, rotate yaw then tilt, tick
        /// the shot delay, then fire if aligned.
        /// </summary>
        private void Update()
        {
            if (_zNetView == null || !_zNetView.IsOwner())
            {
                return;
            }
    
            // The search timer only counts down on the owner. A peer that gains ownership resumes
            // from wherever its timer stands.
            _updateTargetTimer -= Time.deltaTime;

            // Both flags are needed because the owner sets one and the RPC sets the other. Moving
            // only after both are set keeps the owner from steering a missile that has not been
            // shown yet.
            if (Type == TurretType.MissileGun && _missileActiveInFlight && _missileActiveInGame)
            {
                // Missile in flight
                ControlAndMoveMissile();
            }

            if (_updateTargetTimer < 0.0f) 
            {
                FindNewTarget();
                // Adding rather than resetting keeps the average rate. A timer at -0.05 becomes
                // 0.35, not 0.4.
                _updateTargetTimer += _targetUpdateInterval;
            }

            // Is there a target but did it die?
            if (_target != null)
            {
                // Clearing a dead target at once drops the mode to NoTarget, turning off the
                // lights before the next search.
                if (_target.IsDead())
                {
                    SetTarget(null, 0);
                    Jotunn.Logger.LogDebug($"### Turret[{gameObject.GetInstanceID()}]: Target dead - deactivating");
                }
                else
                {
                    // Player/Character still there, update target direction and aim
                    UpdateAimInfoForCurrentTarget();
                }
            }

            // No target - back to center
            if (_turretMode == TurretPatrolType.NoTarget)
            {
                // Zeroed angles make the rotation code below swing the turret back to its rest
                // pose.
                _aimResult.DegreesY = 0;
                _aimResult.DegreesX = 0;
                _aimResult.Distance = 0;
            }
            
            // Horizontal rotation
            float deltaDegreesForRotationY = _currentRotationY - _aimResult.DegreesY;
            // Skips the work once yaw is close enough, so the transform is not rewritten every
            // frame.
            if (Math.Abs(deltaDegreesForRotationY) > 0.00001f)
            {
                // At 130 degrees a second and 60 frames a second, one step is about 2.17 degrees.
                // It is clipped below so the turret stops exactly on the aim.
                float actualStepLength = _rotationSpeed * Time.deltaTime;

                // Protect against driving beyond the target
                if (actualStepLength > Math.Abs(deltaDegreesForRotationY))
                {
                    actualStepLength = Math.Abs(deltaDegreesForRotationY);
                }

                // Moves toward the aim by the signed difference, not the shortest way round. A yaw
                // of 170 chasing -170 goes back through 0.
                if (_currentRotationY > _aimResult.DegreesY)
                {
                    _currentRotationY -= actualStepLength;
                    // Protect against turning too far and breaking the model
                    if (_maxRotationHorizontalLeft > 0 && _currentRotationY < -_maxRotationHorizontalLeft)
                    {
                        _currentRotationY = -_maxRotationHorizontalLeft;
                    }
                    // If turning past the back: Reset back to the other side so that it turns properly in the next step
                    if (_currentRotationY < -180)
                    {
                        // Wrapping keeps the angle in range so the next frame's signed difference
                        // is computed against comparable values.
                        _currentRotationY += 360;
                    }
                }
                else
                {
                    _currentRotationY += actualStepLength;
                    // Protect against turning too far and breaking the model
                    if (_maxRotationHorizontalRight > 0 && _currentRotationY > _maxRotationHorizontalRight)
                    {
                        _currentRotationY = _maxRotationHorizontalRight;
                    }
                    // If turning past the back: Reset back to the other side so that it turns properly in the next step
                    if (_currentRotationY > 180)
                    {
                        _currentRotationY -= 360;
                    }
                }

                // Yaw rotates only the turn part. Tilt is applied separately to its own child.
                _turretTurn.transform.localEulerAngles = new Vector3(0, _currentRotationY, 0);
            }
            
            // Vertical/Tilt rotation
            float deltaDegreesForRotationX = _currentRotationX - _aimResult.DegreesX;
            // Tilt uses a coarser stop threshold than yaw.
            if (Math.Abs(deltaDegreesForRotationX) > 0.001f)
            {
                float actualStepLength = _rotationSpeed * Time.deltaTime;

                // Protect against driving beyond the target
                if (actualStepLength > Math.Abs(deltaDegreesForRotationX))
                {
                    actualStepLength = Math.Abs(deltaDegreesForRotationX);
                }

                // Negative X tilts up, so the up limit is enforced on the way down in value and
                // the down limit on the way up.
                if (_currentRotationX > _aimResult.DegreesX)
                {
                    _currentRotationX -= actualStepLength;
                    // Protect against turning too far and breaking the model
                    if (_maxRotationVerticalUp > 0 && _currentRotationX < -_maxRotationVerticalUp)
                    {
                        _currentRotationX = -_maxRotationVerticalUp;
                    }
                    // If turning past the back: Reset back to the other side so that it turns properly in the next step
                    if (_currentRotationX < -180)
                    {
                        _currentRotationX += 360;
                    }
                }
                else
                {
                    _currentRotationX += actualStepLength;
                    // Protect against turning too far and breaking the model
                    if (_maxRotationVerticalDown > 0 && _currentRotationX > _maxRotationVerticalDown)
                    {
                        _currentRotationX = _maxRotationVerticalDown;
                    }
                    // If turning past the back: Reset back to the other side so that it turns properly in the next step
                    if (_currentRotationX > 180)
                    {
                        _currentRotationX -= 360;
                    }
                }

                // Applied as a local X rotation, so the tilt part pitches relative to the already
                // yawed turn part.
                _turretTilt.transform.localEulerAngles = new Vector3(_currentRotationX, 0, 0);
            }
            
            // Handle shooting
            if (_nextShootDelayTimer > 0.0f)
            {
                // The delay can end slightly below zero. The next shot adds FireInterval to that
                // remainder, so -0.01 plus 1 gives 0.99 and the cadence holds.
                _nextShootDelayTimer -= Time.deltaTime;
            }

            // ScanTarget rotates toward its target above but never reaches the fire code.
            if (_turretMode != TurretPatrolType.AttackTarget)
            {
                return;
            }

            // Differences are taken again after this frame's rotation, so firing uses the updated
            // angles.
            deltaDegreesForRotationY = _currentRotationY - _aimResult.DegreesY;
            deltaDegreesForRotationX = _currentRotationX - _aimResult.DegreesX;

            // Target not acquired: Abort
            if (Math.Abs(deltaDegreesForRotationY) > _allowedAimDeviance || Math.Abs(deltaDegreesForRotationX) > _allowedAimDeviance)
            {
                // Either axis being more than 10 degrees off blocks the shot, whatever the shot
                // delay.
                return; // Not yet correctly rotated toward our target
            }

            // Target acquired and ready to fire
            if (_nextShootDelayTimer <= 0)
            {
                // Only the fire routine differs by type. Targeting and rotation are shared.
                switch (Type)
                {
                    case TurretType.Gun:
                    case TurretType.LightGun:
                        FireGun();
                        break;

                    case TurretType.SignalTurret:
                        TriggerSignal();
                        break;
                    
                    case TurretType.MissileGun:
                        TriggerMissileLaunch();
                        break;

                }
            }
        }
        
        /// <summary>
        /// Fires from one barrel per call and cycles through them. With three barrels the shots go
        /// 0, 1, 2, 0.
        /// </summary>
        private void FireGun()
        {
            if (_barrelList == null)
            {
                return;
            }

            // An empty barrel list fails this check on every call, so a turret with no
            // LaunchPosition children never fires.
            if (_nextBarrelIdToUse >= _barrelList.Count)
            {
                return;
            }

            // Added before the shot, so a ray that misses still costs a full interval.
            _nextShootDelayTimer += FireInterval;
            // The ray starts at the barrel but points along the tilt part's forward, so all
            // barrels fire parallel rays.
            LaunchProjectileAndRegisterHitPosition(
                _turretTilt.transform.rotation,
                _barrelList[_nextBarrelIdToUse].ThisBarrelGameObject.transform.position
            );
            // Advanced after the launch because that call sends the current index in its RPC to
            // choose which barrel shows the muzzle effects.
            _nextBarrelIdToUse++;

            if (_nextBarrelIdToUse >= _barrelList.Count)
            {
                _nextBarrelIdToUse = 0;
            }
        }
        
        /// <summary>
        /// Needs no barrels. Each interval it broadcasts one flare starting 15 units above the
        /// turret's base position.
        /// </summary>
        private void TriggerSignal()
        {
            _nextShootDelayTimer += FireInterval;
        
            Vector3 startLocation = new Vector3(transform.position.x, transform.position.y + 15.0f, transform.position.z);

            Jotunn.Logger.LogDebug($"### Turret[{gameObject.GetInstanceID()}]: Trigger Signal: {startLocation}");
            // Everybody includes the owner, so the sender also runs the handler and spawns the
            // flare locally.
            _zNetView.InvokeRPC(ZNetView.Everybody, "ZTD_FireSignalFlare", startLocation);
        }
    
        /// <summary>
        /// Launches one missile from the next barrel and blocks further launches until that missile
        /// detonates.
        /// </summary>
        private void TriggerMissileLaunch()
        {
            if (_barrelList == null)
            {
                return;
            }

            if (_nextBarrelIdToUse >= _barrelList.Count)
            {
                return;
            }

            // Set delay to max val
            _nextShootDelayTimer = float.MaxValue;
            
            // Sent before the index advances, so every peer places the missile at the barrel the
            // owner chose.
            _zNetView.InvokeRPC(ZNetView.Everybody, "ZTD_LaunchMissile", _nextBarrelIdToUse);

            // Only the owner sets the flight flag. Update moves the missile only once the RPC has
            // also set the in-game flag.
            _missileActiveInFlight = true;
            
            _nextBarrelIdToUse++;

            if (_nextBarrelIdToUse >= _barrelList.Count)
            {
                _nextBarrelIdToUse = 0;
            }
        }
    
        /// <summary>
        /// distanceValue is the weighted score from FindNewTarget, not the raw distance. With Range
        /// 20, a hidden target 10 units away scores 10 plus 60, which is 70, and so only gets
        /// ScanTarget. A player 8 units away scores 208 and is also only scanned.
        /// </summary>
        private void SetTarget(Character target, float distanceValue)
        {
            _target = target;
        
            // No target -> Switch to Search
            if (_target == null)
            {
                UpdateMode(TurretPatrolType.NoTarget);
                return;
            }

            // Target in range?
            if (distanceValue <= Range)
            {
                UpdateMode(TurretPatrolType.AttackTarget);
                return;
            }

            UpdateMode(TurretPatrolType.ScanTarget);
        }
        
        /// <summary>
        /// Returns early when the mode is unchanged, so the lights are only toggled on real
        /// transitions.
        /// </summary>
        private void UpdateMode(TurretPatrolType newMode)
        {
            if (newMode == _turretMode)
            {
                return;
            }

            _turretMode = newMode;
        
            Jotunn.Logger.LogDebug($"### Turret[{gameObject.GetInstanceID()}]: New Mode: {newMode}");

            // Yellow alone marks ScanTarget, and red plus laser mark AttackTarget. NoTarget turns
            // all three off.
            bool lightYellowActive = false;
            bool lightRedAndLaserActive = false;
            if (_turretMode == TurretPatrolType.ScanTarget)
            {
                lightYellowActive = true;
            }
            else
            {
                if (_turretMode == TurretPatrolType.AttackTarget)
                {
                    lightRedAndLaserActive = true;
                }
            }

            // Lights
            if (lightRedAndLaserActive)
            {
                if (_lightRed != null)
                {
                    _lightRed.SetActive(true);
                }
                if (_lightLaser != null)
                {
                    _lightLaser.SetActive(true);
                }
            }
            else
            {
                if (_lightRed != null)
                {
                    _lightRed.SetActive(false);
                }
                if (_lightLaser != null)
                {
                    _lightLaser.SetActive(false);
                }
            }

            if (lightYellowActive)
            {
                if (_lightYellow != null)
                {
                    _lightYellow.SetActive(true);
                }
            }
            else if (_lightYellow != null)
            {
                _lightYellow.SetActive(false);
            }
        }
    
        /// <summary>
        /// Scores every live character and keeps the lowest score. If nothing passes, bestTarget
        /// stays null and SetTarget switches to NoTarget. The penalties add up: with Range 20, an
        /// alerted tameable creature with tameness over 10 at 12 units, hidden from view, scores 12
        /// plus 100 plus 60, which is 172.
        /// </summary>
        private void FindNewTarget()
        {
            Character bestTarget = null;
            // A sentinel larger than any score a candidate can reach within the 1.5x search
            // radius.
            float bestDistance = 99999.0f;
            foreach (var target in Character.GetAllCharacters())
            {
                // Check for dead chars, skipping
                if (target.IsDead())
                {
                    continue;
                }
            
                // Check if target is within search range
                float distance = GetRangeToCharacter(target);
                // The search reaches 1.5 times Range, so targets between Range and 1.5 times Range
                // are tracked in ScanTarget but not fired on.
                if (distance > Range * 1.5f)
                {
                    continue;
                }
            
                // Targets closer than the minimum range are pushed back in priority
                if (distance < MinimumRange)
                {
                    // With Range 20 and MinimumRange 5, a target 3 units away scores 43, so a
                    // target 30 units away is chosen first.
                    distance += Range * 2;
                }
            
                // Ignore animals and tamed creatures
                if (target.GetFaction() == Character.Faction.AnimalsVeg || target.IsTamed())
                {
                    // Creatures of the AnimalsVeg faction and tamed creatures are never chosen.
                    continue;
                }
            
                // Tameable creatures
                if (target.GetBaseAI() != null && target.GetBaseAI().m_tamable != null)
                {
                    // Target not yet alerted - Do not shoot yet (perhaps just passing by without causing trouble)
                    if (!target.GetBaseAI().IsAlerted())
                    {
                        // Tameable creatures are skipped until their AI reports being alerted.
                        continue;
                    }
                
                    // Valuable tameable target, pretend to be further away
                    if (target.GetBaseAI().m_tamable.GetTameness() > 10)
                    {
                        // Five times Range pushes a partly tamed creature behind nearly any other
                        // candidate.
                        distance = Range * 5.0f + distance;
                    }
                }
                // Hostile and Not Alerted: lower priority
                if (target.GetFaction() == Character.Faction.ForestMonsters && target.GetBaseAI() != null && !target.GetBaseAI().IsAlerted())
                {
                    // An unalerted ForestMonsters creature counts as twice as far away, so alerted
                    // threats at similar range come first.
                    distance *= 2.0f;
                }
            
                // Hidden targets get lower priority
                if (!CanSeeCharacter(target))
                {
                    // Hidden targets skip the behind-players test because this is an else-if
                    // chain. They only get the 3x Range penalty.
                    distance = Range * 3.0f + distance;
                }
                // Lower priority if player(s) are hiding the target
                else if (target.GetFaction() != Character.Faction.Players && CharacterBehindPlayers(target))
                {
                    // A non-player whose line to the turret first meets a player counts as farther
                    // away, which lowers the chance of shooting through that player.
                    distance = Range * 2.0f + distance;
                }

                // The half-range check comes after the earlier penalties, so a hidden player 5
                // units from a turret with Range 20 scores 65 and is dropped.
                if (target.GetFaction() == Character.Faction.Players)
                {
                    // Players are only considered within half range
                    if (distance >= Range * 0.5f)
                    {
                        // Dropped players are not considered at all, not even as a last resort.
                        continue;
                    }

                    // Last resort only: anything else goes before a player
                    distance = Range * 10.0f + distance;
                }

                // Don't attack anything that can't be hit because of the rotational restrictions
                // No gun barrel can and should shoot into itself or the gun housing, so don't even try it.
                if (!ValidateTargetAgainstRotateRestrictions(target.m_currentVel, target, _aimResultTempCalcHolder))
                {
                    // Checked last because it runs an intercept and angle calculation for each
                    // candidate that got this far.
                    continue;
                }
                
                // Select the target with the best (lowest) weighted distance
                if (distance < bestDistance)
                {
                    // Strict comparison keeps the earlier character in enumeration order when two
                    // scores tie.
                    bestDistance = distance;
                    bestTarget = target;
                }
            }

            SetTarget(bestTarget, bestDistance);
        }
    
        /// <summary>
        /// Measured from the aim point to the body centre. Search radius and minimum range use this
        /// value.
        /// </summary>
        private float GetRangeToCharacter(Character character)
        {
            return Vector3.Distance(character.GetCenterPoint(), _turretAimPoint.transform.position);
        }
    
        /// <summary>
        /// Casts toward the eyes, not the centre. A target with its eyes behind cover counts as
        /// hidden even if its body shows.
        /// </summary>
        private bool CanSeeCharacter(Character character)
        {
            var directionToTarget = character.m_eye.position - _turretAimPoint.transform.position;
            var blocked = Physics.Raycast(_turretAimPoint.transform.position, directionToTarget.normalized, directionToTarget.magnitude,
                _viewBlockMask);
            return !blocked;
        }
    
        /// <summary>
        /// Casts toward the target's centre against character layers only and looks at the first
        /// hit. Hitting the target itself, or any non-player, does not count as blocking.
        /// </summary>
        private bool CharacterBehindPlayers(Character character)
        {
            // Setup aiming
            var directionToTarget = character.GetCenterPoint() - _turretAimPoint.transform.position;
            var ray = new Ray(_turretAimPoint.transform.position, directionToTarget.normalized);

            if (!Physics.Raycast(ray, out var hit, directionToTarget.magnitude, _viewBlockMaskPlayersCharactersOnly))
            {
                // No other character in between
                return false;
            }

            // Hits on child colliders such as hitboxes are traced to the root object, which
            // carries the Character.
            var characterInBetween = hit.collider.transform.root.gameObject.GetComponent<Character>();
            if (characterInBetween == null)
            {
                Jotunn.Logger.LogWarning($"### Turret[{gameObject.GetInstanceID()}]: WARNING: Target search: Unexpected scanline hit, NOT A CHARACTER: {hit.collider.transform.root.gameObject.name}");
                HelperLib.PrintOutGameObjectInfo(hit.collider.transform.root.gameObject);
                return false;
            }

            // Target hit itself: Ignore and return as fast as possible
            if (characterInBetween == character)
            {
                return false;
            }

            // Only players count as blocking
            if (characterInBetween.GetFaction() != Character.Faction.Players)
            {
                return false;
            }

            return true;
        }
    
        /// <summary>
        /// Predicts the target's position from its velocity, computes the needed yaw and tilt into
        /// aimResult, and rejects angles more than 5 degrees past any active limit. Prediction here
        /// starts from the character's transform position, while aiming uses its centre point.
        /// </summary>
        private bool ValidateTargetAgainstRotateRestrictions(Vector3 targetVelocity, Character characterEvaluated, DegreesSpecifier aimResult)
        {
            // Predict target location based on last move and estimated missile travel time
            float shotSpeed = 1000.0f; // We can't adjust it here so just tell it's to fly insanely fast
            Vector3 targetLocation = MathHelper.FirstOrderIntercept(_turretAimPoint.transform.position, Vector3.zero, shotSpeed, characterEvaluated.transform.position, targetVelocity);

            // Calculate aim
            MathHelper.GetDegreesBetweenAimAndTarget(
                aimResult,
                _turretAimPoint.transform,
                targetLocation, null
            );

            // Check results - no 100% values as filter...
            float safetyTolerance = 5.0f;
            // With a 120-degree limit, a DegreesY of -125 passes and -125.1 fails. The right side
            // mirrors this with positive values.
            if (_maxRotationHorizontalLeft > 0 && -_maxRotationHorizontalLeft + (-safetyTolerance) > aimResult.DegreesY)
            {
                return false;
            }    
            if (_maxRotationHorizontalRight > 0 && _maxRotationHorizontalRight + safetyTolerance < aimResult.DegreesY)
            {
                return false;
            }    
            // Up is negative X, so the sign is flipped. With an up limit of 65, a DegreesX of -70
            // passes and -71 fails.
            if (_maxRotationVerticalUp > 0 && _maxRotationVerticalUp + safetyTolerance < -aimResult.DegreesX)
            {
                return false;
            }
            if (_maxRotationVerticalDown > 0 && _maxRotationVerticalDown + safetyTolerance < aimResult.DegreesX)
            {
                return false;
            }

            // All tests passed: Target is suitable for this turret
            return true;
        }
        
        /// <summary>
        /// Maps a 0-100 value straight onto 0-1, so 50 gives 0.5. The config handler maps the same
        /// value to 0.25.
        /// </summary>
        public void SetVolume(float volume)
        {
            foreach (var audioSource in _audioSources)
            {
                audioSource.volume = volume / 100f;
            }
        }
        
        /// <summary>
        /// Hitscan shot of up to 100 units. A miss returns before the RPC, so peers show no muzzle
        /// or impact effects for it.
        /// </summary>
        private void LaunchProjectileAndRegisterHitPosition(Quaternion directionQuat, Vector3 barrelEdgePosition)
        {
            Ray ray = new Ray(barrelEdgePosition, directionQuat * Vector3.forward);
            if (!Physics.Raycast(ray, out RaycastHit hit, 100.0f, _rayMaskSolids))
            {
                return;
            }

            if (_hitData == null)
            {
                Jotunn.Logger.LogWarning($"### Turret[{gameObject.GetInstanceID()}]: WARNING: LaunchProjectileAndShowHitPosition() - _hitData is null");
                return;
            }

            // Non-character hits still send the impact RPC below but deal no damage.
            var characterHit = hit.collider.transform.root.gameObject.GetComponent<Character>();
            if (characterHit != null)
            {
                // Single target damage
                HitData hitData = _hitData.Clone();
                hitData.m_hitCollider = hit.collider;
                hitData.m_point = hit.point;
                hitData.m_dir = directionQuat * Vector3.forward;
                ApplyDamageToCharacterHit(characterHit, hitData);
            }

            // Sends the current barrel index with the impact point and surface normal. Every peer,
            // the owner included, spawns the effects.
            _zNetView.InvokeRPC(ZNetView.Everybody, "ZTD_FireTurretGun", _nextBarrelIdToUse, hit.point, hit.normal);
        }
        
        /// <summary>
        /// Changes the HitData it receives, so callers pass a clone. Players lose blunt and pierce,
        /// while the other damage types still apply.
        /// </summary>
        private void ApplyDamageToCharacterHit(Character characterHit, HitData hitData)
        {
            if (characterHit == null)
            {
                return;
            }

            if (characterHit.IsDead())
            {
                return;
            }

            if (characterHit.GetFaction() == Character.Faction.Players)
            {
                hitData.m_damage.m_blunt = 0.0f;
                hitData.m_damage.m_pierce = 0.0f;
            }

            characterHit.Damage(hitData);
        }

        private void DamageAreaTargets(Vector3 hitPosition, HitData hitData)
        {
            Jotunn.Logger.LogDebug($"### Turret[{gameObject.GetInstanceID()}]: DamageAreaTargets: {hitPosition}");
            // Damage falls off with distance from the hit; players get no blunt/pierce damage
            Collider[] objectsInAreaRange = Physics.OverlapSphere(hitPosition, DamageRadius, _rayMaskSolids);
            // A character with several colliders in the sphere is damaged once.
            HashSet<Character> charactersDamaged = new HashSet<Character>();
            // Each collider is traced to its root Character, so limbs and hitboxes resolve to
            // their owner.
            foreach (var collider in objectsInAreaRange)
            {
                Character characterHit = collider.transform.root.gameObject.GetComponent<Character>();
                if (characterHit == null)
                {
                    Jotunn.Logger.LogDebug($"### Turret[{gameObject.GetInstanceID()}]: DamageAreaTargets: hit is not a char, skipping");
                    continue;
                }

                // HashSet.Add returns false for a character already handled, which skips it.
                if (!charactersDamaged.Add(characterHit))
                {
                    continue;
                }

                if (characterHit.IsDead())
                {
                    Jotunn.Logger.LogDebug($"### Turret[{gameObject.GetInstanceID()}]: DamageAreaTargets: char {characterHit.m_name} is dead, skipping");
                    continue;
                }
    
                float distance = Vector3.Distance(hitPosition, characterHit.GetCenterPoint());
                distance -= 1.0f; // 0.5m bullet, 0.5m avarage is virtually 0.0m hit -> full damage
                if (distance < 0)
                {
                    distance = 0;
                }
                // With DamageRadius 5 and a centre 3 units away, 3 minus 1 gives 2, and the ratio
                // is (5 - 2) / 5, which is 0.6. Only blunt and pierce are scaled, and other damage
                // types apply in full.
                float damageMulByFalloff = (DamageRadius - distance) / DamageRadius;
                if (characterHit.GetFaction() == Character.Faction.Players)
                {
                    Jotunn.Logger.LogDebug($"### Turret[{gameObject.GetInstanceID()}]: DamageAreaTargets: char {characterHit.m_name} hit is a player, set damageMult to 0");
                    damageMulByFalloff = 0.0f;
                }
                
                // Cloned per character so each falloff scales the original values, not those left
                // by an earlier target.
                HitData areaHitData = hitData.Clone();
                areaHitData.m_point = characterHit.GetCenterPoint();
                areaHitData.m_damage.m_blunt *= damageMulByFalloff;
                areaHitData.m_damage.m_pierce *= damageMulByFalloff;
                characterHit.Damage(areaHitData);
                Jotunn.Logger.LogDebug($"### Turret[{gameObject.GetInstanceID()}]: DamageAreaTargets: damage char {characterHit.m_name} ({characterHit.GetInstanceID()}), distance: {distance}, damage-ratio {damageMulByFalloff}, bluntDamage: {areaHitData.m_damage.m_blunt}, pieceDamage: {areaHitData.m_damage.m_pierce}");
            }
        }
        
        // Flamethrower - area damage, not precisise aim, but impresses the same ;)
        private void DamageFlamethrowerTargets(Vector3 hitPosition, HitData hitData)
        {
            // The capsule runs from the turret root along the root's forward for Range with a
            // 1-unit radius, independent of where the tilt part points.
            Vector3 p1 = transform.position;
            Vector3 p2 = transform.position + transform.forward * Range;
            float radius = 1.0f;
            Collider[] objectsInAreaRange = Physics.OverlapCapsule(p1, p2, radius, _rayMaskSolids);
            foreach (var collider in objectsInAreaRange)
            {
                // Reads Character from the collider's own object, not its root, so hits on child
                // colliders are skipped.
                if (!collider.TryGetComponent(out Character characterHit))
                {
                    continue;
                }

                // Ignore players and tamed creatures
                if (characterHit.GetFaction() == Character.Faction.Players || characterHit.IsTamed())
                {
                    continue;
                }

                if (characterHit.IsDead())
                {
                    continue;
                }
    
                // The same HitData instance goes to every character hit.
                characterHit.Damage(hitData);
            }
        }

        /// <summary>
        /// Refreshes the live aim for the current target each frame. The 1000 shot speed keeps the
        /// predicted point close to where the target is now.
        /// </summary>
        private void UpdateAimInfoForCurrentTarget()
        {
            // Predict Target Location
            var shotSpeed = 1000.0f; // We can't adjust it here so just tell it's to fly insanely fast
            var targetLocation = MathHelper.FirstOrderIntercept(
                _turretAimPoint.transform.position,
                Vector3.zero,
                shotSpeed,
                _target.GetCenterPoint(),
                _target.m_currentVel);

            // Now aim!
            _aimResultTempCalcHolder.Distance = Vector3.Distance(_turretAimPoint.transform.position, _target.GetCenterPoint()); 
            // The helper writes yaw and tilt into the scratch holder. They are copied out below so
            // _aimResult changes only here and at recentring.
            MathHelper.GetDegreesBetweenAimAndTarget(
                _aimResultTempCalcHolder,
                _turretAimPoint.transform,
                targetLocation, null); 
            _aimResult.DegreesX = _aimResultTempCalcHolder.DegreesX;
            _aimResult.DegreesY = _aimResultTempCalcHolder.DegreesY;
            _aimResult.Distance = _aimResultTempCalcHolder.Distance;
        }

        /// <summary>
        /// Called each owner frame while a missile flies. It steers toward a live target, moves the
        /// missile, checks the path just flown for a hit, and detonates on contact or at range.
        /// </summary>
        private void ControlAndMoveMissile()
        {
            // Guided Missile - steer towards the target while it is alive
            if (_target != null && !_target.IsDead())
            {
                var targetLocation = MathHelper.FirstOrderIntercept(
                    _missileGameObject.transform.position,
                    Vector3.zero,
                    0.0f,
                    _target.GetCenterPoint(),
                    _target.m_currentVel);

                // Don't go to tight on approach, otherwise we end up below the target...
                if (Vector3.Distance(_missileGameObject.transform.position, targetLocation) >= 20.0f)
                {
                    // While at least 20 units out, the missile aims 12 units above the target. It
                    // approaches from above and only dives in the last stretch.
                    targetLocation.y = targetLocation.y + 12.0f;
                }
                
                // Turn missle in turn rate direction towards target
                var directionToTarget = targetLocation - _missileGameObject.transform.position;
                // The turn is capped at _missileTurnRate times the frame time, in radians, so the
                // missile curves rather than snapping onto the target.
                var newDirection = Vector3.RotateTowards(_missileGameObject.transform.forward, directionToTarget,
                    _missileTurnRate * Time.deltaTime, 0.0f);
                _missileGameObject.transform.rotation = Quaternion.LookRotation(newDirection);
            }
            
            // Fly straight ahead, keeping turn impact in mind
            var previousPosition = _missileGameObject.transform.position;
            // The missile always advances along its forward, so after the target dies it flies
            // straight on.
            _missileGameObject.transform.position += _missileGameObject.transform.forward * _missileVelocity * Time.deltaTime;
            
            // Process incoming damage, ray traced to not skip high speed frame-collisions
            float distanceFlown = Vector3.Distance(previousPosition, _missileGameObject.transform.position);
            // A ray over the distance just moved catches anything passed through between frames.
            // At 20 units a second and 60 frames a second, that is about 0.33 units a frame.
            if (Physics.Raycast(new Ray(previousPosition, _missileGameObject.transform.forward), out RaycastHit hit, distanceFlown, _rayMaskSolids))
            {
                // Direct hit damage
                HitData hitData = _hitData.Clone();
                hitData.m_hitCollider = hit.collider;
                hitData.m_point = hit.point;
                hitData.m_dir = _missileGameObject.transform.forward;
                Character characterHit = hit.collider.transform.root.gameObject.GetComponent<Character>();
                if (characterHit != null)
                {
                    ApplyDamageToCharacterHit(characterHit, hitData);
                }

                // Detonating one unit above the hit point keeps the area sphere and effects off
                // the ground surface.
                DetonateMissile(new Vector3(hit.point.x, hit.point.y + 1.0f, hit.point.z));
            }
            
            // Self detonate beyond max missile range
            if (Vector3.Distance(transform.position, _missileGameObject.transform.position) > 100.0f)
            {
                // Range is measured from the turret's base position, so a missile that circles
                // without hitting still ends within 100 units.
                DetonateMissile(_missileGameObject.transform.position);
            }
        }

        /// <summary>
        /// Owner-side end of a missile. It reopens firing after FireInterval, tells all peers to
        /// hide the missile and show the explosion, and applies area damage with the ranged hit
        /// data.
        /// </summary>
        private void DetonateMissile(Vector3 impactLocation)
        {
            Jotunn.Logger.LogDebug($"### Turret[{gameObject.GetInstanceID()}]: DetonateMissile: {impactLocation}");

            _missileActiveInFlight = false;
            _nextShootDelayTimer = FireInterval;

            _zNetView.InvokeRPC(ZNetView.Everybody, "ZTD_DetonateMissile", impactLocation, Vector3.up);

            DamageAreaTargets(impactLocation, _rangedHitData);
        }
        
        /// <summary>
        /// Runs on every peer, purely for effects. An index past the end of the barrel list is
        /// ignored.
        /// </summary>
        private void RPC_FireTurretGun(long sender, int barrelId, Vector3 impactLocation, Vector3 impactNormal)
        {
            // Pre-checks
            if (_barrelList == null)
            {
                return;
            }

            if (barrelId + 1 > _barrelList.Count)
            {
                return;
            }

            Barrel barrel = _barrelList[barrelId];
            
            // Launch effects
            GameObject launchEffectInstance = Instantiate(barrel.LaunchEffectGameObject,
                barrel.ThisBarrelGameObject.transform, false);
            // Detaching after spawning at the barrel leaves muzzle effects in place while the
            // turret keeps turning.
            launchEffectInstance.transform.SetParent(null);
            Destroy(launchEffectInstance, 5f);
            launchEffectInstance.SetActive(true);
            
            // Launch audio
            GameObject launchAudioInstance = Instantiate(barrel.LaunchAudioGameObject,
                barrel.ThisBarrelGameObject.transform, false);
            launchAudioInstance.transform.SetParent(null);
            Destroy(launchAudioInstance, 1f);
            launchAudioInstance.SetActive(true);
            
            // Impact effect
            var rotationImpactSpray = new Quaternion();
            rotationImpactSpray.SetLookRotation(impactNormal);
            // _dirtImpactPrefab is a child of the turret used as a template. Each impact gets its
            // own copy, removed after 10 seconds.
            GameObject instanceDirt = Instantiate(_dirtImpactPrefab);
            instanceDirt.transform.position = impactLocation;
            instanceDirt.transform.rotation = rotationImpactSpray;
            instanceDirt.SetActive(false);
            // Turning the copy off and on restarts whatever plays when it is enabled.
            instanceDirt.SetActive(true);
            Destroy(instanceDirt, 10f);
        }

        /// <summary>
        /// Runs on every peer. It plays the launch effect at the tilt part and drops a flare with
        /// physics from the given start point.
        /// </summary>
        private void RPC_FireSignalFlare(long sender, Vector3 startLocation)
        {
            Jotunn.Logger.LogDebug($"### Turret[{gameObject.GetInstanceID()}]: {DateTime.Now} - RPC_FireSignalFlare({startLocation}) from {sender}");

            GameObject instanceLaunchEffect = Instantiate(_signalLaunchEffect);
            instanceLaunchEffect.transform.position = _turretTilt.transform.position;
            instanceLaunchEffect.transform.rotation = _turretTilt.transform.rotation;
            instanceLaunchEffect.SetActive(false);
            instanceLaunchEffect.SetActive(true);
            Destroy(instanceLaunchEffect, 3f);

            GameObject instance = Instantiate(_signalFlare);
            instance.transform.position = startLocation;
            instance.SetActive(false);
            instance.SetActive(true);
            // The default force mode adds a single downward push of 25 to the flare's Rigidbody at
            // spawn.
            instance.GetComponent<Rigidbody>().AddForce(Vector3.down * 25);
            Destroy(instance, 20f);
        }

        /// <summary>
        /// Runs on every peer. It places the single reused missile object at the chosen barrel and
        /// shows it, and an index past the end is ignored.
        /// </summary>
        private void RPC_LaunchMissile(long sender, int barrelId)
        {
            // Pre-checks
            if (_barrelList == null)
            {
                return;
            }

            if (barrelId + 1 > _barrelList.Count)
            {
                return;
            }
            
            Barrel barrel = _barrelList[barrelId];
            
            // Fire!
            GameObject launchEffectInstance = Instantiate(barrel.LaunchEffectGameObject,
                barrel.ThisBarrelGameObject.transform, false);
            launchEffectInstance.transform.SetParent(null);
            Destroy(launchEffectInstance, 5f);
            launchEffectInstance.SetActive(true);
            
            GameObject launchAudioInstance = Instantiate(barrel.LaunchAudioGameObject,
                barrel.ThisBarrelGameObject.transform, false);
            launchAudioInstance.transform.SetParent(null);
            Destroy(launchAudioInstance, 5f);
            launchAudioInstance.SetActive(true);

            // Missile
            _missileGameObject.transform.SetPositionAndRotation(barrel.ThisBarrelGameObject.transform.position, barrel.ThisBarrelGameObject.transform.rotation);
            _missileGameObject.SetActive(false);
            // The off-on toggle restarts the missile's enabled components for each launch.
            _missileGameObject.SetActive(true);
            // Update's owner-side movement waits for this flag as well as the flight flag.
            _missileActiveInGame = true;
        }
        
        /// <summary>
        /// Runs on every peer. It hides the missile, clears its in-game flag, and spawns the
        /// explosion and its light facing the given direction.
        /// </summary>
        private void RPC_DetonateMissile(long sender, Vector3 detonateLocation, Vector3 direction)
        {
            Jotunn.Logger.LogDebug($"### Turret[{gameObject.GetInstanceID()}]: RPC_DetonateMissile: {detonateLocation}");

            _missileGameObject.SetActive(false);
            _missileActiveInGame = false;
            
            var rotationImpactSpray = new Quaternion();
            rotationImpactSpray.SetLookRotation(direction);
            
            GameObject instance = Instantiate(_missileExplosionEffect);
            instance.transform.position = detonateLocation;
            instance.transform.rotation = rotationImpactSpray;
            instance.SetActive(false);
            instance.SetActive(true);
            Destroy(instance, 10f);

            GameObject instanceLight = Instantiate(_missileExplosionEffectLight);
            instanceLight.transform.position = detonateLocation;
            instanceLight.transform.rotation = rotationImpactSpray;
            instanceLight.SetActive(false);
            instanceLight.SetActive(true);
            // The flash light is removed after 0.6 seconds, while the explosion effect lasts 10.
            Destroy(instanceLight, 0.6f);
        }
    }
}

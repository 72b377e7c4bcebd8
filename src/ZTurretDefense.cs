using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using RalveDor.Models;
using RalveDor.Scripts;
using UnityEngine;

namespace RalveDor
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class ZTurretDefense : BaseUnityPlugin
    {
        public const string PluginGUID = "RalveDor.ZTurretDefense";
        public const string PluginName = "ZTurretDefense";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Height of the turn and tilt pivot and of the aim point above the turret's base.
        /// </summary>
        private const float PivotHeight = 1f;

        public static ConfigEntry<int> TurretVolume;

        private void Awake()
        {
            // Bound first: every placed turret reads it in its Awake.
            TurretVolume = Config.Bind("Audio", "TurretVolume", 50, "Volume of the turrets, 0 to 100");

            string turretsPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "turrets.json");
            var turretConfigs = JsonSerializer.Deserialize<List<TurretConfig>>(File.ReadAllText(turretsPath),
                new JsonSerializerOptions { IncludeFields = true });
            foreach (TurretConfig turretConfig in turretConfigs)
            {
                AddTurretPrefab(turretConfig);
            }
        }

        /// <summary>
        /// Builds the turret's prefab from blank placeholder parts, named as TorretiaTurret looks them up, and
        /// registers it as ZTD_ followed by its type.
        /// </summary>
        private static void AddTurretPrefab(TurretConfig turretConfig)
        {
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab("ZTD_" + turretConfig.type);
            prefab.AddComponent<AudioSource>();
            var turret = prefab.AddComponent<TorretiaTurret>();
            // The prefab is inactive, so no Awake has run and Awake reads these values in each placed copy.
            turret.Initialize(turretConfig);
            prefab.name = "ZTD_" + turret.Type;

            // The aim point stays with the base: Update turns and tilts by absolute angles from it.
            AddPart(prefab, "AimPoint", new Vector3(0f, PivotHeight, 0f));
            GameObject tilt = AddPart(AddPart(prefab, "TurretTurn", new Vector3(0f, PivotHeight, 0f)), "TurretTilt", Vector3.zero);
            if (turret.Type != TorretiaTurret.TurretType.SignalTurret)
            {
                for (int barrelId = 1; barrelId <= 2; barrelId++)
                {
                    GameObject barrel = AddPart(tilt, $"LaunchPosition{barrelId}", new Vector3(barrelId == 1 ? -0.2f : 0.2f, 0f, 0.8f));
                    AddPart(barrel, "LaunchEffect", Vector3.zero, false);
                    AddPart(barrel, "LaunchAudio", Vector3.zero, false);
                }
            }

            AddInactiveParts(prefab, "Light (Yellow)", "Light (Red)", "Light (Laser)", "DirtImpact");
            if (turret.Type == TorretiaTurret.TurretType.SignalTurret)
            {
                AddPart(prefab, "LightFlareEffect", Vector3.zero, false).AddComponent<Rigidbody>();
                AddInactiveParts(prefab, "SignalTurretLaunchEffect");
            }

            if (turret.Type == TorretiaTurret.TurretType.MissileGun)
            {
                AddInactiveParts(prefab, "MissilePrefab", "MissileImpactEffect", "MissileImpactEffectLight");
            }

            PrefabManager.Instance.AddPrefab(prefab);
        }

        private static GameObject AddPart(GameObject parent, string name, Vector3 localPosition, bool active = true)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = localPosition;
            part.SetActive(active);
            return part;
        }

        private static void AddInactiveParts(GameObject parent, params string[] names)
        {
            foreach (string name in names)
            {
                AddPart(parent, name, Vector3.zero, false);
            }
        }
    }
}

// The host's part, and no more: BepInEx loads the plugin, the game places turrets from its prefabs and a
// few creatures, and frames run. Prints the log as it comes, then each creature's health.
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using RalveDor;
using UnityEngine;

var characters = new List<Character>();

Character PlaceCharacter(string name, Character.Faction faction, Vector3 position, float health)
{
    var gameObject = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
    gameObject.transform.position = position;
    gameObject.AddComponent<SphereCollider>();
    var character = gameObject.AddComponent<Character>();
    character.m_name = name;
    character.m_faction = faction;
    character.m_health = health;
    characters.Add(character);
    return character;
}

GameObject PlaceTurret(string prefabName, Vector3 position)
{
    GameObject turret = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(prefabName));
    turret.transform.position = position;
    return turret;
}

// BepInEx: load the plugin.
new GameObject("BepInEx_Manager").AddComponent<ZTurretDefense>();

// The game: each turret stands 100 m from the next and faces +Z.
PlaceTurret("ZTD_Gun", new Vector3(0f, 0f, 0f));
PlaceCharacter("Greyling ahead of the Gun", Character.Faction.ForestMonsters, new Vector3(0f, 1f, 10f), 100f)
    .gameObject.AddComponent<BaseAI>().SetAlerted(true);
PlaceCharacter("Deer beside the Gun", Character.Faction.AnimalsVeg, new Vector3(3f, 1f, 8f), 100f);
PlaceCharacter("Tamed wolf beside the Gun", Character.Faction.ForestMonsters, new Vector3(-3f, 1f, 8f), 100f).SetTamed(true);
PlaceCharacter("Player beside the Gun", Character.Faction.Players, new Vector3(-5f, 1f, 0f), 100f);

PlaceTurret("ZTD_LightGun", new Vector3(100f, 0f, 0f));
PlaceCharacter("Neck ahead of the LightGun", Character.Faction.ForestMonsters, new Vector3(100f, 1f, 12f), 30f);

PlaceTurret("ZTD_SignalTurret", new Vector3(200f, 0f, 0f));
PlaceCharacter("Boar ahead of the SignalTurret", Character.Faction.ForestMonsters, new Vector3(200f, 1f, 20f), 100f);

PlaceTurret("ZTD_MissileGun", new Vector3(300f, 0f, 0f));
PlaceCharacter("Troll ahead of the MissileGun", Character.Faction.ForestMonsters, new Vector3(300f, 1f, 30f), 200f);
PlaceCharacter("Greydwarf beside the Troll", Character.Faction.ForestMonsters, new Vector3(302.5f, 1f, 31f), 100f);
PlaceCharacter("Player beside the Troll", Character.Faction.Players, new Vector3(298f, 1f, 31f), 100f);

// A turret whose network view belongs to another client stays idle here.
PlaceTurret("ZTD_Gun", new Vector3(400f, 0f, 0f)).GetComponent<ZNetView>().SetOwner(2);
PlaceCharacter("Greyling ahead of another client's Gun", Character.Faction.ForestMonsters, new Vector3(400f, 1f, 10f), 100f);

const float FrameSeconds = 0.02f;
for (int frame = 0; frame < 12 / FrameSeconds; frame++)
{
    Time.RunFrame(FrameSeconds);
}

Console.WriteLine();
Console.WriteLine($"After {Time.time:F0} s:");
foreach (Character character in characters)
{
    Console.WriteLine($"  {character.m_name,-40} health {character.m_health,5:F1}{(character.IsDead() ? " (dead)" : "")}");
}

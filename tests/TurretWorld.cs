using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using RalveDor;
using RalveDor.Scripts;
using UnityEngine;
using Xunit;

// The engine's objects, the character list and TurretVolume are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Does the host's part as the example does: loads the plugin, places turrets from its prefabs and
/// creatures, runs frames; everything placed is destroyed after the test.
/// </summary>
public abstract class TurretWorld : IDisposable
{
    protected const float FrameSeconds = 0.02f;
    private readonly List<GameObject> _placed = new List<GameObject>();

    protected TurretWorld()
    {
        StartPlugin();
    }

    protected void StartPlugin()
    {
        _placed.Add(new GameObject("BepInEx_Manager"));
        _placed.Last().AddComponent<ZTurretDefense>();
    }

    /// <summary>
    /// Places the turret facing +Z; a part named <paramref name="removedPart"/> is renamed first, as if the
    /// prefab lacked it.
    /// </summary>
    protected GameObject PlaceTurret(string type, Vector3 position, string removedPart = null)
    {
        var holder = new GameObject("Holder");
        holder.SetActive(false);
        GameObject turret = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("ZTD_" + type), holder.transform, false);
        if (removedPart != null)
        {
            HelperLib.GetChildGameObject(turret, removedPart).name = "Removed";
        }

        turret.transform.position = position;
        holder.SetActive(true);
        _placed.Add(holder);
        return turret;
    }

    protected Character PlaceCharacter(Character.Faction faction, Vector3 position, float health = 100f)
    {
        var gameObject = new GameObject(faction.ToString()) { layer = LayerMask.NameToLayer("character") };
        gameObject.transform.position = position;
        gameObject.AddComponent<SphereCollider>();
        var character = gameObject.AddComponent<Character>();
        character.m_faction = faction;
        character.m_health = health;
        _placed.Add(gameObject);
        return character;
    }

    protected GameObject PlaceRock(Vector3 position)
    {
        var rock = new GameObject("Rock") { layer = LayerMask.NameToLayer("static_solid") };
        rock.transform.position = position;
        rock.AddComponent<SphereCollider>().radius = 1f;
        _placed.Add(rock);
        return rock;
    }

    protected static void RunSeconds(float seconds)
    {
        for (float run = 0f; run < seconds - FrameSeconds / 2f; run += FrameSeconds)
        {
            Time.RunFrame(FrameSeconds);
        }
    }

    /// <summary>
    /// Runs frames until the condition holds, at most the given seconds; returns the seconds it took.
    /// </summary>
    protected static float RunUntil(Func<bool> condition, float maxSeconds)
    {
        float start = Time.time;
        while (!condition())
        {
            Assert.True(Time.time - start < maxSeconds, "The condition did not hold in time");
            Time.RunFrame(FrameSeconds);
        }

        return Time.time - start;
    }

    protected static GameObject Part(GameObject turret, string name) => HelperLib.GetChildGameObject(turret, name);

    protected static TorretiaTurret Turret(string type) =>
        PrefabManager.Instance.GetPrefab("ZTD_" + type).GetComponent<TorretiaTurret>();

    /// <summary>
    /// The active placed copies of an effect, by the name that Instantiate gave them.
    /// </summary>
    protected static Transform[] Placed(string name) =>
        UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == name).ToArray();

    protected static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
        Assert.True(Vector3.Distance(expected, actual) <= tolerance, $"Expected {expected}, got {actual}");

    /// <summary>
    /// An angle of [0, 360) as one of (-180, 180].
    /// </summary>
    protected static float Signed(float degrees) => degrees > 180f ? degrees - 360f : degrees;

    public void Dispose()
    {
        foreach (GameObject placed in _placed)
        {
            UnityEngine.Object.Destroy(placed);
        }

        // Long enough for every delayed Destroy of the effects, so none is left for the next test.
        RunSeconds(20f);
    }
}

/*
 * Checks each turret job end to end. TurretWorld loads the plugin, places its registered prefabs
 * and creatures, and runs 0.02 s frames. Each test then reads the turret's lights, its turn and
 * tilt parts, the creatures' health and the effect copies left in the scene. Effects are found by
 * their (Clone) names, so a test sees only its own, because the previous Dispose waited 20 s.
 * Tests that change turrets.json or the config file start the plugin again so the prefabs reflect
 * those files.
 */
using System;
using System.IO;
using RalveDor;
using RalveDor.Scripts;
using UnityEngine;
using Xunit;

/// <summary>
/// One test a job, through the plugin's prefabs placed as the example places them.
/// </summary>
public class TurretJobTests : TurretWorld
{
    [Fact]
    public void PluginRegistersATurretPrefabCarryingEachEntryOfTurretsJson()
    {
        Assert.Equal(TorretiaTurret.TurretType.Gun, Turret("Gun").Type);
        Assert.Equal(20f, Turret("Gun").Range);
        Assert.Equal(10f, Turret("Gun").PierceDamage);
        Assert.Equal(0.5f, Turret("LightGun").FireInterval);
        Assert.Equal(TorretiaTurret.TurretType.SignalTurret, Turret("SignalTurret").Type);
        Assert.Equal(40f, Turret("MissileGun").BluntDamage);
        Assert.Equal(30f, Turret("MissileGun").RangedBluntDamage);
        Assert.Equal(6f, Turret("MissileGun").DamageRadius);
    }

    [Fact]
    public void TurretTypeOfTurretsJsonIsMatchedWithoutRegardToCase()
    {
        string turretsPath = Path.Combine(AppContext.BaseDirectory, "turrets.json");
        string shipped = File.ReadAllText(turretsPath);
        try
        {
            // Only a lowercase type and a range are given; the restart must still register a
            // ZTD_Gun prefab with range 12.
            File.WriteAllText(turretsPath, "[{ \"type\": \"gun\", \"range\": 12 }]");
            StartPlugin();
        }
        finally
        {
            // Restored in finally so that later tests, which load turrets.json again, get the
            // shipped entries even if the restart throws.
            File.WriteAllText(turretsPath, shipped);
        }

        Assert.Equal(TorretiaTurret.TurretType.Gun, Turret("Gun").Type);
        Assert.Equal(12f, Turret("Gun").Range);
    }

    [Fact]
    public void PlacedTurretPlaysItsGunRpcAtItsOwnBarrel()
    {
        GameObject turret = PlaceTurret("Gun", new Vector3(3f, 0f, 3f));
        var impact = new Vector3(3f, 1f, 13f);

        // The arguments are a barrel index, an impact point and a normal, and the view prepends
        // the sender id. Index 1 plays at LaunchPosition2, so barrels are counted from zero.
        turret.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "ZTD_FireTurretGun", 1, impact, Vector3.up);

        AssertNear(Part(turret, "LaunchPosition2").transform.position, Assert.Single(Placed("LaunchEffect(Clone)")).position);
        Assert.Single(Placed("LaunchAudio(Clone)"));
        AssertNear(impact, Assert.Single(Placed("DirtImpact(Clone)")).position);
    }

    [Fact]
    public void AlertedCreatureIsScannedPastRangeAndAttackedWithinIt()
    {
        GameObject turret = PlaceTurret("Gun", Vector3.zero);
        // 25 m is past the Gun's 20 m range, so the alerted creature should only put the turret in
        // its yellow scanning state until it moves to 10 m.
        Character creature = PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(0f, 1f, 25f));
        creature.gameObject.AddComponent<BaseAI>().SetAlerted(true);

        RunSeconds(0.5f);
        Assert.True(Part(turret, "Light (Yellow)").activeSelf);
        Assert.False(Part(turret, "Light (Red)").activeSelf);

        creature.transform.position = new Vector3(0f, 1f, 10f);
        RunSeconds(0.5f);
        Assert.False(Part(turret, "Light (Yellow)").activeSelf);
        Assert.True(Part(turret, "Light (Red)").activeSelf);
        Assert.True(Part(turret, "Light (Laser)").activeSelf);
    }

    [Fact]
    public void GunTurnsAndTiltsTowardItsTargetAtItsSpeedAndBackToCentreWhenItDies()
    {
        GameObject turret = PlaceTurret("Gun", Vector3.zero);
        // 1000 health keeps the target alive through the shots fired while the gun turns; seen
        // from above it lies 45° right of +Z.
        Character creature = PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(10f, 6f, 10f), 1000f);
        Transform turn = Part(turret, "TurretTurn").transform;
        Transform tilt = Part(turret, "TurretTilt").transform;

        // Waiting for the first turning frame means the next 0.1 s (five frames) runs at full
        // speed: 130°/s gives 13° more.
        RunUntil(() => turn.localEulerAngles.y > 0f, 1f);
        float firstStep = turn.localEulerAngles.y;
        RunSeconds(0.1f);
        Assert.Equal(firstStep + 130f * 0.1f, turn.localEulerAngles.y, 2);

        RunSeconds(1f);
        Assert.Equal(45f, turn.localEulerAngles.y, 2);
        // Up is negative: 5 m above over 14.1 m across.
        Assert.Equal(-19.47f, Signed(tilt.localEulerAngles.x), 1);

        // Zero health makes IsDead true, which should drop the target and bring both parts back to
        // 0° within a second.
        creature.m_health = 0f;
        RunSeconds(1f);
        Assert.Equal(0f, Signed(turn.localEulerAngles.y), 2);
        Assert.Equal(0f, Signed(tilt.localEulerAngles.x), 2);
        Assert.False(Part(turret, "Light (Red)").activeSelf);
    }

    [Theory]
    [InlineData("Gun")]
    [InlineData("LightGun")]
    public void GunShootsEveryFireIntervalFromItsBarrelsInTurn(string type)
    {
        // Expected damage and interval come from the registered prefab, so they follow
        // turrets.json for each type; for the Gun the first hit leaves 100 − 10 = 90.
        TorretiaTurret configured = Turret(type);
        GameObject turret = PlaceTurret(type, Vector3.zero);
        Character creature = PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(0f, 1f, 10f));

        RunUntil(() => creature.m_health < 100f, 2f);
        Assert.Equal(100f - configured.PierceDamage, creature.m_health, 3);
        AssertNear(Part(turret, "LaunchPosition1").transform.position, Assert.Single(Placed("LaunchEffect(Clone)")).position);

        // RunUntil returns the seconds since the first hit; 1.5 frames either side (0.03 s) allows
        // for the frame on which the shot lands.
        float interval = RunUntil(() => creature.m_health < 100f - configured.PierceDamage, 2f);
        Assert.InRange(interval, configured.FireInterval - 1.5f * FrameSeconds, configured.FireInterval + 1.5f * FrameSeconds);
        Assert.Equal(100f - 2 * configured.PierceDamage, creature.m_health, 3);
        Vector3 secondBarrel = Part(turret, "LaunchPosition2").transform.position;
        // Contains rather than Single because the first barrel's launch effect may still exist;
        // the second shot must come from the other barrel.
        Assert.Contains(Placed("LaunchEffect(Clone)"), effect => Vector3.Distance(effect.position, secondBarrel) < 0.01f);
        Assert.NotEmpty(Placed("DirtImpact(Clone)"));

        // Without a creature the shots hit nothing; the effects go after 1 s (audio), 5 s and 10 s.
        UnityEngine.Object.Destroy(creature.gameObject);
        // The delays count from the destroy: audio gone by 1.1 s, launch effects by 5.1 s while
        // impacts remain, and impacts by 10.1 s.
        RunSeconds(1.1f);
        Assert.Empty(Placed("LaunchAudio(Clone)"));
        RunSeconds(4f);
        Assert.Empty(Placed("LaunchEffect(Clone)"));
        Assert.NotEmpty(Placed("DirtImpact(Clone)"));
        RunSeconds(5f);
        Assert.Empty(Placed("DirtImpact(Clone)"));
    }

    [Fact]
    public void SignalTurretDropsAFlareFifteenMetresAboveItselfAndDealsNoDamage()
    {
        PlaceTurret("SignalTurret", new Vector3(5f, 0f, 5f));
        Character creature = PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(5f, 1f, 20f));

        RunUntil(() => Placed("LightFlareEffect(Clone)").Length > 0, 2f);
        Transform flare = Assert.Single(Placed("LightFlareEffect(Clone)"));
        AssertNear(new Vector3(5f, 15f, 5f), flare.position);
        Assert.True(flare.GetComponent<Rigidbody>().velocity.y < 0f);
        Assert.Single(Placed("SignalTurretLaunchEffect(Clone)"));

        // One more FireInterval plus a margin brings a second flare, and the unchanged health
        // shows that the signal turret deals no damage.
        RunSeconds(Turret("SignalTurret").FireInterval + 0.1f);
        Assert.Equal(2, Placed("LightFlareEffect(Clone)").Length);
        Assert.Equal(100f, creature.m_health);
    }

    [Fact]
    public void MissileHitsItsTargetAndItsBlastFallsOffWithDistanceHitsEachCreatureOnceAndSparesPlayers()
    {
        TorretiaTurret configured = Turret("MissileGun");
        GameObject turret = PlaceTurret("MissileGun", Vector3.zero);
        Character troll = PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(0f, 1f, 30f), 500f);
        Character beside = PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(2.5f, 1f, 31f), 500f);
        Character player = PlaceCharacter(Character.Faction.Players, new Vector3(-2f, 1f, 31f));
        // A second collider on the same creature, as a hitbox, must not add a second blast.
        var hitbox = new GameObject("Hitbox") { layer = LayerMask.NameToLayer("hitbox") };
        hitbox.transform.SetParent(beside.transform, false);
        hitbox.AddComponent<SphereCollider>();
        // The missile is a child part shown only in flight: it appears within 0.5 m of the first
        // barrel and hides again when it detonates.
        GameObject missile = Part(turret, "MissilePrefab");

        RunUntil(() => missile.activeSelf, 2f);
        AssertNear(Part(turret, "LaunchPosition1").transform.position, missile.transform.position, 0.5f);
        RunUntil(() => !missile.activeSelf, 5f);

        Vector3 blast = Assert.Single(Placed("MissileImpactEffect(Clone)")).position;
        // Full ranged blunt damage within 1 m of the blast, then a linear falloff to zero at
        // DamageRadius plus 1 m; with 30 and 6 m, a centre 3.5 m away takes 30 × (6 − 2.5) / 6 =
        // 17.5.
        float BlastDamage(Character character) => configured.RangedBluntDamage *
            (configured.DamageRadius - Math.Max(0f, Vector3.Distance(blast, character.GetCenterPoint()) - 1f)) / configured.DamageRadius;
        // The troll takes the direct blunt damage plus the blast, and the other creature takes one
        // blast only, so an extra hit through its hitbox collider would break this equality.
        Assert.Equal(500f - configured.BluntDamage - BlastDamage(troll), troll.m_health, 2);
        Assert.Equal(500f - BlastDamage(beside), beside.m_health, 2);
        Assert.InRange(500f - beside.m_health, 1f, BlastDamage(troll) - 1f);
        Assert.Equal(100f, player.m_health);
    }

    [Fact]
    public void TurretVolumeFollowsTheSettingUntilTheTurretIsDestroyed()
    {
        // The plugin reads its settings from this path under the base directory, so the file is
        // written before the restart.
        string configPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", ZTurretDefense.PluginGUID + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(configPath));
        File.WriteAllText(configPath, "[Audio]\nTurretVolume = 40\n");
        StartPlugin();
        GameObject turret = PlaceTurret("Gun", Vector3.zero);
        AudioSource audioSource = turret.GetComponent<AudioSource>();
        // A setting of 40 gives 0.2 and 80 gives 0.4, and SetVolume(50) gives 0.5; a changed
        // setting reaches the placed turret's AudioSource at once.
        Assert.Equal(0.2f, audioSource.volume, 4);

        ZTurretDefense.TurretVolume.Value = 80;
        Assert.Equal(0.4f, audioSource.volume, 4);

        turret.GetComponent<TorretiaTurret>().SetVolume(50f);
        Assert.Equal(0.5f, audioSource.volume, 4);

        UnityEngine.Object.Destroy(turret);
        // One frame lets the destroy take effect; after that, a new setting must leave the volume
        // at its last value.
        RunSeconds(FrameSeconds);
        ZTurretDefense.TurretVolume.Value = 20;
        Assert.Equal(0.5f, audioSource.volume, 4);
    }

    [Fact]
    public void TurretOfAnotherClientStaysIdleWhileAnOwnedOneShoots()
    {
        PlaceTurret("Gun", Vector3.zero);
        GameObject foreign = PlaceTurret("Gun", new Vector3(100f, 0f, 0f));
        foreign.GetComponent<ZNetView>().SetOwner(2);
        Character shot = PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(0f, 1f, 10f));
        // About 7 m from the foreign turret and over 100 m from the owned one, so only the foreign
        // turret could reach it.
        Character spared = PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(105f, 1f, 5f));

        RunSeconds(2f);
        Assert.True(shot.m_health < 100f);
        Assert.Equal(100f, spared.m_health);
        Assert.False(foreign.GetComponent<TorretiaTurret>().IsOwner());
        Assert.False(Part(foreign, "Light (Red)").activeSelf);
        Assert.Equal(0f, Part(foreign, "TurretTurn").transform.localEulerAngles.y);
    }
}

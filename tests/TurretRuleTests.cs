/*
 * Checks the rules behind target choice and the error paths in the same placed world: which
 * creatures are never targets, which are tracked but not fired on, the rotation limits, a missile
 * whose target vanishes, and barrels that cannot be found. Where a test places several turrets,
 * they stand 100 m apart so that none reaches another's creatures.
 */
using UnityEngine;
using Xunit;

/// <summary>
/// The rules and error paths that the jobs rest on.
/// </summary>
public class TurretRuleTests : TurretWorld
{
    [Fact]
    public void AnimalsTamedAndDeadCreaturesAreNotTargeted()
    {
        GameObject turret = PlaceTurret("Gun", Vector3.zero);
        Character deer = PlaceCharacter(Character.Faction.AnimalsVeg, new Vector3(0f, 1f, 10f));
        Character tamed = PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(3f, 1f, 10f));
        tamed.SetTamed(true);
        // A forest monster at zero health counts as dead; together with the animal and the tamed
        // one, it must leave both lights off for 2 s.
        PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(-3f, 1f, 10f), 0f);

        RunSeconds(2f);
        Assert.False(Part(turret, "Light (Yellow)").activeSelf);
        Assert.False(Part(turret, "Light (Red)").activeSelf);
        Assert.Equal(100f, deer.m_health);
        Assert.Equal(100f, tamed.m_health);
    }

    [Fact]
    public void HiddenCreaturesCreaturesBehindPlayersAndPlayersAreTrackedButNotFiredOn()
    {
        GameObject rockTurret = PlaceTurret("Gun", Vector3.zero);
        Character hidden = PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(0f, 1f, 15f));
        // A sphere of 1 m radius on the static_solid layer stands on the line from the turret to
        // the creature.
        PlaceRock(new Vector3(0f, 1f, 8f));

        GameObject playerTurret = PlaceTurret("Gun", new Vector3(100f, 0f, 0f));
        Character shielded = PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(100f, 1f, 15f));
        Character shield = PlaceCharacter(Character.Faction.Players, new Vector3(100f, 1f, 8f));

        GameObject lonePlayerTurret = PlaceTurret("Gun", new Vector3(200f, 0f, 0f));
        Character player = PlaceCharacter(Character.Faction.Players, new Vector3(200f, 1f, 5f));

        RunSeconds(3f);
        foreach (GameObject turret in new[] { rockTurret, playerTurret, lonePlayerTurret })
        {
            // Yellow without red means each target is tracked but none is attacked, and every
            // health stays at 100.
            Assert.True(Part(turret, "Light (Yellow)").activeSelf);
            Assert.False(Part(turret, "Light (Red)").activeSelf);
        }

        Assert.Equal(100f, hidden.m_health);
        Assert.Equal(100f, shielded.m_health);
        Assert.Equal(100f, shield.m_health);
        Assert.Equal(100f, player.m_health);
    }

    [Fact]
    public void TurretsTakeOnlyTargetsWithinTheirRotationLimitsAndStopAtThem()
    {
        // Straight behind: past the Gun's 120°, within the SignalTurret's 180°.
        GameObject gun = PlaceTurret("Gun", Vector3.zero);
        PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(0f, 1f, -10f));
        GameObject signal = PlaceTurret("SignalTurret", new Vector3(100f, 0f, 0f));
        PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(100f, 1f, -10f));

        // 123° to the right and 68° up: within the 5° tolerance, so taken, but turned only to 120° and 65°.
        GameObject rightGun = PlaceTurret("Gun", new Vector3(200f, 0f, 0f));
        // The offset (8.387, −5.446) is 10 m away at atan2(8.387, −5.446) ≈ 123° of yaw; the upper
        // target rises 9.9 m over 4 m across, atan(9.9 / 4) ≈ 68°, and 1000 health keeps both
        // alive.
        PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(200f + 8.387f, 1f, -5.446f), 1000f);
        GameObject upGun = PlaceTurret("Gun", new Vector3(300f, 0f, 0f));
        PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(300f, 1f + 9.9f, 4f), 1000f);

        RunSeconds(2f);
        Assert.False(Part(gun, "Light (Red)").activeSelf);
        Assert.Equal(0f, Part(gun, "TurretTurn").transform.localEulerAngles.y);
        Assert.True(Part(signal, "Light (Red)").activeSelf);
        Assert.Equal(180f, Part(signal, "TurretTurn").transform.localEulerAngles.y, 1);
        Assert.Equal(120f, Part(rightGun, "TurretTurn").transform.localEulerAngles.y, 2);
        Assert.Equal(-65f, Signed(Part(upGun, "TurretTilt").transform.localEulerAngles.x), 2);
    }

    [Fact]
    public void MissileWhoseTargetIsRemovedDetonatesPast100MetresAndTheNextWaitsForFireInterval()
    {
        GameObject turret = PlaceTurret("MissileGun", Vector3.zero);
        Character troll = PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(0f, 1f, 30f));
        GameObject missile = Part(turret, "MissilePrefab");
        RunUntil(() => missile.activeSelf, 2f);

        // Killed and destroyed while the missile flies, so the missile has no target left and must
        // fly on until it is more than 100 m from the turret at the origin.
        troll.m_health = 0f;
        Object.Destroy(troll.gameObject);
        RunUntil(() => !missile.activeSelf, 8f);
        Assert.InRange(Assert.Single(Placed("MissileImpactEffect(Clone)")).position.magnitude, 100f, 101f);

        // Placed in the frame of the detonation, so the wait measured next runs from the
        // detonation to the next launch and must equal FireInterval within 1.5 frames.
        PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(0f, 1f, 30f));
        float wait = RunUntil(() => missile.activeSelf, 8f);
        float fireInterval = turret.GetComponent<RalveDor.Scripts.TorretiaTurret>().FireInterval;
        Assert.InRange(wait, fireInterval - 1.5f * FrameSeconds, fireInterval + 1.5f * FrameSeconds);
    }

    [Fact]
    public void GunWithoutBarrelsDoesNotFireAndARpcForAMissingBarrelIsDropped()
    {
        // LaunchPosition1 is renamed so the turret cannot find it by name; the turret should still
        // attack (red light) but deal no damage.
        GameObject barrelless = PlaceTurret("Gun", Vector3.zero, removedPart: "LaunchPosition1");
        Character creature = PlaceCharacter(Character.Faction.ForestMonsters, new Vector3(0f, 1f, 10f));

        RunSeconds(2f);
        Assert.True(Part(barrelless, "Light (Red)").activeSelf);
        Assert.Equal(100f, creature.m_health);

        GameObject turret = PlaceTurret("Gun", new Vector3(100f, 0f, 0f));
        // Counting from zero, index 2 would be LaunchPosition3, which the Gun is expected not to
        // have; the empty checks also cover the barrelless turret, since Placed searches the whole
        // scene.
        turret.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "ZTD_FireTurretGun", 2, new Vector3(100f, 1f, 10f), Vector3.up);
        Assert.Empty(Placed("LaunchEffect(Clone)"));
        Assert.Empty(Placed("DirtImpact(Clone)"));
    }
}

/*
 * Checks the two aiming helpers of MathHelper with fixed numbers: FirstOrderIntercept gives the
 * point to aim at for a moving target, and GetDegreesBetweenAimAndTarget gives the pitch and yaw
 * from an aim transform to a point, including after that transform turns.
 */
using RalveDor.Models;
using RalveDor.Scripts;
using UnityEngine;
using Xunit;

public class MathHelperTests
{
    [Fact]
    public void FirstOrderInterceptLeadsAMovingTargetAndFallsBackToItsPosition()
    {
        Vector3 still = MathHelper.FirstOrderIntercept(Vector3.zero, Vector3.zero, 10f, new Vector3(0f, 0f, 10f), Vector3.zero);
        Assert.Equal(10f, still.z, 3);
        Assert.Equal(0f, still.x, 3);

        // Crossing at 1 m/s, 10 m ahead: the shot and the target arrive together.
        var crossing = new Vector3(1f, 0f, 0f);
        // Solving |(t, 0, 10)| = 10t gives t² + 100 = 100t², so t ≈ 1.005 s and the lead point is
        // about (1.005, 0, 10), 10.05 m away; the lines below check this without the constant.
        Vector3 lead = MathHelper.FirstOrderIntercept(Vector3.zero, Vector3.zero, 10f, new Vector3(0f, 0f, 10f), crossing);
        float flightTime = lead.x / crossing.x;
        Assert.True(lead.x > 0f);
        Assert.Equal(10f * flightTime, lead.magnitude, 3);

        // Fleeing faster than the shot: no intercept, so the target's position.
        Vector3 fleeing = MathHelper.FirstOrderIntercept(Vector3.zero, Vector3.zero, 10f, new Vector3(0f, 0f, 10f), new Vector3(0f, 0f, 20f));
        Assert.Equal(10f, fleeing.z, 3);
    }

    [Fact]
    public void GetDegreesBetweenAimAndTargetGivesYawRightAndPitchDownAsPositive()
    {
        Transform aim = new GameObject("aim").transform;
        aim.position = new Vector3(5f, 1f, 5f);
        // One result object is reused by every call below; each call must overwrite DegreesX and
        // DegreesY but leave Distance at the 7 set here, as the last check of the first block
        // confirms.
        var result = new DegreesSpecifier { Distance = 7f };

        void AssertDegrees(Vector3 offset, float degreesX, float degreesY)
        {
            MathHelper.GetDegreesBetweenAimAndTarget(result, aim, aim.position + offset, null);
            Assert.Equal(degreesX, result.DegreesX, 2);
            Assert.Equal(degreesY, result.DegreesY, 2);
        }

        AssertDegrees(new Vector3(0f, 0f, 10f), 0f, 0f);
        AssertDegrees(new Vector3(10f, 0f, 10f), 0f, 45f);
        AssertDegrees(new Vector3(-10f, 0f, 10f), 0f, -45f);
        AssertDegrees(new Vector3(0f, 10f, 10f), -45f, 0f);
        AssertDegrees(new Vector3(0f, -10f, 10f), 45f, 0f);
        Assert.Equal(7f, result.Distance);

        // Turned right to face +X: +X is ahead and -Z is to its right.
        aim.rotation = Quaternion.Euler(0f, 90f, 0f);
        AssertDegrees(new Vector3(10f, 0f, 0f), 0f, 0f);
        AssertDegrees(new Vector3(0f, 0f, -10f), 0f, 90f);
    }
}

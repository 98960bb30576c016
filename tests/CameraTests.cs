/*
 * Checks the geometry, motion and collision rules the camera relies on, without running a game.
 * Most tests feed fixed inputs to static helpers or fresh motion objects and step them by
 * Host.Frame, which is 1/60 s. The collision tests create a Host, add sphere rocks and characters,
 * and query them through CameraPhysics.Shared. The using declaration disposes the Host at the end
 * of each test, destroying what it added so the next test starts from an empty scene.
 */
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AutoCameraSpectator.Tests;

/// <summary>The geometry, motion and collision rules that the camera jobs rest on.</summary>
public class CameraTests
{
    [Fact]
    public void RequiredFovShrinksTheFrameByTheMarginAndGivesUpOnPointsBehind()
    {
        FramePoint[] ahead = { new FramePoint(new Vector3(0f, 1f, 10f)) };
        // The point is 1 up and 10 ahead, so with aspect 1 and no margin the angle is 2·atan(0.1)
        // = 11.42°. With a 0.25 margin the expected 22.62° equals 2·atan(0.2), so the tangent
        // doubles as the usable frame halves.
        Assert.Equal(11.42f, FrameGeometry.RequiredFov(ahead, Vector3.zero, Vector3.forward, 1f, 0f), 2);
        Assert.Equal(22.62f, FrameGeometry.RequiredFov(ahead, Vector3.zero, Vector3.forward, 1f, 0.25f), 2);
        FramePoint[] behind = { new FramePoint(new Vector3(0f, 0f, -5f)) };
        // A point behind the camera cannot be framed at any angle, so the expected result is the
        // 179° ceiling.
        Assert.Equal(179f, FrameGeometry.RequiredFov(behind, Vector3.zero, Vector3.forward, 1f, 0f));
    }

    [Fact]
    public void ConstrainDirectionTurnsOnlyAsFarAsTheFrameNeeds()
    {
        FramePoint[] point = { new FramePoint(new Vector3(10f, 0f, 10f)) };
        // The point is 45° to the right and the 60° frame at aspect 1 reaches 30° to each side, so
        // a 15° turn puts it on the edge; the range below allows for rounding.
        Assert.True(FrameGeometry.ConstrainDirection(point, Vector3.zero, Vector3.forward, 60f, 1f, 0f, out Vector3 direction));
        Assert.True(FrameGeometry.Contains(point, Vector3.zero, direction, 60f, 1f, 0f));
        Assert.InRange(Vector3.Angle(Vector3.forward, direction), 14.9f, 15.5f);

        FramePoint[] apart = { new FramePoint(new Vector3(10f, 0f, 0f)), new FramePoint(new Vector3(-10f, 0f, 0f)) };
        // Points 90° to either side are 180° apart, far beyond a 60° frame, so no direction fits
        // them both and the call reports failure.
        Assert.False(FrameGeometry.ConstrainDirection(apart, Vector3.zero, Vector3.forward, 60f, 1f, 0f, out _));
    }

    [Fact]
    public void RetreatFitsAGroupAndAHeldGroupIsKeptUntilItsHoldAndLeadRunOut()
    {
        FramePoint[] pair = { new FramePoint(Vector3.zero, 1f), new FramePoint(new Vector3(4f, 0f, 0f), 1f) };
        float retreat = FrameGeometry.RequiredRetreat(pair, FrameGeometry.Focus(pair), Vector3.forward, 60f, 1f, 0f);
        // The expected 6.196 equals 3/tan 30° plus 1, where 3 is the distance from the focus to
        // the outer edge of either 1-radius sphere.
        Assert.Equal(6.196f, retreat, 2);
        // The slightly wider 60.1° gives the retreat room for rounding at the frame edge.
        Assert.True(FrameGeometry.Contains(pair, FrameGeometry.Focus(pair) - Vector3.forward * retreat, Vector3.forward, 60.1f, 1f, 0f));

        // Judging by these cases, the fourth argument below 1.2 keeps the current group even
        // against 90. At 2 the group is still kept against 65, which is 50 + 15, but not against
        // 66. A false first argument never keeps.
        Assert.True(FrameGeometry.KeepCurrent(true, 50f, 90f, 0.5f, 1.2f, 15f));
        Assert.True(FrameGeometry.KeepCurrent(true, 50f, 65f, 2f, 1.2f, 15f));
        Assert.False(FrameGeometry.KeepCurrent(true, 50f, 66f, 2f, 1.2f, 15f));
        Assert.False(FrameGeometry.KeepCurrent(false, 50f, 0f, 0f, 1.2f, 15f));
    }

    [Fact]
    public void SpringRemovesNinetyPercentInItsResponseTimeCapsSpeedAndTruncatesHitches()
    {
        Vector3 target = new Vector3(10f, 0f, 0f);
        SpringMotion spring = new SpringMotion();
        // 18 frames are exactly the 0.3 s response time, so about 90% of the 10 m gap, near x = 9,
        // should be covered.
        for (int frame = 0; frame < 18; frame++) spring.Step(target, 0.3f, 0f, Host.Frame);
        Assert.InRange(spring.Value.x, 8.9f, 9.1f);

        SpringMotion capped = new SpringMotion();
        // A far target would pull hard, so the speed must settle at or below the cap of 20; the
        // 0.5 of slack allows a small overshoot.
        for (int frame = 0; frame < 60; frame++) capped.Step(target * 10f, 0.3f, 20f, Host.Frame);
        Assert.InRange(capped.Velocity.magnitude, 15f, 20.5f);

        SpringMotion hitch = new SpringMotion();
        SpringMotion quarter = new SpringMotion();
        hitch.Step(target, 0.3f, 0f, 5f);
        quarter.Step(target, 0.3f, 0f, 0.25f);
        // A 5 s step lands exactly where a 0.25 s step does, so a step longer than a quarter
        // second is cut to 0.25 s.
        Assert.Equal(quarter.Value, hitch.Value);
    }

    [Fact]
    public void ConstrainKeepsOnlyVelocityThatDoesNotPushBackIntoTheConstraint()
    {
        SpringMotion spring = new SpringMotion();
        spring.Reset(Vector3.zero, new Vector3(5f, 3f, 0f));
        // The correction from 0 to −1 points along −x. The +5 along x would carry the value back
        // into the constraint, so it is dropped, while the 3 along y stays.
        spring.Constrain(new Vector3(-1f, 0f, 0f));
        Assert.Equal(new Vector3(0f, 3f, 0f), spring.Velocity);
        Assert.Equal(new Vector3(-1f, 0f, 0f), spring.Value);
    }

    [Fact]
    public void AimTakesTheShortWayAcrossTheBackOfTheCircle()
    {
        AimMotion aim = new AimMotion();
        aim.Reset(CameraMath.Direction(170f, 0f));
        for (int frame = 0; frame < 60; frame++)
            Assert.True(aim.Step(CameraMath.Direction(-170f, 0f), 0.3f, 0f, Host.Frame).z < -0.9f);
        Assert.True(Vector3.Angle(aim.Direction, CameraMath.Direction(-170f, 0f)) < 1f);
    }

    [Fact]
    public void NearTargetSwitchesBlendAndFarOnesOrGapsCut()
    {
        // The first pair of flags allows 12 m: 10 m blends, 13 m cuts, and a limit of 0 cuts even
        // a 1 m move.
        Assert.False(CameraContinuity.NeedsCut(true, true, Vector3.zero, new Vector3(10f, 0f, 0f), 12f));
        Assert.True(CameraContinuity.NeedsCut(true, true, Vector3.zero, new Vector3(13f, 0f, 0f), 12f));
        Assert.True(CameraContinuity.NeedsCut(true, true, Vector3.zero, Vector3.right, 0f));
        // With the second flag false the allowance grows past 12, so 19 m still blends but 21 m
        // cuts. A false first flag always cuts, even for no move.
        Assert.False(CameraContinuity.NeedsCut(true, false, Vector3.zero, new Vector3(19f, 0f, 0f), 12f));
        Assert.True(CameraContinuity.NeedsCut(true, false, Vector3.zero, new Vector3(21f, 0f, 0f), 12f));
        Assert.True(CameraContinuity.NeedsCut(false, false, Vector3.zero, Vector3.zero, 12f));
    }

    [Fact]
    public void InstantRotationSnapsExceptWhileATargetSwitchBlends()
    {
        CameraRig rig = new CameraRig();
        rig.Reset(Vector3.zero, Vector3.forward, 60f);
        // With the instant flag set and no switch under way, the aim jumps straight to the new
        // direction.
        rig.AimPlayer(Vector3.right, 0.3f, 120f, true, Host.Frame);
        Assert.Equal(Vector3.right, rig.Direction);

        rig.TransitionToTarget();
        rig.AimPlayer(Vector3.forward, 0.3f, 120f, true, Host.Frame);
        // During a target switch the same instant flag is ignored, so one frame turns only a few
        // degrees away from right.
        Assert.True(Vector3.Angle(rig.Direction, Vector3.forward) > 85f);
    }

    [Fact]
    public void ObstaclesPullTheCameraInFrontOfARockThenEaseBackOut()
    {
        using Host host = new Host();
        // The rock's near surface is at z = −2. A 0.25 camera sphere can come no closer than
        // −1.75, and that is where the camera is pulled in.
        SphereCollider rock = host.AddRock(new Vector3(0f, 0f, -3f), 1f);
        CameraObstacles obstacles = new CameraObstacles(CameraPhysics.Shared);
        Vector3 desired = new Vector3(0f, 0f, -6f);
        Vector3 camera = obstacles.Resolve(Vector3.zero, new Vector3(0f, 0f, -1f), desired, 0.25f, 0.7f, Host.Frame);
        Assert.InRange(camera.z, -1.75f, -1.65f);

        // The stub removes the rock at once, so the next frame already sees open space.
        Object.Destroy(rock.gameObject);
        for (int frame = 0; frame < 6; frame++) camera = obstacles.Resolve(Vector3.zero, camera, desired, 0.25f, 0.7f, Host.Frame);
        // Six frames only ease part of the way back out.
        Assert.InRange(camera.z, -5f, -1.8f);
        for (int frame = 0; frame < 180; frame++) camera = obstacles.Resolve(Vector3.zero, camera, desired, 0.25f, 0.7f, Host.Frame);
        // After three more seconds the camera has returned to the desired −6.
        Assert.Equal(-6f, camera.z, 2);
    }

    [Fact]
    public void MovesSlideAlongRocksAndAStartInsideOneIsPushedOut()
    {
        using Host host = new Host();
        host.AddRock(Vector3.zero, 1f);
        // A straight move at z = 0.5 would first touch the rock where x = −√(1.25² − 0.5²) ≈
        // −1.15, with 1.25 being the rock radius plus the camera radius. Ending past x = −1 shows
        // the move slid around the rock rather than stopping at contact.
        Vector3 slid = CameraObstacles.MoveSafely(CameraPhysics.Shared, new Vector3(-3f, 0f, 0.5f), new Vector3(3f, 0f, 0.5f), 0.25f);
        Assert.True(CameraPhysics.Shared.IsClear(slid, 0.25f));
        Assert.True(slid.x > -1f);

        Assert.True(CameraPhysics.Shared.TryDepenetrate(new Vector3(0.2f, 0f, 0f), 0.25f, out Vector3 freed));
        Assert.True(CameraPhysics.Shared.IsClear(freed, 0.25f));
        // Clearing the rock needs x ≥ 1.25 along the push from 0.2. The test checks past 1.2 and
        // leaves the rest to IsClear.
        Assert.True(freed.x > 1.2f);
    }

    [Fact]
    public void CharactersHeldItemsAndTriggersNeverBlockTheCamera()
    {
        using Host host = new Host();
        Vector3 far = new Vector3(0f, 0.5f, 20f);
        Character ada = host.AddCharacter("Ada", new Vector3(0f, 0.5f, 5f));
        ada.gameObject.AddComponent<SphereCollider>();
        Item rope = host.Add("Rope", new Vector3(0f, 0.5f, 10f)).AddComponent<Item>();
        GameObject coil = host.Add("Coil", rope.transform.position);
        coil.transform.parent = rope.transform;
        coil.AddComponent<SphereCollider>();
        host.AddRock(new Vector3(0f, 0.5f, 15f), 1f).isTrigger = true;
        ada.data.currentItem = rope;
        // On the path are Ada's collider at z = 5, the held rope's coil at 10 and a trigger at 15,
        // and none of them blocks the ray.
        Assert.True(CameraPhysics.Shared.HasClearRay(Vector3.up * 0.5f, far));

        ada.data.currentItem = null;
        // Only the held item changed, so the coil, now just a child of a loose rope, is what
        // blocks the ray.
        Assert.False(CameraPhysics.Shared.HasClearRay(Vector3.up * 0.5f, far));
    }

    [Fact]
    public void OrbitPlannerCirclesToAnOpenSideOnlyOnceTheBlockLasts()
    {
        using Host host = new Host();
        Vector3 head = new Vector3(0f, 1.6f, 0f);
        // The rock sits 3 m behind the head along the current orbit direction, so it blocks a 5 m
        // pull-back at yaw 0.
        host.AddRock(head - CameraMath.Direction(0f, 15f) * 3f, 1.2f);
        EventOrbitPlanner planner = new EventOrbitPlanner(CameraPhysics.Shared);
        Assert.Equal(0f, planner.Plan(0f, 15f, head, 5f, 0.25f, 0f));
        // At 0.5 s the block has not lasted long enough, so the planner still keeps yaw 0.
        Assert.Equal(0f, planner.Plan(0f, 15f, head, 5f, 0.25f, 0.5f));

        float yaw = planner.Plan(0f, 15f, head, 5f, 0.25f, 0.75f);
        Assert.NotEqual(0f, yaw);
        // Once the planner turns, the sweep from the head at the new yaw must reach the full 5 m
        // without a hit.
        Assert.False(CameraPhysics.Shared.Sweep(head, head - CameraMath.Direction(yaw, 15f) * 5f, 0.25f, out _, out _));
    }

    [Fact]
    public void VisibilityCutsShortAMoveThatWouldHideASubjectAndSearchesForAClearView()
    {
        using Host host = new Host();
        FramePoint[] points = { new FramePoint(new Vector3(0f, 1f, 10f)) };
        bool Visible(Vector3 origin, int index) => CameraPhysics.Shared.HasClearRay(origin, points[index].Position);
        SphereCollider rock = host.AddRock(new Vector3(1.5f, 1f, 5f), 1f);
        EventVisibility visibility = new EventVisibility(CameraPhysics.Shared);
        // From x = 3 the sight line to the subject crosses z = 5 at x = 1.5, the rock's centre.
        // The move must therefore stop short, and the range checks that it ended before reaching
        // 3.
        Vector3 kept = visibility.Resolve(new Vector3(-3f, 1f, 0f), new Vector3(3f, 1f, 0f), points, Visible, 0.25f, 0f, Host.Frame);
        Assert.True(Visible(kept, 0));
        Assert.InRange(kept.x, -3f, 2.9f);

        // The rock now sits on the straight line from camera to subject, so the camera starts
        // hidden and the loop gives the search up to 3 s.
        rock.transform.position = new Vector3(0f, 1f, 5f);
        Vector3 camera = new Vector3(0f, 1f, 0f);
        for (float now = 0f; now < 3f && !Visible(camera, 0); now += Host.Frame)
            camera = visibility.Resolve(camera, camera, points, Visible, 0.25f, now, Host.Frame);
        Assert.True(Visible(camera, 0));
        Assert.True(visibility.Recovering);
    }

    [Fact]
    public void FallShotStartsAfterAQuarterSecondOfFallingAndEndsAfterLandingOrDistance()
    {
        FallShot fall = new FallShot();
        Assert.False(fall.Update(true, 5f, 45f, 0.2f, out _));
        // A 0.1 s pause in falling resets the count, otherwise 0.2 + 0.2 would already pass 0.25.
        Assert.False(fall.Update(false, 5f, 45f, 0.1f, out _));
        Assert.False(fall.Update(true, 5f, 45f, 0.2f, out _));
        // The count is now 0.3 s of continuous falling, which starts the shot.
        Assert.True(fall.Update(true, 5f, 45f, 0.1f, out _));
        fall.Update(false, 5f, 45f, 0.5f, out bool released);
        fall.Update(true, 5f, 45f, 0.1f, out released);
        fall.Update(false, 5f, 45f, 0.5f, out released);
        // Falling again resets the landing time, so neither 0.5 s on the ground releases the shot.
        Assert.False(released);
        fall.Update(false, 5f, 45f, 0.3f, out released);
        // 0.5 + 0.3 = 0.8 s continuously on the ground releases it.
        Assert.True(released);
        Assert.False(fall.Active);

        FallShot far = new FallShot();
        far.Update(true, 5f, 45f, 0.3f, out _);
        // Distance 50 exceeds the 45 limit and releases the shot even while falling.
        far.Update(true, 50f, 45f, Host.Frame, out released);
        Assert.True(released);
        // The shot does not start again while the same fall continues.
        Assert.False(far.Update(true, 50f, 45f, Host.Frame, out _));
    }

    [Fact]
    public void LookIntentIgnoresGlancesInsideTheDeadZoneAndLeansTowardTravel()
    {
        LookIntent intent = new LookIntent();
        intent.Update(Vector3.forward, Vector3.zero, false, 10f);
        // An 8° glance is inside the 10° dead zone, so the intent stays forward.
        Assert.Equal(Vector3.forward, intent.Update(CameraMath.Direction(8f, 0f), Vector3.zero, false, 10f));
        // A 30° look moves the intent only to 20°, the part outside the dead zone.
        Assert.Equal(20f, CameraMath.Angles(intent.Update(CameraMath.Direction(30f, 0f), Vector3.zero, false, 10f)).x, 2);

        LookIntent moving = new LookIntent();
        Assert.Equal(31.5f, CameraMath.Angles(moving.Update(Vector3.forward, new Vector3(8f, 0f, 0f), false, 10f)).x, 1);
        // Travel straight back gives no lean, and the true third argument turns leaning off even
        // for sideways travel.
        Assert.Equal(Vector3.forward, moving.Update(Vector3.forward, new Vector3(0f, 0f, -8f), false, 10f));
        Assert.Equal(Vector3.forward, moving.Update(Vector3.forward, new Vector3(8f, 0f, 0f), true, 10f));
    }
}

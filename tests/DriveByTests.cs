/*
 * Exercises the drive-by event: starting it from chat, the reasons the route builder rejects a
 * route, the network message that carries a route, and the host's daily roll. Private members are
 * reached through reflection: the run's pts array, the static rejects dictionary and BuildRoute.
 * Message writes a payload of start time, speed, two zero ints, a point count and then the points.
 * Tests feed it in under the CybeNia.DriveBy name as if it came from the server.
 * DriveByRun.Running is the shared flag each test checks before and after a run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace CybeNia.Tests;

public class DriveByTests
{
    /// <summary>
    /// Covers private static and instance members, so the run's pts field and BiddyDriveBy's static
    /// rejects and BuildRoute are all found.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    /// <summary>
    /// Measures ground distance only, with y dropped; for example (0,5,0) and (3,0,4) come out 5
    /// apart.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

    [Fact]
    public void ADriveByCalledOutsidePassesThePlayerAndEndsInACrash()
    {
        var me = World.Fresh();
        StandInGame.Chat("/biddy driveby");
        Assert.Contains("here he comes...", World.Chat);
        Assert.True(DriveByRun.Running);
        Assert.True(World.Logged("drive-by past Player #0 (attempt "));
        var run = Assert.Single(Object.FindObjectsOfType<DriveByRun>());
        var pts = (Vector3[])typeof(DriveByRun).GetField("pts", Hidden).GetValue(run);
        // The route's closest point must pass within 6 to 22 m of the player on the ground.
        Assert.InRange(pts.Min(q => Flat(q, me.transform.position)), 6f, 22f);
        Assert.Contains("DriveBy_Engine", World.Sounds);
        // While one run is active, TryStart refuses and no second DriveByRun object appears.
        Assert.False(BiddyDriveBy.TryStart(me));   // never two at once
        Assert.Single(Object.FindObjectsOfType<DriveByRun>());

        // The run gets up to 15 s to finish. Then the sound of every stage must have played, the
        // run object must be gone and the player must still be alive.
        Assert.True(World.WaitFor(() => !DriveByRun.Running, 15f));
        foreach (string sound in new[] { "DriveBy_Passby", "DriveBy_Scream", "Explosion", "DriveBy_Crash" })
            Assert.Contains(World.Sounds, s => s.StartsWith(sound));
        Assert.Empty(Object.FindObjectsOfType<DriveByRun>());
        Assert.False(me.isPlayerDead);
    }

    [Fact]
    public void ARouteIsRejectedOverAPlayerOrThroughAWallAndNoneIsBuiltForAWitnessInside()
    {
        var me = World.Fresh();
        var rejects = (Dictionary<string, int>)typeof(BiddyDriveBy).GetField("rejects", Hidden).GetValue(null);
        MethodInfo build = typeof(BiddyDriveBy).GetMethod("BuildRoute", Hidden);
        Vector3 w = me.transform.position;
        // Clearing rejects and reseeding Unity's Random makes every call with the same seed try
        // the same candidate route, so only what the test placed in the world changes between
        // calls.
        Vector3[] Route(int seed)
        {
            rejects.Clear();
            Random.InitState(seed);
            return (Vector3[])build.Invoke(null, new object[] { w });
        }
        var other = StartOfRound.Instance.allPlayerScripts[1];
        Vector3 otherWas = other.transform.position;
        var wall = new GameObject("Fence") { layer = LayerMask.NameToLayer("Colliders") };
        try
        {
            // Takes the first seed from 1 to 100 for which a route is built at all.
            int seed = Enumerable.Range(1, 100).First(s => Route(s) != null);
            Vector3[] p = Route(seed);

            // a second player standing on the line, well away from the witness
            Vector3 on = p.First(q => Flat(q, w) > 15f);
            other.isPlayerControlled = true;
            other.transform.position = new Vector3(on.x, 0f, on.z);
            Assert.Null(Route(seed));
            // Exactly one reason is recorded, and it names the player standing on the line.
            Assert.Equal(new[] { "runs over Player #1" }, rejects.Keys);
            other.isPlayerControlled = false;
            other.transform.position = otherWas;

            // a thin wall across the line between two of its points
            int k = p.Length / 4;
            Vector3 along = p[k + 1] - p[k];
            wall.transform.SetPositionAndRotation((p[k] + p[k + 1]) / 2f + Vector3.down * 0.25f, Quaternion.LookRotation(new Vector3(along.x, 0f, along.z)));
            wall.AddComponent<BoxCollider>().size = new Vector3(6f, 2.5f, 0.2f);
            Assert.Null(Route(seed));
            Assert.Equal(new[] { "blocked by Fence" }, rejects.Keys);
        }
        finally
        {
            other.isPlayerControlled = false;
            other.transform.position = otherWas;
            Object.DestroyImmediate(wall);
            rejects.Clear();
            // Reseeding from the tick count keeps later tests from inheriting the fixed seed.
            Random.InitState(Environment.TickCount);
        }

        // a witness inside the facility: no drive-by for him, and none when the day's pick finds nobody outside
        Assert.True(StandInGame.Enter());
        StandInGame.Chat("/biddy driveby");
        Assert.Contains("go outside first", World.Chat);
        // Both a witness inside and a null witness make TryStart return false without starting a
        // run.
        Assert.False(BiddyDriveBy.TryStart(me));
        Assert.False(BiddyDriveBy.TryStart(null));
        Assert.False(DriveByRun.Running);
    }

    static byte[] Message(int count, int points)
    {
        // The capacity is 64 bytes for the header plus 12 per point, three floats each.
        using var w = new FastBufferWriter(64 + points * 12, Allocator.Temp);
        // The start is set one second after the current server time.
        double start = NetworkManager.Singleton.ServerTime.Time + 1.0;
        float speed = 40f;
        int taunt = 0, passby = 0;
        w.WriteValueSafe(in start);
        w.WriteValueSafe(in speed);
        w.WriteValueSafe(in taunt);
        w.WriteValueSafe(in passby);
        w.WriteValueSafe(in count);
        for (int i = 0; i < points; i++) w.WriteValueSafe(new Vector3(-45f + 3f * i, 1f, -25f));
        return w.ToArray();
    }

    [Fact]
    public void AReceivedRouteWithAForgedPointCountIsDropped()
    {
        World.Fresh();
        var mgr = NetworkManager.Singleton.CustomMessagingManager;
        var errors = new StringWriter();
        TextWriter was = Console.Error;
        Console.SetError(errors);
        try
        {
            // A count of 1000 against 30 written points, and a negative count, must both be
            // dropped: anything written to the error stream would fail the empty check below.
            mgr.ReceiveFromPeer("CybeNia.DriveBy", NetworkManager.ServerClientId, Message(1000, 30));
            mgr.ReceiveFromPeer("CybeNia.DriveBy", NetworkManager.ServerClientId, Message(-1, 30));
        }
        finally { Console.SetError(was); }
        Assert.Equal("", errors.ToString());   // dropped, not read past the end
        Assert.False(DriveByRun.Running);
        Assert.Empty(Object.FindObjectsOfType<DriveByRun>());

        // A matching count of 30 starts a run; finally destroys it and waits briefly so Running is
        // false at the last check.
        mgr.ReceiveFromPeer("CybeNia.DriveBy", NetworkManager.ServerClientId, Message(30, 30));
        try
        {
            Assert.True(DriveByRun.Running);
            Assert.True(World.Logged("drive-by: closest pass"));
        }
        finally
        {
            foreach (var run in Object.FindObjectsOfType<DriveByRun>()) Object.Destroy(run.gameObject);
            StandInGame.Wait(0.1f);
        }
        Assert.False(DriveByRun.Running);
    }

    [Fact]
    public void TheHostRollsOncePerLandedDayAndAgainAfterTheShipLeavesAndLands()
    {
        World.Fresh();
        // A chance of 1 makes every roll schedule a drive-by, so the timing checks do not depend
        // on luck.
        Plugin.DriveByChance.Value = 1f;
        string[] Rolls() => World.Log.Where(l => l.StartsWith("drive-by today (rolled ")).ToArray();
        StandInGame.Wait(1f);
        Assert.Empty(Rolls());                  // today's roll was made at the landing
        StandInGame.Land(3);                    // the company spawns no monsters: no roll
        StandInGame.Wait(1f);
        Assert.Empty(Rolls());

        StandInGame.Land(1);
        StandInGame.Wait(2f);
        string roll = Assert.Single(Rolls());
        // The roll line ends with " in N s"; the regex takes N, which must lie between 45 and 480.
        float due = float.Parse(Regex.Match(roll, @" in (\d+) s$").Groups[1].Value);
        Assert.InRange(due, 45f, 480f);
        // The 500 s limit covers the latest due time the roll allows.
        Assert.True(World.WaitFor(() => DriveByRun.Running, 500f));
        Assert.True(World.Logged("drive-by past Player #0"));
        Assert.True(World.WaitFor(() => !DriveByRun.Running, 15f));
        Assert.Single(Rolls());

        // Leaving and landing again begins a new day, so a second roll line must appear.
        StandInGame.Leave();
        StandInGame.Land(1);
        StandInGame.Wait(0.5f);
        Assert.Equal(2, Rolls().Length);
    }
}

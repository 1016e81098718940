/*
 * Checks Choreo's timeline, palette, poses and kind assignment at fixed times, using a 16:9 aspect
 * and default Settings with 30 s scenes.
 */
using System;
using DinoSaver;
using Xunit;

public class ChoreoTests
{
    static Choreo Make() { return new Choreo(16f / 9f, new Settings()); }

    [Fact]
    public void TimelineCyclesScenesAndFadesOverTheLastSeconds()
    {
        var c = Make();
        // 75 s falls in the third 30 s scene, 15 s in, before its fade.
        c.Timeline(75, out int scene, out float local, out float blend);
        Assert.Equal(2, scene); Assert.Equal(15f, local, 3); Assert.Equal(0f, blend);
        // 115.5 s lands at 25.5 s into scene 0, so the expectations imply a 90 s cycle of three
        // scenes, with the fade starting 4.5 s before a scene ends.
        c.Timeline(90 + 25.5, out scene, out local, out blend);
        Assert.Equal(0, scene); Assert.Equal(0f, blend, 3);
        // (27.75 - 25.5) / 4.5 = 0.5.
        c.Timeline(27.75, out scene, out local, out blend);
        Assert.Equal(0.5f, blend, 3);
        c.Timeline(29.9, out scene, out local, out blend);
        Assert.True(blend > 0.99f);
    }

    [Fact]
    public void PaletteBlendsTowardTheNextScene()
    {
        var c = Make();
        Assert.Equal(0.20f, c.Palette(15)[0], 4);          // lanes
        Assert.Equal(0.05f, c.Palette(75)[0], 4);          // quilt
        // Halfway from 0.20 puts the spiral's first value at 1.0.
        Assert.Equal(0.60f, c.Palette(27.75)[0], 3);       // half way from lanes to the spiral
    }

    [Fact]
    public void EvaluateGivesFinitePosesInEachSceneAndFade()
    {
        var c = Make();
        // 10, 40 and 70 fall mid-scene; 27.5, 57.5 and 88.5 fall inside the fades of scenes 0, 1
        // and 2.
        foreach (double t in new[] { 10, 40, 70, 27.5, 57.5, 88.5 })
        {
            int n = c.Evaluate(t, out Pose[] p, out float swoop);
            Assert.True(n > 10);
            Assert.InRange(swoop, 0f, 1f);
            for (int i = 0; i < n; i++)
                foreach (float v in new[] { p[i].P.X, p[i].P.Y, p[i].P.Z, p[i].R.W, p[i].S, p[i].Glow, p[i].A })
                    Assert.False(float.IsNaN(v) || float.IsInfinity(v), $"t {t} animal {i}");
        }
    }

    [Fact]
    public void KindsStayAsTheHerdGrows()
    {
        var c = Make();
        int n = c.Evaluate(10, out _, out _);              // lanes
        int[] before = (int[])c.Kind.Clone();
        // The indices that existed before the herd grew must keep their kinds.
        int m = c.Evaluate(70, out _, out _);              // the quilt needs more animals
        Assert.True(m > n);
        Assert.Equal(0, c.Kind[0]); Assert.Equal(6, c.Kind[1]);
        for (int i = 0; i < n; i++) Assert.Equal(before[i], c.Kind[i]);
    }
}

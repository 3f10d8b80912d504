/*
 * Checks the scene timeline, palette blending, beat shape, tint scaling and item counts that
 * Choreo produces, all through its public members, with 20-second scenes at a 16:9 aspect.
 */
using System;
using MardiGrasSaver;
using Xunit;

public class ChoreoTests
{
    /// <summary>
    /// Only Density varies between calls; SceneSeconds is pinned to 20 so the times below fall
    /// where the assertions expect.
    /// </summary>
    static Choreo Make(int density = 1) { return new Choreo(16f / 9, new Settings { Density = density, SceneSeconds = 20 }); }

    [Fact]
    public void ScenesRunInOrderAndCrossFadeOverTheirLastSeconds()
    {
        Choreo c = Make();
        int scene; float local, blend;
        // Times 5, 25, 45 and 65 land 5 s into successive scenes, and the fourth wraps back to
        // scene 0, so the timeline cycles through three scenes.
        int[] expect = { 0, 1, 2, 0 };
        for (int k = 0; k < 4; k++)
        {
            c.Timeline(20 * k + 5, out scene, out local, out blend);
            Assert.Equal(expect[k], scene);
            Assert.Equal(5, local, 3);
            Assert.Equal(0, blend);
        }
        // 20 - 2.25 = 17.75 s is the midpoint of a fade over the last 4.5 s of scene 0, hence
        // blend .5.
        c.Timeline(20 - 4.5 / 2, out scene, out local, out blend);
        Assert.Equal(0, scene);
        Assert.Equal(.5f, blend, 3);
        c.Timeline(19.999, out scene, out local, out blend);
        Assert.True(blend > .99f);
    }

    [Fact]
    public void PaletteFollowsTheSceneAndBlendsIntoTheNext()
    {
        Choreo c = Make();
        // The palette has nine entries, and at 17.75 s each one must be the mean of scene 0's
        // value at 5 s and scene 1's value at 25 s.
        float[] lanes = c.Palette(5), toss = c.Palette(25), mid = c.Palette(20 - 4.5 / 2);
        Assert.Equal(9, mid.Length);
        Assert.Equal(.55f, lanes[0]);
        Assert.Equal(.1f, toss[0]);
        for (int j = 0; j < 9; j++) Assert.Equal((lanes[j] + toss[j]) / 2, mid[j], 4);
    }

    /// <summary>
    /// In the strike loop, the earlier sample for the downbeat is taken at BAR - .01, the end of
    /// the previous bar, which periodicity makes equal to -.01.
    /// </summary>
    [Fact]
    public void BeatStrikesFourTimesABarAndRepeats()
    {
        // Each strike peaks just after its offset: 0, 0.3, 0.6 and 0.9 s into the 1.2 s bar.
        foreach (float hit in new[] { 0f, .3f, .6f, .9f })
            Assert.True(Choreo.Beat(hit + .04f) > Choreo.Beat(hit - .01f + (hit == 0 ? Choreo.BAR : 0)) + .2f);
        Assert.True(Choreo.Beat(.04f) > Choreo.Beat(.34f));        // the downbeat is the strongest
        // Three bars forward and one bar back give the same value, so Beat repeats in both
        // directions.
        Assert.Equal(Choreo.Beat(.5f), Choreo.Beat(.5f + 3 * Choreo.BAR), 3);
        Assert.Equal(Choreo.Beat(.5f), Choreo.Beat(.5f - Choreo.BAR), 3);
    }

    [Fact]
    public void TintScaleKeepsTheCodeAndFadesTheAmount()
    {
        // The whole part 4 is kept and the fraction .85 is scaled by the second argument clamped
        // to 0..1: .85 * .5 = .425 gives 4.425, 3 clamps to 1 and -1 clamps to 0.
        Assert.Equal(4.425f, Choreo.TintScale(4.85f, .5f), 4);
        Assert.Equal(4.85f, Choreo.TintScale(4.85f, 3), 4);
        Assert.Equal(4f, Choreo.TintScale(4.85f, -1), 4);
        Assert.Equal(0f, Choreo.TintScale(1.9f, 1));
    }

    [Fact]
    public void DenserSettingsPutMoreItemsInEveryScene()
    {
        // One time inside each of the three scenes; only the returned count is compared, and the
        // poses and swoop are discarded.
        foreach (double t in new double[] { 5, 25, 45 })
        {
            Pose[] p; float swoop;
            int sparse = Make(0).Evaluate(t, out p, out swoop);
            int normal = Make(1).Evaluate(t, out p, out swoop);
            int dense = Make(2).Evaluate(t, out p, out swoop);
            Assert.True(sparse < normal && normal < dense, t + ": " + sparse + " " + normal + " " + dense);
        }
    }
}

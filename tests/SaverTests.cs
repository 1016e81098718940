/*
 * Shows SaverForm windows, draws chosen moments and reads the RGBA back buffer to check the
 * full-screen scene and the preview in a parent window; a last test checks Renderer.Model's matrix
 * against Choreo.Rot. Frame builds a parentless window and hands it to Pixels, and Diff compares
 * one pixel's colour.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DinoSaver;
using Xunit;

public class SaverTests
{
    // The frame at t that a shown saver window draws, read back from its back buffer.
    static byte[] Pixels(SaverForm f, float t)
    {
        f.Draw(t);
        var px = new byte[f.ClientSize.Width * f.ClientSize.Height * 4];
        GL.glReadPixels(0, 0, f.ClientSize.Width, f.ClientSize.Height, GL.RGBA, GL.UNSIGNED_BYTE, px);
        return px;
    }

    // One frame at t from the full-screen window as Program.Main makes it for /s.
    static byte[] Frame(Settings st, float t, out int w, out int h)
    {
        // A zero parent handle gives the window that must cover the whole virtual screen.
        using (var f = new SaverForm(st, 0))
        {
            f.Show();
            w = f.ClientSize.Width; h = f.ClientSize.Height;
            return Pixels(f, t);
        }
    }

    /// <summary>
    /// Sums the absolute red, green and blue differences at byte offset i, so the result runs from
    /// 0 to 765; alpha is skipped.
    /// </summary>
    static int Diff(byte[] a, byte[] b, int i)
    { return Math.Abs(a[i] - b[i]) + Math.Abs(a[i + 1] - b[i + 1]) + Math.Abs(a[i + 2] - b[i + 2]); }

    [Fact]
    public void FullScreenDrawsTheSkyAndTheHerd()
    {
        byte[] lanes = Frame(new Settings(), 10f, out int w, out int h);
        Assert.Equal(SystemInformation.VirtualScreen.Size, new Size(w, h));
        // The same moment with a sparser herd: the sky is the same, the animals are not.
        byte[] sparse = Frame(new Settings { DensityScale = 2f }, 10f, out _, out _);
        byte[] spiral = Frame(new Settings(), 40f, out _, out _);
        // moved and other count the pixels whose colour differs by more than 60 from the lanes
        // frame.
        int n = w * h, moved = 0, other = 0;
        for (int i = 0; i < 4 * n; i += 4)
        {
            if (Diff(lanes, sparse, i) > 60) moved++;
            if (Diff(lanes, spiral, i) > 60) other++;
        }
        // The sky's sun, where BgFS puts it (q = (-0.28 ar, -0.10)); no animal covers it then.
        int sun = 4 * ((int)(0.4f * h) * w + (int)(0.22f * w));
        Assert.True(sparse[sun] > 230 && sparse[sun + 1] > 230, $"sun: {sparse[sun]}, {sparse[sun + 1]}, {sparse[sun + 2]}");
        Assert.True(moved > n / 10, $"animals: {moved} of {n} pixels");
        Assert.True(other > n / 5, $"another scene: {other} of {n} pixels differ");
    }

    [Fact]
    public void PreviewFillsItsParentAndClosesWithIt()
    {
        var host = new Form { FormBorderStyle = FormBorderStyle.None, ClientSize = new Size(200, 150) };
        host.Show();
        using (var f = new SaverForm(new Settings(), host.Handle))
        {
            f.Show();
            Assert.Equal(host.ClientSize, f.ClientSize);
            byte[] px = Pixels(f, 5f);
            // More than 100 distinct 32-bit pixel values show the preview drew a scene, not one
            // flat fill.
            Assert.True(Enumerable.Range(0, px.Length / 4).Select(i => BitConverter.ToInt32(px, 4 * i)).Distinct().Count() > 100);
            host.Close();
            // Pumps messages for up to about two seconds while the form disposes after its parent
            // closes.
            for (int i = 0; i < 200 && !f.IsDisposed; i++) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(f.IsDisposed);
        }
    }

    [Fact]
    public void ModelMatrixTurnsAsRotAndScales()
    {
        var p = new Pose { P = new V3(0.5f, -1f, 2f), R = Q.Axis(new V3(1, 2, 3), 1.1f), S = 0.3f };
        var m = new float[16];
        Renderer.Model(p, 1.45f, m, 0);
        var v = new V3(0.7f, -0.2f, 1.3f);
        V3 want = Choreo.Rot(p.R, v) * (0.3f * 1.45f) + p.P;
        // Reads m as column-major, applying it to v as a point with the translation in m[12],
        // m[13] and m[14].
        var got = new V3(m[0] * v.X + m[4] * v.Y + m[8] * v.Z + m[12],
                         m[1] * v.X + m[5] * v.Y + m[9] * v.Z + m[13],
                         m[2] * v.X + m[6] * v.Y + m[10] * v.Z + m[14]);
        Assert.True((got - want).Len < 1e-5f);
        Assert.Equal(new[] { 0f, 0f, 0f, 1f }, new[] { m[3], m[7], m[11], m[15] });
    }
}

/*
 * Checks the choreography, curve and quaternion maths directly. It then checks the parts that
 * touch the desktop: the settings dialog's trip through the registry, a preview process bound to a
 * host window, and command-line mode parsing. Copy clones the pose array that Evaluate hands out,
 * so a later Evaluate cannot change poses the test still holds.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;
using HarvestSaver;
using Xunit;

// The window tests share one display and one registry key.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HarvestTests
{
    public class SaverTests
    {
        /// <summary>
        /// Only the first n poses are live; the array may be longer, and the swoop value is
        /// ignored.
        /// </summary>
        private static Pose[] Copy(Choreo c, double t, out int n)
        {
            Pose[] p;
            float swoop;
            n = c.Evaluate(t, out p, out swoop);
            return (Pose[])p.Clone();
        }

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        [Fact]
        public void EvaluateRunsEveryScene()
        {
            // Scenes last 10 s. Times 1, 11 and 21 fall in the first three scenes. Time 7.75 is
            // halfway through the 4.5 s fade that ends at 10 (10 − 2.25), and 27 lies in the fade
            // from 25.5 to 30 back to the first scene.
            var c = new Choreo(16f / 9f, new Settings { SceneSeconds = 10f });
            foreach (double t in new[] { 1.0, 11.0, 21.0, 27.0, 7.75 })
            {
                int n;
                Pose[] p = Copy(c, t, out n);
                Assert.True(n > 6, "figures at " + t);
                for (int i = 0; i < n; i++)
                {
                    Assert.InRange(c.Kind[i], 0, Choreo.KINDS - 1);
                    Assert.True(Finite(p[i].P.X) && Finite(p[i].P.Y) && Finite(p[i].P.Z) && Finite(p[i].S) && Finite(p[i].A));
                    // The rotation quaternion's squared length must stay within 1% of 1, so it
                    // remains a pure rotation.
                    float l = p[i].R.X * p[i].R.X + p[i].R.Y * p[i].R.Y + p[i].R.Z * p[i].R.Z + p[i].R.W * p[i].R.W;
                    Assert.InRange(l, 0.99f, 1.01f);
                }
            }
        }

        [Fact]
        public void CrossFadeEndsOnTheNextScene()
        {
            // Scene edges off the beat's bar starts, where Beat itself steps.
            var c = new Choreo(1.6f, new Settings { SceneSeconds = 10.3f });
            // parade to gathering, gathering to wind, and wind back round to the parade
            foreach (double edge in new[] { 10.3, 20.6, 30.9 })
            {
                int nEnd, nNext;
                // Poses just before each scene edge and at the edge must agree within 0.01 in
                // position and scale, so the fade lands exactly on the next layout.
                Pose[] end = Copy(c, edge - 1e-5, out nEnd);
                Pose[] next = Copy(c, edge, out nNext);
                // The ending scene may hold extra figures beyond the next one's count; those must
                // have scale at most 0.001.
                Assert.True(nEnd >= nNext);
                for (int i = 0; i < nNext; i++)
                {
                    Assert.True((end[i].P - next[i].P).Len < 0.01f, "figure " + i + " jumps at " + edge);
                    Assert.InRange(end[i].S - next[i].S, -0.01f, 0.01f);
                }
                // figures the next scene lacks have shrunk to nothing
                for (int i = nNext; i < nEnd; i++) Assert.InRange(end[i].S, 0f, 0.001f);
            }
            // halfway through a fade figures are in flight between the two layouts
            int nMid;
            // 8.05 is 10.3 − 4.5/2, the midpoint of the fade into the second scene; some figure
            // must be raised above Z = 0.6 there.
            Pose[] mid = Copy(c, 8.05, out nMid);
            float lifted = 0;
            for (int i = 0; i < nMid; i++) lifted = Math.Max(lifted, mid[i].P.Z);
            Assert.True(lifted > 0.6f);
        }

        [Fact]
        public void CurveSpacesByArcLengthAndWraps()
        {
            // With these arguments the curve is a unit circle. Its length is 2π ≈ 6.283, and u =
            // 0.25 is a quarter turn: angle π/2 ≈ 1.571 at (0,1,0).
            var circle = new Curve(x => 1.0, 1f, 1f, 0f);
            Assert.InRange(circle.Len, 6.28f, 6.29f);
            float th;
            V3 q = circle.At(0.25f, out th);
            Assert.InRange(th, 1.56f, 1.58f);
            Assert.True((q - new V3(0, 1, 0)).Len < 1e-3f);
            // u wraps with period 1, so −0.75 and 1.25 land on the same point as 0.25.
            Assert.True((circle.At(-0.75f, out th) - q).Len < 1e-3f);
            Assert.True((circle.At(1.25f, out th) - q).Len < 1e-3f);

            // On a 2:1 oval, equal steps of u are equal steps along the outline, not of angle.
            var oval = new Curve(x => 1.0, 2f, 1f, 0.5f);
            // Sums 100 chords of step 0.001 starting at u0, which approximates the outline length
            // over a tenth of u.
            Func<float, float> arc = u0 =>
            {
                float sum = 0;
                for (int i = 0; i < 100; i++) sum += (oval.At(u0 + (i + 1) * 0.001f, out th) - oval.At(u0 + i * 0.001f, out th)).Len;
                return sum;
            };
            // Equal u spans give equal lengths at u = 0 and u = 0.2, and ten such spans make up
            // the whole outline.
            Assert.InRange(arc(0f) / arc(0.2f), 0.99f, 1.01f);
            Assert.InRange(arc(0f) * 10, oval.Len * 0.99f, oval.Len * 1.01f);
            Assert.InRange(oval.At(0f, out th).Y, 0.49f, 0.51f);
        }

        [Fact]
        public void QuaternionTurns()
        {
            // Axis normalises: a half turn about the unnormalised diagonal swaps x and y.
            V3 v = Choreo.Rot(Q.Axis(new V3(1, 1, 0), (float)Math.PI), new V3(1, 0, 0));
            Assert.True((v - new V3(0, 1, 0)).Len < 1e-4f);
            // 350 degrees is the same turn as -10: Slerp goes the short way, through -5.
            Q s = Q.Slerp(Q.Id, Q.Axis(new V3(0, 0, 1), (float)(350 * Math.PI / 180)), 0.5f);
            v = Choreo.Rot(s, new V3(1, 0, 0));
            // 0.0873 rad is the 5° of the midpoint turn, so x turns to (cos 5°, −sin 5°, 0).
            Assert.True((v - new V3((float)Math.Cos(0.0873), -(float)Math.Sin(0.0873), 0)).Len < 1e-3f);
            // The product applies the right-hand turn first.
            v = Choreo.Rot(Q.Axis(new V3(0, 0, 1), 1.5708f) * Q.Axis(new V3(0, 1, 0), 1.5708f), new V3(0, 0, 1));
            Assert.True((v - new V3(0, 1, 0)).Len < 1e-3f);
            // Look must turn +Z onto the unit direction of d, including a non-unit vector and the
            // exactly opposite direction (0,0,−1).
            foreach (var d in new[] { new V3(1, 2, 3), new V3(0, 0, -1), new V3(0, 0, 2) })
                Assert.True((Choreo.Rot(Q.Look(d), new V3(0, 0, 1)) - d.Norm).Len < 1e-3f);
        }

        [Fact]
        public void DialogOkIsWhatTheNextStartLoads()
        {
            // Deleting the key first makes Load start from defaults, such as the 30 s checked
            // below.
            Registry.CurrentUser.DeleteSubKeyTree(Settings.Key, false);
            try
            {
                Assert.Equal(30f, Settings.Load().SceneSeconds);
                using (var f = new ConfigForm(Settings.Load()))
                {
                    f.Show();
                    // 1.5 and 45 are exact as floats, so the reloaded values can be compared with
                    // Assert.Equal.
                    f.Density.Value = 1.5m;
                    f.Seconds.Value = 45m;
                    f.Ok.PerformClick();
                }
                Settings st = Settings.Load();
                Assert.Equal(1.5f, st.DensityScale);
                Assert.Equal(45f, st.SceneSeconds);
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(Settings.Key, false); }
        }

        [Fact]
        public void PreviewEndsWithItsHostWindow()
        {
            using (var host = new Form { ClientSize = new System.Drawing.Size(160, 120) })
            {
                host.Show();
                Application.DoEvents();
                // Launches the saver's own executable in preview mode with the host form's handle
                // as parent.
                string scr = typeof(Choreo).Assembly.Location;
                using (var p = Process.Start(new ProcessStartInfo(scr, "/p " + host.Handle) { UseShellExecute = false }))
                {
                    try
                    {
                        // The preview must still run after 3 s, then exit within 10 s of the host
                        // going away.
                        Assert.False(p.WaitForExit(3000), "the preview ended with its host still there");
                        host.Dispose();
                        Application.DoEvents();
                        Assert.True(p.WaitForExit(10000), "the preview outlived its host");
                    }
                    finally
                    {
                        // Kills the preview if it is still running so a failed assert does not
                        // leave it behind.
                        if (!p.HasExited) p.Kill();
                    }
                }
            }
        }

        /// <summary>
        /// Dash or slash, either case, and a colon or space before the handle are accepted. An
        /// empty line means configure, and a number after /c is not taken as a parent, so parent
        /// stays 0.
        /// </summary>
        [Theory]
        [InlineData("", 'c', 0)]
        [InlineData("/c", 'c', 0)]
        [InlineData("-C:1234", 'c', 0)]
        [InlineData("/s", 's', 0)]
        [InlineData("/S", 's', 0)]
        [InlineData("-s", 's', 0)]
        [InlineData("/p 4660", 'p', 4660)]
        [InlineData("/P:4660", 'p', 4660)]
        public void ArgumentsPickTheMode(string line, char mode, long hwnd)
        {
            IntPtr parent;
            // Splitting drops empty entries, so an empty line becomes an empty argument array.
            Assert.Equal(mode, Program.Mode(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), out parent));
            Assert.Equal(hwnd, parent.ToInt64());
        }
    }
}

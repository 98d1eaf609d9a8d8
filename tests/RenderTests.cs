/*
 * Draws real frames of the saver window and reads them back through OpenGL to check what reaches
 * the screen. Shown renders one frame at a given time, then takes depth from the renderer's own
 * framebuffer and colour from the back buffer. A pixel counts as figure where depth was written.
 * Mean averages colour over figure or background pixels. With 10-second scenes, the first fact
 * compares a frame at 2 s with one at 12 s. The second fact checks that a shader compile failure
 * surfaces as an exception that carries the log.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using HarvestSaver;
using Xunit;

namespace HarvestTests
{
    public class RenderTests
    {
        [DllImport("opengl32.dll")] private static extern void glReadBuffer(uint mode);
        [DllImport("opengl32.dll")] private static extern void glReadPixels(int x, int y, int w, int h, uint format, uint type, [Out] float[] data);
        [DllImport("opengl32.dll")] private static extern void glReadPixels(int x, int y, int w, int h, uint format, uint type, [Out] byte[] data);
        private const uint BACK = 0x0405, DEPTH_COMPONENT = 0x1902, UNSIGNED_BYTE = 0x1401;

        /// <summary>The shown frame, and which of its pixels a figure covers (depth written).</summary>
        private static byte[] Shown(SaverForm f, double t, out bool[] figure)
        {
            // Pending window messages are handled before drawing, so the frame uses the window's
            // current client size.
            System.Windows.Forms.Application.DoEvents();
            f.Frame(t);
            int w = f.ClientSize.Width, h = f.ClientSize.Height;
            var depth = new float[w * h];
            Gl.glBindFramebuffer(Gl.FRAMEBUFFER, f.Gfx.Fbo);
            // Both reads start at (0,0) with the same width and height, so depth index i and
            // colour bytes 4i to 4i+3 describe the same pixel.
            glReadPixels(0, 0, w, h, DEPTH_COMPONENT, Gl.FLOAT, depth);
            Gl.glBindFramebuffer(Gl.FRAMEBUFFER, 0);
            // Mesa's swap copies, so the back buffer still holds the frame just shown.
            glReadBuffer(BACK);
            var rgba = new byte[w * h * 4];
            glReadPixels(0, 0, w, h, Gl.RGBA, UNSIGNED_BYTE, rgba);
            // Pixels still at depth 1 were never drawn over and count as background; anything
            // nearer counts as a figure.
            figure = depth.Select(d => d < 1f).ToArray();
            return rgba;
        }

        /// <summary>
        /// Averages only R, G and B; alpha is skipped. The assert needs more than a twentieth of
        /// the frame in the chosen set, so n is never zero. For example, a 320×200 frame has 64000
        /// pixels and needs over 3200.
        /// </summary>
        private static double[] Mean(byte[] rgba, bool[] figure, bool want)
        {
            var sum = new double[3];
            int n = 0;
            for (int i = 0; i < figure.Length; i++)
                if (figure[i] == want)
                {
                    n++;
                    for (int c = 0; c < 3; c++) sum[c] += rgba[i * 4 + c];
                }
            Assert.True(n > figure.Length / 20, (want ? "figure" : "background") + " pixels: " + n);
            return sum.Select(s => s / n).ToArray();
        }

        [Fact]
        public void FrameShowsFiguresOverTheBackground()
        {
            using (var f = new SaverForm(IntPtr.Zero, new Settings { SceneSeconds = 10f }))
            {
                f.Show();
                bool[] figure, figure2;
                byte[] parade = Shown(f, 2.0, out figure);
                // Every fourth byte is a red value, and more than 64 distinct reds rules out a
                // single cleared colour.
                Assert.True(parade.Where((b, i) => i % 4 == 0).Distinct().Count() > 64, "one flat colour");
                double[] fig = Mean(parade, figure, true), back = Mean(parade, figure, false);
                // The summed per-channel gap on the 0–255 scale must exceed 30, so figures stand
                // out from what lies behind them.
                Assert.True(Math.Abs(fig[0] - back[0]) + Math.Abs(fig[1] - back[1]) + Math.Abs(fig[2] - back[2]) > 30);

                byte[] gathering = Shown(f, 12.0, out figure2);
                // Counts pixels whose figure coverage changed between the two scenes; more than a
                // tenth of the frame must change.
                int differ = figure.Where((x, i) => x != figure2[i]).Count();
                Assert.True(differ > figure.Length / 10, "the gathering covers the same pixels as the parade");
                Assert.NotEqual(parade, gathering);
            }
        }

        [Fact]
        public void ShaderErrorsCarryTheLog()
        {
            using (var f = new SaverForm(IntPtr.Zero, new Settings()))
            {
                f.Show();
                // The fragment shader uses an identifier it never declares, so the error text must
                // name both the compile stage and that identifier.
                var e = Assert.Throws<InvalidOperationException>(() =>
                    Renderer.Program(Shaders.BgVS, "#version 330 core\nout vec4 frag;\nvoid main(){ frag = undeclared; }"));
                Assert.Contains("compile", e.Message);
                Assert.Contains("undeclared", e.Message);
            }
        }
    }
}

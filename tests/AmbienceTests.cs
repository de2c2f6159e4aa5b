/*
 * Drives Ambience through its timed effects with real art and asserts only that nothing throws.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace JalviRen.Tests
{
    public class AmbienceTests
    {
        [Fact]
        public void LivesThroughStrikeBreathAndEruption()
        {
            string art = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "art");
            using (Image bolt = Image.FromFile(Path.Combine(art, "bolt.png")))
            using (Image smoke = Image.FromFile(Path.Combine(art, "smoke.png")))
            using (var canvas = new Bitmap(960, 600))
            using (Graphics g = Graphics.FromImage(canvas))
            {
                var ambience = new Ambience(new Size(1920, 1080), new SizeF(960f, 600f), 1f, new[] { bolt }, smoke);
                // The first strike falls at 2.5 s, the first breath at 5 s, the first eruption at 6 s; a breath lasts
                // 2.2 s.
                while (ambience.Time < 7.5f)
                {
                    // At 1/20 s a step, about 150 steps pass 7.5 s. That covers the first strike,
                    // the whole first breath and the first eruption.
                    ambience.Step(1f / 20f);
                    ambience.Draw(g);
                }
                // A manual strike outside the schedule, as Play triggers, is then stepped and
                // drawn once.
                ambience.Strike();
                ambience.Step(1f / 20f);
                ambience.Draw(g);
            }
        }
    }
}

/*
 * Animates effects over a fixed background picture. Step advances a shared clock, the event timers
 * and a list of particles; Draw paints the current state in layers, so Step has to run between
 * Draw calls for anything to move. Every position is held in source-art pixels and goes through
 * Map, which applies the cover scale and centring offset fixed in the constructor. Most effects
 * are translucent radial glows from Glow, sized and faded by sine oscillators of the clock or by
 * decaying event levels such as the lightning flash and the crater eruption. Smoke tiles are built
 * once per layer and kept until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace JalviRen
{
    // Turns the static lobby art into a living one: pulsing glows over its
    // light sources, two drifting smoke layers, rising embers, sparks around
    // the orb, fire breath from the maw, crater eruptions, glints and
    // lightning strikes.
    internal sealed class Ambience : IDisposable
    {
        /// <summary>
        /// Timing of the rim effect, in seconds of Time. Every RimCycle seconds after RimStart, the
        /// sparks run for RimRun and the meeting flash lasts RimFlash, which leaves 8 - 2.2 - 0.7 =
        /// 5.1 s with no rim drawn.
        /// </summary>
        private const float RimCycle = 8f, RimRun = 2.2f, RimFlash = 0.7f;
        /// <summary>
        /// Fixed anchor points in source-art pixels; Map converts them to canvas coordinates only
        /// at draw time.
        /// </summary>
        private static readonly PointF Orb = new PointF(482f, 437f);
        private static readonly PointF Maw = new PointF(1619f, 244f);
        private static readonly PointF Eye = new PointF(1587f, 205f);
        private static readonly PointF Crater = new PointF(268f, 268f);
        private static readonly PointF LavaRight = new PointF(1560f, 790f), LavaLeft = new PointF(60f, 640f);
        private static readonly PointF BoltLeft = new PointF(535f, 350f), BoltRight = new PointF(1135f, 330f);
        private static readonly PointF KnightWarm = new PointF(170f, 520f), KnightRim = new PointF(226f, 462f), Axe = new PointF(130f, 370f);
        /// <summary>
        /// The loop is closed: OnRim joins the last point back to the first. Rim parameter 0 is the
        /// first point and 0.5 the middle index, where the two rim sparks meet.
        /// </summary>
        private static readonly PointF[] LogoRim = new PointF[]
        { // polyline tracing the logo's border
            new PointF(855f,122f),new PointF(859f,131f),new PointF(866f,138f),new PointF(872f,146f),new PointF(878f,154f),
            new PointF(881f,164f),new PointF(889f,171f),new PointF(896f,177f),new PointF(900f,186f),new PointF(907f,194f),
            new PointF(914f,201f),new PointF(924f,205f),new PointF(933f,206f),new PointF(943f,202f),new PointF(951f,201f),
            new PointF(955f,211f),new PointF(958f,220f),new PointF(965f,228f),new PointF(974f,232f),new PointF(984f,233f),
            new PointF(994f,230f),new PointF(1001f,237f),new PointF(1010f,242f),new PointF(1020f,245f),new PointF(1030f,242f),
            new PointF(1039f,238f),new PointF(1047f,231f),new PointF(1052f,223f),new PointF(1058f,218f),new PointF(1061f,228f),
            new PointF(1063f,238f),new PointF(1066f,247f),new PointF(1070f,256f),new PointF(1075f,266f),new PointF(1083f,271f),
            new PointF(1093f,275f),new PointF(1103f,273f),new PointF(1110f,274f),new PointF(1106f,284f),new PointF(1102f,293f),
            new PointF(1101f,303f),new PointF(1104f,313f),new PointF(1098f,320f),new PointF(1093f,329f),new PointF(1089f,338f),
            new PointF(1084f,347f),new PointF(1078f,355f),new PointF(1072f,364f),new PointF(1065f,371f),new PointF(1057f,378f),
            new PointF(1049f,384f),new PointF(1041f,389f),new PointF(1033f,396f),new PointF(1025f,403f),new PointF(1024f,396f),
            new PointF(1020f,387f),new PointF(1015f,378f),new PointF(1006f,373f),new PointF(996f,370f),new PointF(986f,372f),
            new PointF(977f,376f),new PointF(967f,380f),new PointF(963f,389f),new PointF(959f,399f),new PointF(962f,409f),
            new PointF(953f,408f),new PointF(950f,398f),new PointF(943f,391f),new PointF(933f,387f),new PointF(924f,385f),
            new PointF(914f,389f),new PointF(905f,392f),new PointF(897f,399f),new PointF(890f,404f),new PointF(880f,407f),
            new PointF(871f,411f),new PointF(863f,417f),new PointF(859f,427f),new PointF(856f,437f),new PointF(852f,436f),
            new PointF(847f,427f),new PointF(842f,418f),new PointF(836f,410f),new PointF(827f,406f),new PointF(817f,403f),
            new PointF(811f,397f),new PointF(803f,392f),new PointF(793f,388f),new PointF(783f,386f),new PointF(773f,387f),
            new PointF(764f,391f),new PointF(756f,397f),new PointF(752f,407f),new PointF(753f,402f),new PointF(750f,392f),
            new PointF(746f,383f),new PointF(737f,378f),new PointF(728f,374f),new PointF(718f,371f),new PointF(708f,372f),
            new PointF(699f,376f),new PointF(690f,381f),new PointF(686f,390f),new PointF(683f,400f),new PointF(678f,401f),
            new PointF(671f,394f),new PointF(662f,388f),new PointF(654f,383f),new PointF(646f,376f),new PointF(638f,369f),
            new PointF(631f,362f),new PointF(624f,354f),new PointF(616f,349f),new PointF(611f,342f),new PointF(608f,332f),
            new PointF(604f,323f),new PointF(597f,316f),new PointF(599f,306f),new PointF(599f,297f),new PointF(595f,287f),
            new PointF(591f,278f),new PointF(592f,269f),new PointF(602f,273f),new PointF(611f,276f),new PointF(621f,273f),
            new PointF(630f,268f),new PointF(635f,260f),new PointF(641f,251f),new PointF(646f,243f),new PointF(650f,233f),
            new PointF(651f,224f),new PointF(652f,214f),new PointF(658f,221f),new PointF(662f,230f),new PointF(669f,238f),
            new PointF(678f,242f),new PointF(688f,246f),new PointF(697f,245f),new PointF(707f,241f),new PointF(714f,234f),
            new PointF(722f,233f),new PointF(732f,237f),new PointF(741f,235f),new PointF(751f,231f),new PointF(757f,224f),
            new PointF(761f,214f),new PointF(762f,205f),new PointF(765f,201f),new PointF(775f,205f),new PointF(784f,203f),
            new PointF(794f,199f),new PointF(802f,193f),new PointF(809f,186f),new PointF(813f,177f),new PointF(821f,171f),
            new PointF(828f,164f),new PointF(832f,155f),new PointF(837f,146f),new PointF(843f,137f),new PointF(850f,131f)
        };
        /// <summary>
        /// Each flask gets a wide violet glow and a small bright core, both pulsing.
        /// </summary>
        private static readonly PointF[] Flasks = { new PointF(392f, 700f), new PointF(411f, 691f) };
        private static readonly PointF[] Streams =
        { // lava threads running down from the crater
            new PointF(268f, 318f), new PointF(300f, 305f), new PointF(228f, 302f), new PointF(283f, 362f), new PointF(322f, 345f)
        };
        /// <summary>
        /// Each window flickers on its own because Draw derives its frequencies and phases from the
        /// window's index.
        /// </summary>
        private static readonly float[][] Windows =
        { // place, radius (source px) for every lit tower window; each on its own flicker
            new[] { 857f, 516f, 26f }, new[] { 762f, 530f, 12f }, new[] { 828f, 492f, 12f },
            new[] { 795f, 554f, 11f }, new[] { 887f, 472f, 12f }, new[] { 923f, 589f, 11f },
            new[] { 982f, 615f, 11f }, new[] { 893f, 618f, 10f }, new[] { 810f, 607f, 10f }
        };
        /// <summary>
        /// Candidate spots for the logo glint; Step never picks the same spot twice in a row.
        /// </summary>
        private static readonly PointF[] LogoGold =
        {
            new PointF(855f, 193f), new PointF(600f, 290f), new PointF(1085f, 345f), new PointF(693f, 300f), new PointF(919f, 316f),
            new PointF(1015f, 293f), new PointF(755f, 365f), new PointF(1039f, 389f), new PointF(806f, 264f), new PointF(928f, 255f)
        };
        /// <summary>
        /// The weights sum to 1, so NewEmber uses the first area half the time and each of the
        /// other two a quarter of the time.
        /// </summary>
        private static readonly float[][] EmberSources =
        { // x, y, width, height, weight -- where embers may rise from
            new[] { 1150f, 720f, 564f, 198f, 0.5f }, new[] { 0f, 700f, 520f, 218f, 0.25f }, new[] { 238f, 244f, 60f, 36f, 0.25f }
        };
        /// <summary>
        /// Embers is the population Step keeps topping up. Sparks is the floor for orb sparks;
        /// lightning strikes add ten at once and can push the count above it.
        /// </summary>
        private const int Embers = 110, Sparks = 16;
        /// <summary>
        /// A breath emits for BreathTime seconds at BreathRate motes per second, which is about 1.2
        /// × 75 = 90 fire motes.
        /// </summary>
        private const float BreathTime = 1.2f, BreathRate = 75f;
        private static readonly PointF BreathWash = new PointF(1380f, 330f);
        /// <summary>
        /// Per layer: tile width, tile height, top y in art pixels, drift speed in art pixels per
        /// second, and alpha 0..255 that is baked into the tile.
        /// </summary>
        private static readonly float[][] SmokeLayers = { new[] { 900f, 450f, 468f, 7f, 78f }, new[] { 700f, 300f, 618f, 12f, 58f } };
        /// <summary>
        /// Top anchors for the bolt image. At y = -30 the image starts above the art's top edge.
        /// </summary>
        private static readonly PointF[] BoltSpots = { new PointF(535f, -30f), new PointF(1135f, -30f) };
        private static readonly PointF Sky = new PointF(857f, 260f);
        private static readonly PointF LogoCentre = new PointF(857f, 280f);
        /// <summary>
        /// The bolt image is stretched to BoltW × BoltH art pixels. RimStart holds back the first
        /// rim run until 0.9 s.
        /// </summary>
        private const float BoltW = 196f, BoltH = 522f, RimStart = 0.9f;
        /// <summary>
        /// For a PathGradientBrush, blend position 0 is the ellipse edge and 1 the centre, and each
        /// factor is the share of centre colour. At 20% in from the edge only 7.6% shows, which
        /// gives a soft rim and a bright core.
        /// </summary>
        private static readonly Blend Falloff = new Blend
        { Positions = new[] { 0f, 0.2f, 0.4f, 0.6f, 0.8f, 1f }, Factors = new[] { 0f, 0.076f, 0.231f, 0.441f, 0.7f, 1f } };

        private readonly Size _art;
        /// <summary>
        /// _s scales art pixels to canvas units, and _ox/_oy centre the scaled art (zero or
        /// negative on the cropped axis). _pixel converts canvas units to device pixels for
        /// DrawSmoke, which draws with the transform reset.
        /// </summary>
        private readonly float _s, _ox, _oy, _pixel;
        /// <summary>
        /// Either may be null; the bolt or smoke pass is then skipped. Dispose does not release
        /// them.
        /// </summary>
        private readonly Image[] _bolts;
        private readonly Image _smoke;
        /// <summary>
        /// Built lazily in DrawSmoke, one per SmokeLayers entry, and disposed in Dispose.
        /// </summary>
        private readonly Bitmap[] _smokeTiles;
        /// <summary>
        /// Both are set at each strike: _bolt picks the image and _boltAt is its top-centre in art
        /// pixels.
        /// </summary>
        private int _bolt;
        private PointF _boltAt;
        /// <summary>
        /// A value type, so Step copies each mote out of the list, changes it and writes it back.
        /// Position is in art pixels, velocity in art pixels per second, and Age and Life in
        /// seconds. A mote with no flag set is an ember.
        /// </summary>
        private struct Mote
        {
            public float X, Y, VX, VY, Age, Life, Size, Phase;
            public bool Spark, Burst, Fire;
        }
        private readonly List<Mote> _motes = new List<Mote>();
        private readonly Random _rng = new Random();
        /// <summary>
        /// One brush is reused for every mote; Draw resets its colour each time.
        /// </summary>
        private readonly SolidBrush _brush = new SolidBrush(Color.White);
        private readonly ImageAttributes _boltTint = new ImageAttributes();
        /// <summary>
        /// Scales red and green down and keeps blue, so bolts read cold. DrawBolt sets the alpha
        /// scale, Matrix33, every time before applying it.
        /// </summary>
        private readonly ColorMatrix _boltColour = new ColorMatrix { Matrix00 = 0.7647059f, Matrix11 = 0.85490197f, Matrix22 = 1f };
        /// <summary>
        /// _breathT is seconds into the current breath, or -1 when idle. _breathAcc carries
        /// fractional fire motes between steps. _flash is the lightning level, which jumps to 1 and
        /// decays to 0. The _next fields are absolute times on the Time clock.
        /// </summary>
        private float _breathT = -1f, _nextBreath = 5f, _breathAcc, _flash, _nextFlash = 2.5f;
        /// <summary>
        /// Progress of the axe glint from 0 to 1, or -1 when idle.
        /// </summary>
        private float _glint = -1f, _nextGlint = 3f;
        /// <summary>
        /// Eruption level, set to 1 at each eruption and decaying back to 0.
        /// </summary>
        private float _erupt, _nextErupt = 6f;
        private float _logoGlint = -1f, _nextLogoGlint = 1.5f; private int _logoGlintAt;
        /// <summary>
        /// Seconds accumulated by Step since construction.
        /// </summary>
        public float Time { get { return _time; } }
        private float _time;

        public Ambience(Size art, SizeF canvas, float pixel, Image[] bolts, Image smoke)
        {
            _art = art; _pixel = pixel; _bolts = bolts; _smoke = smoke;
            _smokeTiles = new Bitmap[SmokeLayers.Length];
            // Cover scaling: the larger ratio fills the canvas and crops the other axis. For
            // example, art 1000×500 on a 800×600 canvas gives ratios 0.8 and 1.2, so _s = 1.2, the
            // width becomes 1200 and _ox = -200.
            _s = Math.Max(canvas.Width / art.Width, canvas.Height / art.Height);
            _ox = (canvas.Width - art.Width * _s) / 2f;
            _oy = (canvas.Height - art.Height * _s) / 2f;
            // Pre-seeds the embers at random ages and lifts each by VY·Age, so the first frame
            // already shows them spread along their rise instead of all at their sources.
            for (int i = 0; i < Embers; i++) { var m = NewEmber(); m.Age = (float)_rng.NextDouble() * m.Life; m.Y += m.VY * m.Age; _motes.Add(m); }
        }

        /// <summary>
        /// Releases the cached smoke tiles, the brush and the bolt tint. The art handed in stays
        /// the caller's.
        /// </summary>
        public void Dispose()
        {
            foreach (var tile in _smokeTiles) if (tile != null) tile.Dispose();
            _brush.Dispose();
            _boltTint.Dispose();
        }

        /// <summary>
        /// Art pixels to canvas units, applying the cover scale and centring offset.
        /// </summary>
        private PointF Map(PointF p) { return new PointF(_ox + p.X * _s, _oy + p.Y * _s); }

        // Brings the next lightning strike forward to the current frame.
        public void Strike() { _nextFlash = _time; }
        /// <summary>
        /// Advances the clock by dt seconds, fires any events that are due, tops up the particle
        /// counts, then moves and ages every mote.
        /// </summary>
        public void Step(float dt)
        {
            _time += dt;
            // At 3.5 per second a full flash fades out in about 0.29 s.
            _flash = Math.Max(0f, _flash - dt * 3.5f);
            if (_time >= _nextFlash)
            {
                // There is a 30% chance of a follow-up strike 0.18 s later, which gives a double
                // strike; otherwise the next strike comes 3.5–8.5 s later.
                _flash = 1f; _nextFlash = _time + (_rng.NextDouble() < 0.3 ? 0.18f : 3.5f + (float)_rng.NextDouble() * 5f);
                for (int i = 0; i < 10; i++) _motes.Add(NewSpark());
                // With no bolt images this yields index 0, and DrawBolt returns before using it.
                _bolt = _rng.Next(_bolts == null ? 1 : Math.Max(1, _bolts.Length));
                PointF spot = BoltSpots[_rng.Next(BoltSpots.Length)];
                // Shifts the strike up to 25 art pixels either side of the chosen spot.
                _boltAt = new PointF(spot.X - 25f + (float)_rng.NextDouble() * 50f, spot.Y);
            }
            // A breath emits fire for its first 1.2 s, then lets the fire die out until 2.2 s and
            // goes idle again. Each breath start schedules the next one 18–26 s later; the first
            // is due at 5 s.
            if (_breathT >= 0f)
            {
                _breathT += dt;
                if (_breathT < BreathTime)
                {
                    _breathAcc += dt * BreathRate;
                    // The accumulator keeps the rate steady at any frame rate. At dt = 1/60 it
                    // gains 1.25 per step, so three steps in a row emit one mote and every fourth
                    // emits two.
                    while (_breathAcc >= 1f) { _motes.Add(NewFire()); _breathAcc -= 1f; }
                }
                else if (_breathT > 2.2f) _breathT = -1f;
            }
            else if (_time >= _nextBreath) { _breathT = 0f; _breathAcc = 0f; _nextBreath = _time + 18f + (float)_rng.NextDouble() * 8f; }
            // The glint runs for 0.7 s. The next one is scheduled 4–8 s after this one starts.
            if (_glint >= 0f) _glint = _glint + dt / 0.7f > 1f ? -1f : _glint + dt / 0.7f;
            else if (_time >= _nextGlint) { _glint = 0f; _nextGlint = _time + 4f + (float)_rng.NextDouble() * 4f; }
            // A logo glint lasts 0.6 s, and the next starts 2.5–5 s after it began.
            if (_logoGlint >= 0f) _logoGlint = _logoGlint + dt / 0.6f > 1f ? -1f : _logoGlint + dt / 0.6f;
            else if (_time >= _nextLogoGlint)
            {
                // Adding 1 to n−1 steps always changes the index. For example, with n = 10 at
                // index 3 and a roll of 8, (3+1+8) % 10 = 2.
                _logoGlint = 0f; _logoGlintAt = (_logoGlintAt + 1 + _rng.Next(LogoGold.Length - 1)) % LogoGold.Length;
                _nextLogoGlint = _time + 2.5f + (float)_rng.NextDouble() * 2.5f;
            }
            // An eruption fades over about 1.1 s. Eruptions recur every 7–14 s, the first at 6 s,
            // and each emits 26 burst motes.
            _erupt = Math.Max(0f, _erupt - dt * 0.9f);
            if (_time >= _nextErupt)
            {
                _erupt = 1f; _nextErupt = _time + 7f + (float)_rng.NextDouble() * 7f;
                for (int i = 0; i < 26; i++) _motes.Add(NewBurst());
            }
            // Embers are counted as motes with none of the three flags set.
            int ember = 0, sparks = 0;
            foreach (var q in _motes)
                if (q.Spark) sparks++; else if (!q.Burst && !q.Fire) ember++;
            // Adds at most two embers per step, so a drained population refills gradually.
            for (int i = 0; i < 2 && ember < Embers; i++, ember++) _motes.Add(NewEmber());
            if (sparks < Sparks && _rng.NextDouble() < 0.5) _motes.Add(NewSpark());
            // The loop runs backwards so that RemoveAt never shifts a mote that has not been
            // visited yet.
            for (int i = _motes.Count - 1; i >= 0; i--)
            {
                var m = _motes[i];
                m.Age += dt;
                if (m.Age >= m.Life) { _motes.RemoveAt(i); continue; }
                // Only embers sway, by up to ±15 px/s sideways, with a period of 2π/2.2 ≈ 2.9 s
                // and a random phase per ember.
                float sway = m.Spark || m.Burst || m.Fire ? 0f : (float)Math.Sin(m.Phase + m.Age * 2.2f) * 15f;
                m.X += (m.VX + sway) * dt;
                m.Y += m.VY * dt;
                // Fire slows by a drag factor (about 0.982 at dt = 1/60), clamped at 0 so a huge
                // dt stops it rather than reversing it, and gains a 30 px/s² upward pull. Bursts
                // fall under 140 px/s² since y grows downward, embers slowly speed up upward, and
                // sparks keep a constant velocity.
                if (m.Fire) { float drag = Math.Max(0f, 1f - 1.1f * dt); m.VX *= drag; m.VY = m.VY * drag - 30f * dt; }
                else if (m.Burst) m.VY += 140f * dt;
                else if (!m.Spark) m.VY -= 7f * dt;
                // Writes the changed copy back into the list.
                _motes[i] = m;
            }
        }

        private Mote NewEmber()
        {
            double pick = _rng.NextDouble(); float[] src = EmberSources[EmberSources.Length - 1];
            // Weighted pick. For pick = 0.6, the first source fails (0.6 ≥ 0.5) and leaves 0.1,
            // which is below 0.25, so the second area is chosen. The last source is the fallback
            // if rounding lets the loop run out.
            foreach (float[] s in EmberSources) { if (pick < s[4]) { src = s; break; } pick -= s[4]; }
            return new Mote
            {
                X = src[0] + (float)_rng.NextDouble() * src[2], Y = src[1] + (float)_rng.NextDouble() * src[3],
                VX = -10f + (float)_rng.NextDouble() * 20f, VY = -(30f + (float)_rng.NextDouble() * 70f),
                Life = 2.5f + (float)_rng.NextDouble() * 3.5f, Size = 2.7f + (float)_rng.NextDouble() * 4.4f,
                Phase = (float)_rng.NextDouble() * 6.28f
            };
        }
        // Fire breath from the maw: a forward cone rather than a ring.
        private Mote NewFire()
        {
            // Angles span π−0.17 to π+0.32, so cos is near −1 and motes head left. Angles above π
            // give negative sin, which lifts the plume slightly. Size stays 0 because Draw sizes
            // fire from its age.
            double a = Math.PI - 0.17 + _rng.NextDouble() * 0.49; float speed = 460f + (float)_rng.NextDouble() * 220f;
            return new Mote
            {
                Fire = true, X = Maw.X - 8f + (float)_rng.NextDouble() * 16f, Y = Maw.Y - 6f + (float)_rng.NextDouble() * 14f,
                VX = (float)Math.Cos(a) * speed, VY = (float)Math.Sin(a) * speed, Life = 0.6f + (float)_rng.NextDouble() * 0.45f
            };
        }
        /// <summary>
        /// Crater burst: thrown upward at 170–300 px/s, then pulled down by gravity in Step.
        /// </summary>
        private Mote NewBurst()
        {
            return new Mote
            {
                Burst = true, X = Crater.X - 20f + (float)_rng.NextDouble() * 40f, Y = Crater.Y - 8f + (float)_rng.NextDouble() * 12f,
                VX = -45f + (float)_rng.NextDouble() * 90f, VY = -(170f + (float)_rng.NextDouble() * 130f),
                Life = 1.2f + (float)_rng.NextDouble() * 1.4f, Size = 3f + (float)_rng.NextDouble() * 5f
            };
        }
        /// <summary>
        /// Starts on a ring 10–34 px from the orb and flies straight outward at 25–75 px/s, living
        /// 0.4–1.1 s.
        /// </summary>
        private Mote NewSpark()
        {
            double ang = _rng.NextDouble() * Math.PI * 2; float rad = 10f + (float)_rng.NextDouble() * 24f, speed = 25f + (float)_rng.NextDouble() * 50f;
            return new Mote
            {
                Spark = true, X = Orb.X + (float)Math.Cos(ang) * rad, Y = Orb.Y + (float)Math.Sin(ang) * rad,
                VX = (float)Math.Cos(ang) * speed, VY = (float)Math.Sin(ang) * speed,
                Life = 0.4f + (float)_rng.NextDouble() * 0.7f, Size = 1.7f + (float)_rng.NextDouble() * 2f
            };
        }

        /// <summary>
        /// Paints in order, with later calls on top: smoke, ambient glows, the logo warmth and rim,
        /// the orb and lightning, then the motes.
        /// </summary>
        public void Draw(Graphics g)
        {
            float t = _time;
            // Each oscillator stays within 0..1, so it can scale an alpha directly.
            float orb = 0.5f + 0.5f * (float)Math.Sin(t * 2.0), energy = 0.5f + 0.5f * (float)Math.Sin(t * 1.25 + 1.0);
            // Both sums stay within 0..1: burn is 0.5 ± 0.25 ± 0.25 and lamp is 0.5 ± 0.3 ± 0.2.
            float burn = 0.5f + 0.25f * (float)Math.Sin(t * 7.3) + 0.25f * (float)Math.Sin(t * 11.9 + 2.1);
            float lamp = 0.5f + 0.3f * (float)Math.Sin(t * 1.7) + 0.2f * (float)Math.Sin(t * 4.3 + 0.7);
            DrawSmoke(g, t);
            Glow(g, LavaRight, 230f, Color.FromArgb((int)(18f + 26f * lamp), 255, 120, 30));
            Glow(g, LavaLeft, 150f, Color.FromArgb((int)(16f + 22f * lamp), 255, 110, 30));
            for (int i = 0; i < Streams.Length; i++)
            {
                float s = 0.5f + 0.5f * (float)Math.Sin(t * (1.6 + 0.37 * i) + i * 1.9);
                Glow(g, Streams[i], 26f + 6f * s, Color.FromArgb((int)(28f + 52f * s + 60f * _erupt), 255, 120, 30));
            }
            // The alpha peaks at 60 + 70 + 110 = 240 during an eruption.
            Glow(g, Crater, 70f + 10f * burn + 45f * _erupt, Color.FromArgb(Math.Min(255, (int)(60f + 70f * burn + 110f * _erupt)), 255, 130, 40));
            for (int i = 0; i < Windows.Length; i++)
            {
                // s ranges from 0.2 to 1.0, giving an alpha of 88–160 and a radius of 0.94–1.1
                // times the window radius.
                float s = 0.6f + 0.25f * (float)Math.Sin(t * (5.1 + i * 0.73) + i * 2.3) + 0.15f * (float)Math.Sin(t * (13.7 + i * 1.1) + i);
                var w = Windows[i];
                Glow(g, new PointF(w[0], w[1]), w[2] * (0.9f + 0.2f * s), Color.FromArgb((int)(70f + 90f * s), 255, 150, 50));
            }
            // Ramps up over the first 0.15 s of a breath and holds at 1. It falls from 1.2 s to 0
            // at 1.6 s. For example, at 0.075 s it is 0.5.
            float breathAir = _breathT < 0f ? 0f : Math.Max(0f, Math.Min(1f, Math.Min(_breathT / 0.15f, (1.6f - _breathT) / 0.4f)));
            Glow(g, Maw, 95f + 25f * energy + 60f * breathAir, Color.FromArgb(Math.Min(255, (int)(55f + 75f * energy + 120f * breathAir)), 255, 110, 30));
            Glow(g, BreathWash, 420f, Color.FromArgb((int)(70f * breathAir), 255, 120, 40));
            Glow(g, Eye, 16f + 4f * orb, Color.FromArgb((int)(40f + 60f * orb), 120, 255, 120));
            Glow(g, KnightWarm, 140f, Color.FromArgb((int)(62f + 36f * burn), 255, 140, 60));
            Glow(g, KnightRim, 56f + 12f * _flash, Color.FromArgb(Math.Min(255, (int)(75f + 50f * orb + 120f * _flash)), 150, 195, 255));
            // The axe glint slides 22 px right and 60 px down as it runs, and sin(πk) makes it
            // brightest halfway.
            if (_glint >= 0f) Glint(g, new PointF(Axe.X - 8f + 22f * _glint, Axe.Y - 30f + 60f * _glint), (float)Math.Sin(_glint * Math.PI));
            if (_logoGlint >= 0f) Glint(g, LogoGold[_logoGlintAt], 0.8f * (float)Math.Sin(_logoGlint * Math.PI));
            for (int i = 0; i < Flasks.Length; i++)
            {
                float s = 0.5f + 0.5f * (float)Math.Sin(t * (2.2 + 0.4 * i) + i * 1.7);
                Glow(g, Flasks[i], 22f + 4f * s, Color.FromArgb((int)(50f + 70f * s), 170, 90, 255));
                Glow(g, Flasks[i], 9f, Color.FromArgb((int)(90f + 90f * s), 210, 150, 255));
            }
            // A warm glow over the logo that rises and fades in the first moments.
            float logoWarmth = Math.Max(0f, 1f - Math.Abs(t - 0.6f) / 0.6f);
            // Triangle envelope: 0 at start, alpha 150 at 0.6 s, and 0 again from 1.2 s on.
            Glow(g, LogoCentre, 340f, Color.FromArgb((int)(150f * logoWarmth), 255, 220, 150));
            DrawRim(g, t);
            // During a flash the raw alpha can reach 300, so it is clamped to 255.
            Glow(g, Orb, 58f + 18f * orb + 70f * _flash, Color.FromArgb(Math.Min(255, (int)(80f + 70f * orb + 150f * _flash)), 140, 185, 255));
            // DrawBolt uses its own stricter 0.02 cutoff, so the glows can outlast the bolt image
            // by a moment.
            if (_flash > 0.01f)
            {
                Glow(g, BoltLeft, 170f, Color.FromArgb((int)(110f * _flash), 120, 170, 255));
                Glow(g, BoltRight, 170f, Color.FromArgb((int)(110f * _flash), 120, 170, 255));
                Glow(g, Sky, 700f, Color.FromArgb((int)(55f * _flash), 170, 195, 255));
                DrawBolt(g, t);
            }
            foreach (var m in _motes)
            {
                // Fades in over the first 15% of life, then out linearly. Both u = 0.075 and u =
                // 0.575 give env = 0.5.
                float u = m.Age / m.Life, env = u < 0.15f ? u / 0.15f : 1f - (u - 0.15f) / 0.85f;
                int a = Math.Max(0, Math.Min(255, (int)(255f * env)));
                PointF p = Map(new PointF(m.X, m.Y));
                // sp is in canvas units. Glow maps its own centre, which is why fire passes
                // unmapped art coordinates.
                float sp = m.Size * _s;
                if (m.Fire)
                {
                    // The radius grows from 14 to 84 art px over the mote's life, while the alpha
                    // falls as (1−u)^0.9 and the colour shifts from yellow toward deep red.
                    float fs = (28f + 140f * u) / 2f; // a plume, not a ring
                    Glow(g, new PointF(m.X, m.Y), fs, Color.FromArgb(Math.Max(0, Math.Min(255, (int)(250.0 * Math.Pow(1f - u, 0.9)))), 255, Math.Max(0, (int)(225f - 175f * u)), Math.Max(0, (int)(110f - 100f * u))));
                    continue;
                }
                if (m.Spark) _brush.Color = Color.FromArgb(a, 200, 228, 255);
                else
                {
                    _brush.Color = Color.FromArgb(a, 255, (int)(175f - 115f * u), (int)(70f - 50f * u));
                    // Embers larger than 2 canvas units get a halo of three times their diameter
                    // at a quarter of their alpha; FromArgb(alpha, colour) keeps the RGB.
                    if (sp > 2f)
                    {
                        Color core = _brush.Color;
                        _brush.Color = Color.FromArgb(a / 4, core);
                        g.FillEllipse(_brush, p.X - sp * 1.5f, p.Y - sp * 1.5f, sp * 3f, sp * 3f);
                        _brush.Color = core;
                    }
                }
                g.FillEllipse(_brush, p.X - sp / 2f, p.Y - sp / 2f, sp, sp);
            }
        }

        // The bolt image, tinted cold blue and fading with the flash;
        // it flickers while the flash is still strong.
        private void DrawBolt(Graphics g, float t)
        {
            // Draws nothing once the flash drops to 0.02 or when no bolt images were supplied.
            if (_bolts == null || _bolts.Length == 0 || _flash <= 0.02f) return;
            Image bolt = _bolts[_bolt % _bolts.Length];
            // While the flash is above 0.75 (about the first 0.07 s after a strike), the alpha
            // alternates between 0.55 and 1 every 25 ms of clock time, giving a strobe.
            float fade = _flash > 0.75f && (int)(t * 40f) % 2 == 0 ? 0.55f : 1f;
            // The 0.6 power keeps the bolt visible longer than the flash itself. For example, a
            // flash of 0.5 gives a visibility of about 0.66.
            float visibility = (float)Math.Pow(_flash, 0.6) * fade;
            _boltColour.Matrix33 = visibility;
            _boltTint.SetColorMatrix(_boltColour);
            // Converts the stored top-centre point to the image's top-left corner.
            PointF p = Map(new PointF(_boltAt.X - BoltW / 2f, _boltAt.Y));
            var rect = new Rectangle((int)p.X, (int)p.Y, (int)(BoltW * _s + 0.5f), (int)(BoltH * _s + 0.5f));
            g.DrawImage(bolt, rect, 0, 0, bolt.Width, bolt.Height, GraphicsUnit.Pixel, _boltTint);
        }

        // Two smoke layers drift sideways, each tile repeated across the art
        // at its own speed, size and opacity.
        private void DrawSmoke(Graphics g, float t)
        {
            // Draws nothing when no smoke image was supplied.
            if (_smoke == null) return;
            GraphicsState state = g.Save();
            // With the transform reset, drawing happens in device pixels. The prebuilt tile is
            // already at device size, so it is copied without resampling.
            g.ResetTransform(); g.InterpolationMode = InterpolationMode.NearestNeighbor; g.PixelOffsetMode = PixelOffsetMode.None;
            for (int i = 0; i < SmokeLayers.Length; i++)
            {
                float[] layer = SmokeLayers[i];
                if (_smokeTiles[i] == null) _smokeTiles[i] = SmokeTile(layer);
                Bitmap tile = _smokeTiles[i];
                // Scroll offset within one tile. With speed 7, width 900 and t = 200, first = 1400
                // % 900 = 500, so the row starts at x = −500.
                float first = t * layer[3] % layer[0];
                // Draws ceil(width ratio) + 1 tiles, so the row still covers the whole art width
                // after shifting left by up to one tile.
                for (int k = 0; k <= (int)Math.Ceiling(_art.Width / layer[0]); k++)
                {
                    PointF p = Map(new PointF(k * layer[0] - first, layer[2]));
                    // Scales the canvas position by _pixel to get device pixels, because the
                    // transform has been reset.
                    g.DrawImageUnscaled(tile, (int)(p.X * _pixel), (int)(p.Y * _pixel));
                }
            }
            // Restores the transform and modes for the glows drawn after the smoke.
            g.Restore(state);
        }
        // One tile per layer, scaled and tinted once, so each frame only blits it.
        private Bitmap SmokeTile(float[] layer)
        {
            // The tile size is in device pixels, at least 1×1.
            int w = Math.Max(1, (int)Math.Ceiling(layer[0] * _s * _pixel)), h = Math.Max(1, (int)Math.Ceiling(layer[1] * _s * _pixel));
            var tile = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            using (Graphics tg = Graphics.FromImage(tile))
            using (var mark = new ImageAttributes())
            {
                // Bakes in the layer's alpha (78 gives about 0.31) and scales the RGB down,
                // keeping red highest.
                mark.SetColorMatrix(new ColorMatrix { Matrix00 = 0.36078432f, Matrix11 = 0.30588236f, Matrix22 = 0.27450982f, Matrix33 = layer[4] / 255f });
                tg.InterpolationMode = InterpolationMode.HighQualityBilinear;
                // Stretches the whole smoke image into the tile once, with bilinear filtering.
                tg.DrawImage(_smoke, new Rectangle(0, 0, w, h), 0, 0, _smoke.Width, _smoke.Height, GraphicsUnit.Pixel, mark);
            }
            return tile;
        }
        // Two golden sparks run along the logo's border in opposite directions,
        // each with a fading trail, and meet in a flash at the far side.
        private void DrawRim(Graphics g, float t)
        {
            // Phase within the 8 s cycle. Before RimStart it is forced to RimCycle, which matches
            // neither branch, so nothing is drawn.
            float p = t >= RimStart ? (t - RimStart) % RimCycle : RimCycle;
            if (p < RimRun)
            {
                // Eases out from 0 to 0.5 of the loop. At p = 0.55, sin(π/8) ≈ 0.383 gives a sweep
                // of about 0.191.
                float sweep = 0.5f * (float)Math.Sin(p / RimRun * Math.PI / 2.0);
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    // The trail is drawn from its tail forward, so the brightest, largest glow at
                    // the head lands on top. Each step is 0.008 of the loop behind the head, with
                    // a radius of 8.3–20.
                    for (int j = 13; j >= 0; j--)
                    {
                        float fade = (float)Math.Pow(1f - j / 14f, 1.3);
                        // A negative u wraps to 1−u in OnRim, so the two signs travel the loop in
                        // opposite directions from point 0 and meet at 0.5.
                        PointF v = OnRim(sign * (sweep - j * 0.008f));
                        Glow(g, v, 20f - j * 0.9f, Color.FromArgb((int)(220f * fade), 255, 236, 180));
                    }
                    Glint(g, OnRim(sign * sweep), 0.9f);
                }
            }
            else if (p < RimRun + RimFlash)
            {
                // k falls from 1 to 0 over the flash, so the apex glow fades while its radius
                // grows from 40 to 75.
                float k = 1f - (p - RimRun) / RimFlash;
                PointF apex = OnRim(0.5f);
                Glow(g, apex, 40f + 35f * (1f - k), Color.FromArgb((int)(230f * k), 255, 230, 160));
                Glint(g, apex, k);
            }
        }

        /// <summary>
        /// Interpolates along the closed loop by index, with each segment taking an equal share of
        /// u, so the speed along the border follows the segment lengths.
        /// </summary>
        private static PointF OnRim(float u)
        {
            u -= (float)Math.Floor(u);
            // The modulo catches float rounding that can make u·N reach N.
            float f = u * LogoRim.Length; int i = (int)f % LogoRim.Length;
            PointF a = LogoRim[i], b = LogoRim[(i + 1) % LogoRim.Length]; float r = f - (int)f;
            return new PointF(a.X + (b.X - a.X) * r, a.Y + (b.Y - a.Y) * r);
        }

        private void Glow(Graphics g, PointF center, float radius, Color color)
        {
            // A fully transparent glow is skipped.
            if (color.A == 0) return;
            PointF c = Map(center); float r = radius * _s;
            using (var path = new GraphicsPath())
            {
                path.AddEllipse(c.X - r, c.Y - r, r * 2f, r * 2f);
                // Creates and disposes a new path and brush on each call; the brush fades from the
                // given colour at the centre to the same colour at zero alpha at the edge.
                using (var brush = new PathGradientBrush(path)) { brush.CenterColor = color; brush.SurroundColors = new[] { Color.FromArgb(0, color) }; brush.Blend = Falloff; g.FillPath(brush, path); }
            }
        }

        // A four-point sparkle at k in 0..1.
        private void Glint(Graphics g, PointF at, float k)
        {
            // A soft glow of radius 4–20 art px, overlaid with a cross whose arms reach 10–22 art
            // px and whose pen width is never below 1.
            Glow(g, at, 16f * k + 4f, Color.FromArgb((int)(150f * k), 255, 250, 235));
            PointF p = Map(at); float len = (10f + 12f * k) * _s;
            using (var pen = new Pen(Color.FromArgb((int)(220f * k), 255, 255, 245), Math.Max(1f, 1.4f * _s)))
            {
                g.DrawLine(pen, p.X - len, p.Y, p.X + len, p.Y); g.DrawLine(pen, p.X, p.Y - len, p.X, p.Y + len);
            }
        }
    }
}

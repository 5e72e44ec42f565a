/*
 * builds three short mono sound clips in code the first time they are needed, keeps them in static
 * fields and plays them through AudioManager.PlaySound with a volume and a small random pitch
 * spread. Opened picks one of two opening clips by colour, while Player and Thing share one
 * passing clip at different volume and pitch. MakeOpen and MakeThrough fill a float buffer one
 * sample at a time, and Clip limits its peak and turns it into an AudioClip
 */
using System;
using System.IO;
using UnityEngine;

namespace PortalGun {

    internal static class PortalSound {
        /// <summary>
        /// sample rate shared by the buffer lengths, the phase steps and AudioClip.Create, so the
        /// clips play at the pitches computed here
        /// </summary>
        private const int Rate = 44100;
        private static AudioClip openBlue;
        private static AudioClip openYellow;
        private static AudioClip through;

        // played at the player's camera when there is one
        internal static void Opened(int colour, Vector3 at) {
            ENT_Player p = ENT_Player.playerObject;
            if (p != null && p.cam != null) at = p.cam.transform.position;
            // both opening clips are made together, so checking one of them is enough
            if (openBlue == null) {
                openBlue = MakeOpen("portal_open_blue", 196f);
                openYellow = MakeOpen("portal_open_yellow", 294f);
            }
            // colour 0 gives the lower 196 Hz clip and any other value the 294 Hz one
            AudioManager.PlaySound(colour == 0 ? openBlue : openYellow, at, 0.9f, UnityEngine.Random.Range(0.97f, 1.03f));
        }

        internal static void Player(Vector3 at) {
            if (through == null) through = MakeThrough();
            AudioManager.PlaySound(through, at, 0.45f, UnityEngine.Random.Range(0.94f, 1.06f));
        }

        internal static void Thing(Vector3 at) {
            if (through == null) through = MakeThrough();
            // quieter and pitched higher than the player's version of the same clip
            AudioManager.PlaySound(through, at, 0.25f, UnityEngine.Random.Range(1.1f, 1.25f), 1f);
        }

        private static AudioClip MakeOpen(string name, float baseHz) {
            const float dur = 0.7f;
            // 44100 * 0.7 gives 30870 samples
            int n = (int)(Rate * dur);
            float[] d = new float[n];
            // fixed seed, so the noise part comes out the same each time the clip is built
            System.Random rnd = new System.Random(7);
            double pa = 0, pb = 0, pc = 0;
            for (int i = 0; i < n; i++) {
                float t = i / (float)Rate, u = t / dur;
                // pitch glides up one octave: u * 2.2 reaches 1 at u of about 0.45 (about 0.32 s),
                // so 196 Hz rises to 392 Hz, and the sine adds a 1.2% wobble of about 9 Hz
                float f = baseHz * Mathf.Pow(2f, Mathf.SmoothStep(0f, 1f, Mathf.Min(u * 2.2f, 1f))) * (1f + 0.012f * Mathf.Sin(56.548668f * t));
                // phases are summed step by step rather than taken as f * t, so the changing
                // frequency gives no jumps in the wave
                pa += 2 * Math.PI * f / Rate;
                pb += 2 * Math.PI * f * 2.01 / Rate;
                pc += 2 * Math.PI * f * 3.98 / Rate;
                // 15 ms linear fade in, then a decay down to e^-4.2, about 1.5%, at the end
                float env = Mathf.Min(t / 0.015f, 1f) * Mathf.Exp(-u * 4.2f);
                float flick = 0.75f + 0.25f * Mathf.Sin(138.23009f * t);
                float tone = (float)(Math.Sin(pa) + 0.35 * Math.Sin(pb) + 0.12 * Math.Sin(pc));
                // a faint noise burst that dies away faster than the tone
                float breath = (float)(rnd.NextDouble() * 2 - 1) * 0.05f * Mathf.Exp(-u * 9f);
                d[i] = (tone * flick * 0.45f + breath) * env * 1.15f;
            }
            return Clip(name, d);
        }

        private static AudioClip MakeThrough() {
            const float dur = 0.5f;
            // 44100 * 0.5 gives 22050 samples
            int n = (int)(Rate * dur);
            float[] d = new float[n];
            System.Random rnd = new System.Random(11);
            float l1 = 0, l2 = 0, l3 = 0;
            double pa = 0, pb = 0;
            for (int i = 0; i < n; i++) {
                float u = i / (float)(Rate) / dur;
                // raised cosine, zero at both ends and 1 in the middle, so the clip starts and
                // stops without clicks
                float w = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * u);
                float f = Mathf.Lerp(196f, 262f, Mathf.SmoothStep(0f, 1f, u));
                pa += 2 * Math.PI * f / Rate;
                // the second oscillator is 0.6% sharp, so the two beat slowly against each other
                pb += 2 * Math.PI * f * 1.006 / Rate;
                float tone = (float)(Math.Sin(pa) + Math.Sin(pb)) * 0.5f;
                // one-pole low-pass coefficient for about 500 Hz; three stages in a row turn the
                // white noise into a soft rush
                float a = 1 - Mathf.Exp(-2f * Mathf.PI * 500f / Rate);
                float noise = (float)(rnd.NextDouble() * 2 - 1);
                l1 += a * (noise - l1);
                l2 += a * (l1 - l2);
                l3 += a * (l2 - l3);
                d[i] = (tone * 0.55f + l3 * 0.6f) * w;
            }
            return Clip("portal_through", d);
        }

        private static AudioClip Clip(string name, float[] data) {
            float peak = 0f;
            foreach (float v in data) peak = Mathf.Max(peak, Mathf.Abs(v));
            // scales down only when the peak is above 0.95, e.g. a peak of 1.9 halves every
            // sample; quieter or all-silent buffers are left as they are
            if (peak > 0.95f) for (int i = 0; i < data.Length; i++) data[i] *= 0.95f / peak;
            // one channel, not streamed
            AudioClip c = AudioClip.Create(name, data.Length, 1, Rate, false);
            c.SetData(data, 0);
            return c;
        }
    }
}

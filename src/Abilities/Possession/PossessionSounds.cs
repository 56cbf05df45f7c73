/*
 * Builds every sound for the possession and dark magic abilities. Each clip is synthesized from
 * its own per-sample formula, then replaced by a WAV file wherever one loads. Load runs once,
 * guarded by a static flag, and the public entry points that use clips call it first. Warmup lets
 * callers pay that cost early. One-shot effects go through ModAudio.Play, while loops get their
 * own short-lived GameObject whose AudioSource the caller keeps and adjusts with SetVolume. Some
 * effects also trigger named game sounds, and several are throttled by timestamps on unscaled
 * time.
 */
using System;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Abilities.Possession
{
    // Bedensiz ruh ve kara buyu yeteneginin sesleri.
    internal static class PossessionSounds
    {
        /// <summary>
        /// Clip cache filled by Load; entries stay null until the first call that loads.
        /// </summary>
        private static AudioClip drone, collapse, ghostOut, select, jumpIn, strain, back, dizzy;
        private static AudioClip phaseUp, fireCast, fireBoom, crackle, thornsGrow, impale, cloneSpawn, cloneVanish;
        private static AudioClip orbHum, orbBlast, thornPulse, cloneReturn, recharge;
        /// <summary>
        /// Set at the very start of Load, so every later call returns immediately.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// Unscaled-time stamps of the last accepted call, used for throttling; both start at 0.
        /// </summary>
        private static float lastWhisper;
        private static float lastSelect;
        /// <summary>
        /// Three whisper variants, one picked at random per Whisper call.
        /// </summary>
        private static AudioClip[] whispers;

        /// <summary>
        /// Renders a formula into a mono clip: f gets time in seconds, the fraction of the clip
        /// elapsed, and one noise sample.
        /// </summary>
        private static AudioClip Synth(string name, float len, int seed, Wave f)
        {
            // A fixed seed makes the noise, and so each synthesized clip, identical on every run.
            System.Random rnd = new System.Random(seed);
            // Sample count at 44100 per second, e.g. len 0.2 gives 8820 samples.
            int n = (int)(44100f * len);
            float[] s = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // Noise is uniform in [-1, 1) and k = t/len rises from 0 toward 1; clamping keeps
                // summed layers inside the valid sample range.
                s[i] = Mathf.Clamp(f(t, t / len, (float)rnd.NextDouble() * 2f - 1f), -1f, 1f);
            }
            return ModAudio.FromSamples(name, s);
        }

        /// <summary>
        /// Returns the loaded file's clip, or the fallback when the load call yields null.
        /// </summary>
        private static AudioClip Or(string file, AudioClip fallback)
        {
            return ModAudio.LoadWavIfExists(file) ?? fallback; // wav yoksa synth kalir
        }
        private static void Load()
        {
            // The flag is set before synthesis begins.
            if (loaded) return; loaded = true;
            float Tau = 6.2831855f;

            // ANA DRON: magnetizm + seytan vuruslari.
            Low l1 = new Low();
            // Each Low is captured by one formula only, and Synth evaluates samples in order, so
            // its state acts as a running filter across that clip.
            drone = Synth("Possession_Drone", 2f, 101, (t, k, n) =>
            {
                // Every sine in this loop completes whole cycles in 2 s (55 Hz gives 110, 55.5 Hz
                // gives 111), so the tonal part lines up when looped; the two bass tones beat once
                // per 2 s.
                float bass = Mathf.Sin(Tau * 55f * t) * 0.35f + Mathf.Sin(Tau * 55.5f * t) * 0.25f;
                float magnet = (Mathf.Sin(Tau * 165f * t) + Mathf.Sin(Tau * 165.5f * t) * 0.8f + Mathf.Sin(Tau * 247.5f * t) * 0.5f) * 0.12f;
                // Gain swings between 0.5 and 1.0 once per second.
                float pulse = 0.75f + 0.25f * Mathf.Sin(Tau * 1f * t);
                // Heavy smoothing (a = 0.05) turns the noise into a low rumble.
                float devil = l1.Run(n, 0.05f) * 0.6f;
                return (bass + magnet * pulse + devil * 0.4f) * 0.8f;
            });

            // FISILTI: gercek konusma degil. Suzulmus nefes sesine hece pencereleri eklendi.
            whispers = new AudioClip[3];
            for (int v = 0; v < whispers.Length; v++)
            {
                // Declared inside the loop so each variant gets its own filter state.
                Low w = new Low(), topCut = new Low();
                // Gives 7, 9 and 11 for the three variants.
                float syll = 7f + v * 2f;
                whispers[v] = Synth("Possession_Whisper" + v, 1.0f, 110 + v, (t, k, n) =>
                {
                    // Noise minus its smoothed copy keeps the high part; the second filter then
                    // trims the top, leaving a band.
                    float hiss = n - w.Run(n, 0.35f);
                    float band = topCut.Run(hiss, 0.5f);
                    // |sin(pi*syll*t)| cubed gives syll short bumps per second (7 for variant 0),
                    // and sin(pi*k) fades the second in and out.
                    float win = Mathf.Pow(Mathf.Abs(Mathf.Sin(Tau * syll * 0.5f * t)), 3f) * Mathf.Sin(Mathf.PI * k);
                    return band * win * 1.8f;
                });
            }

            // COKUS: vucut dusunce.
            Low l2 = new Low();
            collapse = Synth("Possession_Collapse", 0.5f, 120, (t, k, n) =>
            {
                // Pitch falls from 70 to 30 Hz across the clip under a fast decay.
                float body = Mathf.Sin(Tau * (70f - 40f * k) * t) * Mathf.Exp(-t * 9f);
                float breath = l2.Run(n, 0.08f) * Mathf.Exp(-t * 14f);
                return (body + breath) * 0.9f;
            });

            // CIKIS: ruh bedeninden siyrilirken yukselen ses + nefes.
            Low l3 = new Low();
            ghostOut = Synth("Possession_GhostOut", 1.2f, 121, (t, k, n) =>
            {
                // Pitch rises from 220 to 600 Hz along k squared with a 6 Hz vibrato, while the
                // breath filter opens as k grows.
                float freq = 220f + 380f * k * k;
                float voice = Mathf.Sin(Tau * freq * t + Mathf.Sin(Tau * 6f * t) * 2f) * 0.3f;
                float breath = l3.Run(n, 0.1f + 0.3f * k) * 0.7f;
                // The envelope peaks near k = 0.42 and is 0 from k = 1/1.2 on, so the last 0.2 s
                // is silent.
                return (voice + breath) * Mathf.Sin(Mathf.PI * Mathf.Min(1f, k * 1.2f));
            });

            // SECIM: kisa tin.
            select = Synth("Possession_Select", 0.2f, 122, (t, k, n) =>
                (Mathf.Sin(Tau * 880f * t) * 0.5f + Mathf.Sin(Tau * 1320f * t) * 0.3f) * Mathf.Exp(-t * 18f));

            // ATLAMA: bedene dalis. Sert gogus + kulak tiniltisi.
            Low l4 = new Low();
            jumpIn = Synth("Possession_JumpIn", 0.7f, 123, (t, k, n) =>
            {
                // Sweeps from 600 to 120 Hz while fading linearly.
                float thump = Mathf.Sin(Tau * (600f - 480f * k) * t) * 0.3f * (1f - k);
                float breath = l4.Run(n, 0.25f) * Mathf.Sin(Mathf.PI * Mathf.Min(1f, k * 1.4f)) * 0.8f;
                // A 60 Hz ring that starts only after 0.45 s, timed from that point.
                float ear = t > 0.45f ? Mathf.Sin(Tau * 60f * (t - 0.45f)) * Mathf.Exp(-(t - 0.45f) * 10f) : 0f;
                return thump + breath + ear;
            });

            // KACIS ZORLAMASI: bedenin karsisindaki surtunme, yatik salinim.
            strain = Synth("Possession_Strain", 2.0f, 124, (t, k, n) =>
            {
                // The 330 Hz tone wobbles by 3% four times a second.
                float grind = 1f + 0.03f * Mathf.Sin(Tau * 4f * t);
                return (Mathf.Sin(Tau * 330f * grind * t) * 0.25f + Mathf.Sin(Tau * 495.5f * t) * 0.15f + n * 0.05f)
                       * (0.8f + 0.2f * Mathf.Sin(Tau * 2f * t));
            });

            // DONUS: bedene geri cekilme, kayan tin.
            Low l5 = new Low();
            back = Synth("Possession_Return", 0.8f, 125, (t, k, n) =>
            {
                // Falls from 700 to 180 Hz.
                float f = 700f - 520f * k;
                return (Mathf.Sin(Tau * f * t) * 0.25f + l5.Run(n, 0.2f) * 0.6f) * Mathf.Sin(Mathf.PI * k);
            });

            // SERSEMLIK: aralikli, yukselen tiz tinlar.
            dizzy = Synth("Possession_Dizzy", 1.2f, 126, (t, k, n) =>
            {
                // d restarts every 0.3 s, giving four chirps in 1.2 s; e.g. t = 0.45 gives d =
                // 0.15, f = 3100 and the 0.2 tail gain, since d is past 0.12.
                float d = Mathf.Repeat(t, 0.3f);
                float f = 2200f + 1800f * (d / 0.3f);
                return Mathf.Sin(Tau * f * t) * Mathf.Exp(-d * 14f) * (d < 0.12f ? 1f : 0.2f) * 0.35f;
            });

            // ===== SEYTANCA HUNER (Kara Buyu) =====

            // FAZ ACILIMI
            Low l6 = new Low();
            phaseUp = Synth("DarkMagic_Phase", 1.1f, 130, (t, k, n) =>
            {
                float sub = Mathf.Sin(Tau * (90f - 40f * k) * t) * Mathf.Exp(-t * 7f) * 0.7f;
                // det ramps from 1 to 1.5 over the first 0.25 s, so the chord slides up by half,
                // e.g. 392 to 588 Hz.
                float det = 1f + 0.5f * Mathf.Min(1f, t * 4f);
                float chord = (Mathf.Sin(Tau * 392f * det * t) + Mathf.Sin(Tau * 587f * det * t) * 0.7f
                            + Mathf.Sin(Tau * 784f * det * t) * 0.5f) * 0.16f;
                float shim = Mathf.Sin(Tau * 1568f * t) * Mathf.Sin(Tau * 11f * t) * 0.08f;
                // Attack over about 33 ms, then a slow decay.
                float open = Mathf.Min(1f, t * 30f) * Mathf.Exp(-t * 2.6f);
                float hiss = l6.Run(n, 0.3f) * Mathf.Exp(-t * 12f) * 0.4f;
                return sub + (chord + shim) * open + hiss;
            });

            // ATES ATISI
            Low l7 = new Low(), l7b = new Low();
            fireCast = Synth("DarkMagic_FireCast", 0.75f, 131, (t, k, n) =>
            {
                float poof = l7.Run(n, 0.06f) * 2.2f * Mathf.Exp(-t * 3f);
                // High-passed noise whose envelope is 0 from k = 1/1.6 onward.
                float air = (n - l7b.Run(n, 0.5f)) * Mathf.Sin(Mathf.PI * Mathf.Min(1f, k * 1.6f)) * 0.5f;
                float thump = Mathf.Sin(Tau * (75f + 30f * Mathf.Sin(Tau * 7f * t)) * t) * 0.35f * Mathf.Exp(-t * 4f);
                return poof + air + thump;
            });

            // TOPUN PATLAMASI
            Low l8 = new Low();
            fireBoom = Synth("DarkMagic_FireBoom", 0.9f, 132, (t, k, n) =>
            {
                float boom = Mathf.Sin(Tau * (65f - 30f * k) * t) * Mathf.Exp(-t * 6f) * 0.9f;
                float rumble = l8.Run(n, 0.05f) * 2f * Mathf.Exp(-t * 4f);
                // Only noise samples above 0.93, about 3.5% of them, add a click.
                float crack = (n > 0.93f ? 0.7f : 0f) * Mathf.Exp(-t * 3f);
                return boom + rumble + crack;
            });

            // ATES CITIRTISI
            Low l9 = new Low();
            crackle = Synth("DarkMagic_Crackle", 0.6f, 133, (t, k, n) =>
            {
                // Rare noise peaks above 0.9 scale up to at most 0.8, plus a smoothed crackle bed.
                float hot = (n > 0.9f ? (n - 0.9f) * 8f : 0f) + l9.Run(n, 0.08f) * 0.6f;
                return hot * Mathf.Sin(Mathf.PI * k);
            });

            // DIKEN: hizli tik-tak + tin + bas.
            Low l10 = new Low();
            thornsGrow = Synth("DarkMagic_Thorns", 1.0f, 134, (t, k, n) =>
            {
                float scrape = l10.Run(n, 0.15f) * 1.3f * Mathf.Exp(-t * 3.5f);
                // A 6 ms noise burst every 45 ms.
                float tick = (Mathf.Repeat(t, 0.045f) < 0.006f ? n : 0f) * Mathf.Exp(-t * 2f);
                float ting = (Mathf.Sin(Tau * 1244f * t) * 0.12f + Mathf.Sin(Tau * 1865f * t) * 0.08f)
                             * Mathf.Exp(-t * 2.5f) * Mathf.Min(1f, t * 20f);
                float bass = Mathf.Sin(Tau * 55f * t) * Mathf.Exp(-t * 6f) * 0.6f;
                return scrape + tick + ting + bass;
            });

            // KLONLAR
            Low l11 = new Low();
            cloneSpawn = Synth("DarkMagic_Clones", 1.2f, 136, (t, k, n) =>
            {
                // Two tones diverge from 180 Hz to 240 and 130 Hz.
                float a = 180f + 60f * k, b = 180f - 50f * k;
                float birds = (Mathf.Sin(Tau * a * t) + Mathf.Sin(Tau * b * t) + Mathf.Sin(Tau * 90f * t) * 0.8f) * 0.18f;
                float breath = l11.Run(n, 0.2f) * 0.9f * Mathf.Exp(-t * 3f);
                float cut = Mathf.Min(1f, t * 25f) * Mathf.Exp(-t * 1.8f);
                return (birds + breath) * cut + Mathf.Sin(Tau * 50f * t) * Mathf.Exp(-t * 8f) * 0.6f;
            });

            // KLONUN YOK OLMASI
            Low l12 = new Low();
            cloneVanish = Synth("DarkMagic_CloneVanish", 0.7f, 137, (t, k, n) =>
            {
                // The filter opens and the level grows with k squared.
                float gust = l12.Run(n, 0.1f + 0.3f * k) * k * k * 1.4f;
                // A short noise puff after 0.55 s.
                float puff = t > 0.55f ? n * Mathf.Exp(-(t - 0.55f) * 30f) : 0f;
                return gust + puff;
            });

            // DIKEN SAPLANMASI
            impale = Synth("DarkMagic_Impale", 0.45f, 135, (t, k, n) =>
                n * Mathf.Exp(-t * 25f) * 0.9f
                + Mathf.Sin(Tau * (900f - 500f * k) * t) * Mathf.Exp(-t * 8f) * 0.3f
                + Mathf.Sin(Tau * 70f * t) * Mathf.Exp(-t * 10f) * 0.6f);

            // KARA BOSLUK UGULTUSU
            orbHum = Synth("DarkMagic_Void", 2.0f, 140, (t, k, n) =>
                (Mathf.Sin(Tau * 55f * t) * 0.28f
                 + Mathf.Sin(Tau * 82.5f * t) * 0.14f
                 + Mathf.Sin(Tau * 220f * t + Mathf.Sin(Tau * 1f * t) * 4f) * 0.08f)
                * (0.75f + 0.25f * Mathf.Sin(Tau * 2f * t)));

            // KARA BOSLUK PATLAMASI: dusuk darbe + dusen ton.
            Low lowOrb = new Low();
            // Phase 85t - 22t² gives 85 - 44t Hz, about 23 Hz at the 1.4 s end.
            orbBlast = Synth("DarkMagic_VoidBlast", 1.4f, 141, (t, k, n) =>
                Mathf.Sin(Tau * (85f * t - 22f * t * t)) * Mathf.Exp(-t * 5f) * 0.8f
                + lowOrb.Run(n, 0.12f) * Mathf.Exp(-t * 3f) * 1.3f
                + Mathf.Sin(Tau * 440f * t) * Mathf.Exp(-t * 4f) * 0.15f);

            // DIKEN NABZI
            thornPulse = Synth("DarkMagic_ThornPulse", 0.6f, 142, (t, k, n) =>
                (Mathf.Sin(Tau * 73f * t) * 0.4f + Mathf.Sin(Tau * 622f * t) * 0.1f + n * 0.06f)
                * Mathf.Sin(Mathf.PI * k) * Mathf.Exp(-t * 3f));

            // KLON DONUSU
            cloneReturn = Synth("DarkMagic_CloneReturn", 0.85f, 143, (t, k, n) =>
                (Mathf.Sin(Tau * (180f * t + 350f * t * t)) * 0.22f + n * 0.16f) * Mathf.Sin(Mathf.PI * k));

            // YENILENME
            recharge = Synth("DarkMagic_Recharge", 1.0f, 144, (t, k, n) =>
                (Mathf.Sin(Tau * 523.25f * t) + Mathf.Sin(Tau * 659.25f * t) * 0.6f
                 + Mathf.Sin(Tau * 783.99f * t) * 0.4f) * Mathf.Exp(-t * 4f) * Mathf.Min(1f, t * 70f) * 0.25f);

            // Gercek kayit varsa synth yerine o kullanilir.
            orbHum = Or("kara_bosluk_ugultu.wav", orbHum);
            // Overrides run after all synthesis, replacing a clip only when its file loads.
            orbBlast = Or("kara_bosluk_patlama.wav", orbBlast);
            thornPulse = Or("kara_diken_nabiz.wav", thornPulse);
            cloneReturn = Or("kara_klon_donus.wav", cloneReturn);
            recharge = Or("kara_yenilenme.wav", recharge);
            drone = Or("ruh_sarj.wav", drone);
            // All three slots take the same file when it exists, so variants then differ only by
            // Whisper's random pitch.
            for (int v = 0; v < whispers.Length; v++) whispers[v] = Or("ruh_fisilti.wav", whispers[v]);
            collapse = Or("ruh_cokus.wav", collapse);
            ghostOut = Or("ruh_cikis.wav", ghostOut);
            select = Or("ruh_secim.wav", select);
            jumpIn = Or("ruh_atlama.wav", jumpIn);
            strain = Or("ruh_kacis.wav", strain);
            back = Or("ruh_donus.wav", back);
            dizzy = Or("ruh_sersem.wav", dizzy);
            phaseUp = Or("kara_asama.wav", phaseUp);
            fireCast = Or("kara_ates_atis.wav", fireCast);
            fireBoom = Or("kara_ates_patlama.wav", fireBoom);
            crackle = Or("kara_ates_citirti.wav", crackle);
            thornsGrow = Or("kara_diken.wav", thornsGrow);
            impale = Or("kara_diken_saplanma.wav", impale);
            cloneSpawn = Or("kara_klon.wav", cloneSpawn);
            cloneVanish = Or("kara_klon_yok.wav", cloneVanish);
        }

        /// <summary>
        /// Lets callers build every clip ahead of the first effect.
        /// </summary>
        public static void Warmup() { Load(); }

        /// <summary>
        /// Plays a named game sound if AudioManager.Get() returns an instance; any exception is
        /// logged at debug level and swallowed.
        /// </summary>
        private static void Game(string name)
        {
            try { AudioManager.Get()?.Play(name); }
            catch (Exception e) { Plugin.Log.LogDebug("Oyun sesi calinamadi: " + e.Message); }
        }
        /// <summary>
        /// Starts a looping clip on a new object and returns its source, or null when the clip is
        /// missing or setup throws.
        /// </summary>
        private static AudioSource Loop(AudioClip clip, string name, float volume)
        {
            Load();
            if (clip == null) return null;
            try
            {
                GameObject go = new GameObject("MitarelMod_Possession" + name);
                AudioSource s = go.AddComponent<AudioSource>();
                s.playOnAwake = false;
                // Fully 2D, so the level does not depend on listener position.
                s.spatialBlend = 0f;
                s.clip = clip;
                s.loop = true;
                // Scaled by the game volume and clamped to 0..1.
                s.volume = Mathf.Clamp01(volume * ModAudio.GameVolume());
                s.Play();
                // The object is destroyed after 60 s whatever happens; Unity's overloaded null
                // check in SetVolume then treats the kept reference as null.
                UnityEngine.Object.Destroy(go, 60f);
                return s;
            }
            catch (Exception e) { Plugin.Log.LogDebug("Dongu calinamadi: " + e.Message); return null; }
        }

        /// <summary>
        /// Also fires the game's startAura sound.
        /// </summary>
        public static AudioSource StartDrone() { Load(); Game("startAura"); return Loop(drone, "Drone", 0.2f); }
        /// <summary>
        /// Starts silent; callers raise it through SetVolume.
        /// </summary>
        public static AudioSource StartStrain() { Load(); return Loop(strain, "Strain", 0f); }
        public static AudioSource StartDizzy() { Load(); return Loop(dizzy, "Dizzy", 0.35f); }

        public static void Whisper(float volume)
        {
            Load();
            // At most one whisper per 0.5 s of unscaled time; since lastWhisper starts at 0, calls
            // in the first 0.5 s after startup are dropped too.
            if (Time.unscaledTime - lastWhisper < 0.5f) return;
            lastWhisper = Time.unscaledTime;
            // Integer Range excludes its maximum, so the index is 0 to 2.
            ModAudio.Play(whispers[UnityEngine.Random.Range(0, whispers.Length)], volume, UnityEngine.Random.Range(0.8f, 1.15f));
        }
        public static void Collapse() { Load(); ModAudio.Play(collapse, 0.9f, 1f); Game("slimeLand1"); }
        public static void GhostOut() { Load(); ModAudio.Play(ghostOut, 0.7f, 1f); }
        public static void TimeStop() { Game("timeStop"); }
        /// <summary>
        /// Drops repeats closer than 0.06 s.
        /// </summary>
        public static void Select() { Load(); if (Time.unscaledTime - lastSelect < 0.06f) return; lastSelect = Time.unscaledTime; ModAudio.Play(select, 0.5f, 1f); }
        public static void JumpIn() { Load(); ModAudio.Play(jumpIn, 0.85f, 1f); }
        public static void Return() { Load(); ModAudio.Play(back, 0.8f, 1f); Game("reviveDing"); }
        /// <summary>
        /// Reuses ghostOut, quieter and at a higher pitch.
        /// </summary>
        public static void Rescue() { Load(); Game("reviveDing"); ModAudio.Play(ghostOut, 0.5f, 1.4f); }

        public static void PhaseUp(int phase)
        {
            Load();
            // Phase 0 gives 0.85 and phase 3 gives 1.24.
            ModAudio.Play(phaseUp, 0.85f, 0.85f + 0.13f * phase); // her asamada biraz daha tiz
        }
        public static void FireCast(float volume = 0.9f)
        {
            Load();
            // Quiet casts sound higher, e.g. volume 0.5 gives a pitch between 1.15 and 1.3125.
            ModAudio.Play(fireCast, volume, UnityEngine.Random.Range(0.92f, 1.05f) * (volume < 0.7f ? 1.25f : 1f));
        }
        public static void CloneSpawn() { Load(); ModAudio.Play(cloneSpawn, 0.9f, 1f); }
        public static void CloneVanish(float volume) { Load(); ModAudio.Play(cloneVanish, volume, UnityEngine.Random.Range(0.9f, 1.1f)); }
        private static float lastBoom;
        public static void FireBoom(float volume)
        {
            Load();
            // Calls within 0.05 s of the last accepted boom are ignored.
            if (Time.unscaledTime - lastBoom < 0.05f) return; // zincir sirasinda tek vurus
            lastBoom = Time.unscaledTime;
            ModAudio.Play(fireBoom, volume, UnityEngine.Random.Range(0.85f, 1.1f));
        }
        private static float lastCrackle;
        public static void Crackle()
        {
            Load();
            if (Time.unscaledTime - lastCrackle < 0.15f) return; // ayni anda bir cok citirti olmasin
            lastCrackle = Time.unscaledTime;
            ModAudio.Play(crackle, 0.35f, UnityEngine.Random.Range(0.8f, 1.3f));
        }
        public static void Thorns()
        {
            Load();
            ModAudio.Play(thornsGrow, 0.9f, 1f);
            // Layers the void blast, quieter and lower, under the growth sound.
            ModAudio.Play(orbBlast, 0.35f, 0.8f);
        }
        /// <summary>
        /// Plays the clone clip lower as a one-shot, then starts the void hum loop.
        /// </summary>
        public static AudioSource StartOrb() { Load(); ModAudio.Play(cloneSpawn, 0.65f, 0.7f); return Loop(orbHum, "Void", 0.4f); }
        public static void OrbBlast() { Load(); ModAudio.Play(orbBlast, 0.9f, 1f); }
        public static void ThornPulse() { Load(); ModAudio.Play(thornPulse, 0.25f, 1f); }
        public static void CloneReturn() { Load(); ModAudio.Play(cloneReturn, 0.65f, 1f); }
        public static void Recharged() { Load(); ModAudio.Play(recharge, 0.6f, 1f); }
        /// <summary>
        /// Reuses the thorn growth clip, softer and lower.
        /// </summary>
        public static void Wards() { Load(); ModAudio.Play(thornsGrow, 0.7f, 0.65f); }
        public static void Impale() { Load(); ModAudio.Play(impale, 0.9f, 1f); }
        public static void Cancel() { Game("detonateAura"); }

        /// <summary>
        /// Same volume scaling as Loop, for adjusting a running source; a null source is ignored.
        /// </summary>
        public static void SetVolume(AudioSource src, float volume)
        {
            if (src != null) src.volume = Mathf.Clamp01(volume * ModAudio.GameVolume());
        }

        /// <summary>
        /// One-pole low-pass filter holding its last output between calls.
        /// </summary>
        private sealed class Low
        {
            private float y;
            /// <summary>
            /// With a = 0.5 and constant input 1 from y = 0, outputs go 0.5, 0.75, 0.875.
            /// </summary>
            public float Run(float x, float a) { y += (x - y) * a; return y; }
        }

        /// <summary>
        /// t is seconds, k is t divided by clip length, noise is uniform in [-1, 1).
        /// </summary>
        private delegate float Wave(float t, float k, float noise);
    }
}

/*
 * Collects the numeric tuning for the possession ability and its dark magic moves in one static
 * class. The Fix values are static readonly fields, built from long or double literals when the
 * class is first used. The two counts are compile-time int constants. Nothing in the class reads
 * or changes these values, so their meaning comes from the code that reads them.
 */
using BoplFixedMath;

namespace MiraVia.Abilities.Possession
{
    // Bedensiz ruh buyusunun tum sayilari. Hepsi burada toplu durur.
    internal static class PossessionTuning
    {
        /// <summary>
        /// Shares its value of 15 with ChargeTime.
        /// </summary>
        public static readonly BoplFixedMath.Fix Cooldown = (BoplFixedMath.Fix)15L;
        /// <summary>
        /// The four phase thresholds step by 3 from 3 to 12, all below Cooldown and ChargeTime.
        /// </summary>
        public static readonly BoplFixedMath.Fix Phase1 = (BoplFixedMath.Fix)3L;
        public static readonly BoplFixedMath.Fix Phase2 = (BoplFixedMath.Fix)6L;
        public static readonly BoplFixedMath.Fix Phase3 = (BoplFixedMath.Fix)9L;
        public static readonly BoplFixedMath.Fix Phase4 = (BoplFixedMath.Fix)12L;

        // ===== SEYTANCA HUNER (Kara Buyu) =====
        public const int Fireballs = 3;
        /// <summary>
        /// Declared const, so its value is copied into each use at compile time and every caller
        /// must be rebuilt after a change; the Fix fields are read at run time instead.
        /// </summary>
        public const int Clones = 2;

        public static readonly BoplFixedMath.Fix ChargeTime = (BoplFixedMath.Fix)15L;

        // Kara hamle bekleme
        public static readonly BoplFixedMath.Fix TapCooldown = (BoplFixedMath.Fix)2L;

        // KARA BOSLUK
        public static readonly BoplFixedMath.Fix OrbSpeed = (BoplFixedMath.Fix)7L;
        /// <summary>
        /// Shorter than OrbCooldown, which is 10.
        /// </summary>
        public static readonly BoplFixedMath.Fix OrbLife = (BoplFixedMath.Fix)4L;
        public static readonly BoplFixedMath.Fix OrbPullRadius = (BoplFixedMath.Fix)7L;
        public static readonly BoplFixedMath.Fix OrbPull = (BoplFixedMath.Fix)22L;
        /// <summary>
        /// Half of the pull radius of 7, built from a double literal.
        /// </summary>
        public static readonly BoplFixedMath.Fix OrbBlastRadius = (BoplFixedMath.Fix)3.5;
        public static readonly BoplFixedMath.Fix OrbCooldown = (BoplFixedMath.Fix)10L;

        // ATES TOPLARI
        public static readonly BoplFixedMath.Fix FireballSpread = (BoplFixedMath.Fix)14L;
        public static readonly BoplFixedMath.Fix FireballSpeed = (BoplFixedMath.Fix)24L;
        public static readonly BoplFixedMath.Fix FireballRadius = (BoplFixedMath.Fix)0.45;
        public static readonly BoplFixedMath.Fix FireballWave = (BoplFixedMath.Fix)0.35;
        /// <summary>
        /// Among the largest values here, set against FieldMaxRadius at 15 and HuntMaxRange at 45.
        /// </summary>
        public static readonly BoplFixedMath.Fix FireballRange = (BoplFixedMath.Fix)70L;
        public static readonly BoplFixedMath.Fix BurnTime = (BoplFixedMath.Fix)4.5;
        public static readonly BoplFixedMath.Fix BurnRadius = (BoplFixedMath.Fix)1.5;
        public static readonly BoplFixedMath.Fix FireballCooldown = (BoplFixedMath.Fix)5L;

        // DIKENLER
        public static readonly BoplFixedMath.Fix ThornTime = (BoplFixedMath.Fix)9L;
        /// <summary>
        /// ThornTime matches ThornCooldown at 9.
        /// </summary>
        public static readonly BoplFixedMath.Fix ThornGrace = (BoplFixedMath.Fix)0.6;
        public static readonly BoplFixedMath.Fix ThornReach = (BoplFixedMath.Fix)0.65;
        public static readonly BoplFixedMath.Fix ThornCooldown = (BoplFixedMath.Fix)9L;

        // KLONLAR
        public static readonly BoplFixedMath.Fix CloneLife = (BoplFixedMath.Fix)20L;
        /// <summary>
        /// Matches the 0.85 s length of the synthesized clone return clip in PossessionSounds.
        /// </summary>
        public static readonly BoplFixedMath.Fix CloneReturnTime = (BoplFixedMath.Fix)0.85;
        public static readonly BoplFixedMath.Fix CloneCooldown = (BoplFixedMath.Fix)10L;

        /// <summary>
        /// The field values below read as a group: FieldStart 0.08 and FieldMinScale 0.2 are small
        /// fractions next to FieldMaxRadius 15.
        /// </summary>
        public static readonly BoplFixedMath.Fix BodyRadius = (BoplFixedMath.Fix)0.76;
        public static readonly BoplFixedMath.Fix FieldStart = (BoplFixedMath.Fix)0.08;
        public static readonly BoplFixedMath.Fix FieldMaxRadius = (BoplFixedMath.Fix)15L;
        public static readonly BoplFixedMath.Fix FieldMinScale = (BoplFixedMath.Fix)0.2;
        public static readonly BoplFixedMath.Fix FieldEdge = (BoplFixedMath.Fix)0.3;
        public static readonly BoplFixedMath.Fix CollapseTime = (BoplFixedMath.Fix)0.8;
        public static readonly BoplFixedMath.Fix RiseTime = (BoplFixedMath.Fix)1.1;
        /// <summary>
        /// HuntReach at 2.8 is far below HuntMaxRange at 45.
        /// </summary>
        public static readonly BoplFixedMath.Fix HuntTime = (BoplFixedMath.Fix)7L;
        public static readonly BoplFixedMath.Fix HuntSpeed = (BoplFixedMath.Fix)18L;
        public static readonly BoplFixedMath.Fix HuntReach = (BoplFixedMath.Fix)2.8;
        public static readonly BoplFixedMath.Fix HuntMaxRange = (BoplFixedMath.Fix)45L;
        public static readonly BoplFixedMath.Fix JumpInTime = (BoplFixedMath.Fix)0.35;
        /// <summary>
        /// ControlTime at 20 equals CloneLife and exceeds Cooldown at 15.
        /// </summary>
        public static readonly BoplFixedMath.Fix ControlTime = (BoplFixedMath.Fix)20L;
        public static readonly BoplFixedMath.Fix EscapeHold = (BoplFixedMath.Fix)6L;
        public static readonly BoplFixedMath.Fix EscapeDecay = (BoplFixedMath.Fix)2L;
        public static readonly BoplFixedMath.Fix ReturnTime = (BoplFixedMath.Fix)0.65;
        public static readonly BoplFixedMath.Fix WardHalfWidth = (BoplFixedMath.Fix)0.5;
        public static readonly BoplFixedMath.Fix WardHeight = (BoplFixedMath.Fix)3.8;
        public static readonly BoplFixedMath.Fix WardOffset = (BoplFixedMath.Fix)2.6;
        public static readonly BoplFixedMath.Fix KillGrace = (BoplFixedMath.Fix)3L;
        public static readonly BoplFixedMath.Fix RescueShield = (BoplFixedMath.Fix)2.5;

        // Sersemlik ve toparlanma
        public static readonly BoplFixedMath.Fix ConfuseVictim = (BoplFixedMath.Fix)10L;
        public static readonly BoplFixedMath.Fix RecoverVictim = (BoplFixedMath.Fix)2.5;
        public static readonly BoplFixedMath.Fix ConfuseCaster = (BoplFixedMath.Fix)8L;
        public static readonly BoplFixedMath.Fix RecoverCaster = (BoplFixedMath.Fix)1.5;
        /// <summary>
        /// A fractional starting value, the only recovery setting that is neither victim- nor
        /// caster-specific.
        /// </summary>
        public static readonly BoplFixedMath.Fix RecoverStartSpeed = (BoplFixedMath.Fix)0.45;
    }
}

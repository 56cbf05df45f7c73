/*
 * Binds at run time to static methods of Freeze Ray types, found by name through reflection, and
 * caches them as delegates. Every public query calls Init first, which does the lookup once. Any
 * query whose target method was not found returns false, zero or default out values instead of
 * failing. The layered ice cube ray falls back to the plain ray and reports one layer on a hit.
 * IceLayers falls back from the layer count to IsIce, then to the frozen, temporarily iced and
 * ice-made checks.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>
    /// Freeze Ray tiplerine reflection ile baglanir; bulunamazlarsa varsayilan degerler doner.
    /// </summary>
    internal static class FreezeBridge
    {
        /// <summary>
        /// Short names given to FindType are appended to this prefix, so "Combos.RayBounce" is
        /// looked up as a type nested under this namespace path.
        /// </summary>
        private const string Ns = "MiraVia.Abilities.FreezeRay.";

        /// <summary>
        /// Set before the lookup starts, so Init runs its reflection only once even if it throws
        /// partway; delegates bound before the throw stay set and the rest stay null.
        /// </summary>
        private static bool ready;
        private static Func<int, bool> isPlayerFrozen;
        private static Func<GameObject, bool> isFrozen;
        private static Func<StickyRoundedRectangle, bool> isTemporarilyIced;
        private static Func<StickyRoundedRectangle, bool> isIceMade;
        private static Func<GameObject, int> iceLayers;
        private static Func<GameObject, bool> isIce;
        private static IceCubeRay iceCubeRay;
        private static IceCubeLayersRay iceCubeLayersRay;

        public static bool Present
        {
            // Reports only whether IsFrozen(GameObject) was bound; the other delegates may still
            // be missing when this is true.
            get { Init(); return isFrozen != null; }
        }

        public static bool IsPlayerFrozen(int playerId)
        {
            Init();
            return isPlayerFrozen != null && isPlayerFrozen(playerId);
        }

        public static bool IsFrozen(GameObject go)
        {
            Init();
            // A null object or an unbound delegate both give false, so callers need no null checks
            // of their own.
            return go != null && isFrozen != null && isFrozen(go);
        }

        /// <summary>Platform gecici olarak buzla kaplanmis mi.</summary>
        public static bool IsTemporarilyIced(StickyRoundedRectangle platform)
        {
            Init();
            return platform != null && isTemporarilyIced != null && isTemporarilyIced(platform);
        }

        /// <summary>Platform buzdan yapilmis mi.</summary>
        public static bool IsIceMade(StickyRoundedRectangle platform)
        {
            Init();
            return platform != null && isIceMade != null && isIceMade(platform);
        }

        /// <summary>
        /// Isin yonundeki ilk buz kupunu arar; baglanti yoksa false doner.
        /// </summary>
        public static bool FindIceCube(Vec2 origin, Vec2 dir, BoplFixedMath.Fix limit,
                                       out BoplFixedMath.Fix dist, out Vec2 normal)
        {
            Init();
            // Without the bound ray the out values are zero and the call reports no hit.
            if (iceCubeRay == null)
            {
                dist = BoplFixedMath.Fix.Zero;
                normal = Vec2.zero;
                return false;
            }
            return iceCubeRay(origin, dir, limit, out dist, out normal);
        }

        /// <summary>Buz kupunu katman sayisiyla birlikte arar.</summary>
        public static bool FindIceCube(Vec2 origin, Vec2 dir, BoplFixedMath.Fix limit,
                                       out BoplFixedMath.Fix dist, out Vec2 normal, out int layers)
        {
            Init();
            if (iceCubeLayersRay != null)
                return iceCubeLayersRay(origin, dir, limit, out dist, out normal, out layers);

            // Fallback when only the plain ray is bound: a hit reports exactly one layer and a
            // miss reports zero.
            bool hit = FindIceCube(origin, dir, limit, out dist, out normal);
            layers = hit ? 1 : 0;
            return hit;
        }

        /// <summary>Objedeki buz katmani sayisi; buz yoksa 0.</summary>
        public static int IceLayers(GameObject go)
        {
            Init();
            if (go == null) return 0;
            // Fallback order is the layer count, then IsIce as 0 or 1, then the three frozen or
            // iced checks. For example, with no RayBounce delegates and a frozen object, the
            // result is 1.
            if (iceLayers != null) return iceLayers(go);
            if (isIce != null) return isIce(go) ? 1 : 0;
            // GetComponent may return null here; IsTemporarilyIced and IsIceMade return false for
            // a null platform, so only IsFrozen can decide in that case.
            StickyRoundedRectangle platform = go.GetComponent<StickyRoundedRectangle>();
            if (!IsFrozen(go) && !IsTemporarilyIced(platform) && !IsIceMade(platform)) return 0;

            return 1;
        }

        /// <summary>
        /// AccessTools.TypeByName gives null when no type matches, and Init checks each result
        /// before using it.
        /// </summary>
        public static Type FindType(string shortName)
            => AccessTools.TypeByName(Ns + shortName);

        private static void Init()
        {
            if (ready) return;
            ready = true;

            try
            {
                Type freezeManager = FindType("FreezeManager");
                if (freezeManager != null)
                {
                    // Parameter types pick the exact overload; CreateDelegate without a target
                    // needs a static method whose signature matches, and a mismatch throws into
                    // the catch below.
                    MethodInfo mPlayer = AccessTools.Method(freezeManager, "IsPlayerFrozen", new[] { typeof(int) });
                    MethodInfo mObj = AccessTools.Method(freezeManager, "IsFrozen", new[] { typeof(GameObject) });
                    if (mPlayer != null)
                        isPlayerFrozen = (Func<int, bool>)Delegate.CreateDelegate(typeof(Func<int, bool>), mPlayer);
                    if (mObj != null)
                        isFrozen = (Func<GameObject, bool>)Delegate.CreateDelegate(typeof(Func<GameObject, bool>), mObj);
                }

                Type iceCombos = FindType("Combos.IcePlatforms");
                MethodInfo mTemporarilyIced = iceCombos != null
                    ? AccessTools.Method(iceCombos, "IsTemporarilyIced", new[] { typeof(StickyRoundedRectangle) })
                    : null;
                if (mTemporarilyIced != null)
                    isTemporarilyIced = (Func<StickyRoundedRectangle, bool>)
                        Delegate.CreateDelegate(typeof(Func<StickyRoundedRectangle, bool>), mTemporarilyIced);

                Type iceBoulders = FindType("Combos.IceBoulders");
                MethodInfo mIceMade = iceBoulders != null
                    ? AccessTools.Method(iceBoulders, "IsOurs", new[] { typeof(StickyRoundedRectangle) })
                    : null;
                if (mIceMade != null)
                    isIceMade = (Func<StickyRoundedRectangle, bool>)
                        Delegate.CreateDelegate(typeof(Func<StickyRoundedRectangle, bool>), mIceMade);

                Type rayBounce = FindType("Combos.RayBounce");
                MethodInfo mCubeRay = rayBounce != null
                    ? AccessTools.Method(rayBounce, "FirstIceCube")
                    : null;
                if (mCubeRay != null)
                    iceCubeRay = (IceCubeRay)Delegate.CreateDelegate(typeof(IceCubeRay), mCubeRay);

                MethodInfo mCubeLayersRay = rayBounce != null
                    ? AccessTools.Method(rayBounce, "FirstIceCubeLayers")
                    : null;
                if (mCubeLayersRay != null)
                    iceCubeLayersRay = (IceCubeLayersRay)Delegate.CreateDelegate(typeof(IceCubeLayersRay), mCubeLayersRay);

                MethodInfo mIceLayers = rayBounce != null
                    ? AccessTools.Method(rayBounce, "IceLayers", new[] { typeof(GameObject) })
                    : null;
                if (mIceLayers != null)
                    iceLayers = (Func<GameObject, int>)Delegate.CreateDelegate(typeof(Func<GameObject, int>), mIceLayers);

                MethodInfo mIce = rayBounce != null
                    ? AccessTools.Method(rayBounce, "IsIce", new[] { typeof(GameObject) })
                    : null;
                if (mIce != null)
                    isIce = (Func<GameObject, bool>)Delegate.CreateDelegate(typeof(Func<GameObject, bool>), mIce);
            }
            catch (Exception e)
            {
                // After this warning, any delegates that had not yet been bound stay null, and
                // their queries return the defaults.
                Plugin.Log.LogWarning($"Freeze Ray baglantisi kurulamadi: {e.Message}");
            }
        }

        /// <summary>
        /// Named delegates are needed here because Func cannot express out parameters.
        /// </summary>
        internal delegate bool IceCubeRay(Vec2 origin, Vec2 dir, BoplFixedMath.Fix limit,
                                          out BoplFixedMath.Fix dist, out Vec2 normal);

        internal delegate bool IceCubeLayersRay(Vec2 origin, Vec2 dir, BoplFixedMath.Fix limit,
                                                out BoplFixedMath.Fix dist, out Vec2 normal, out int layers);
    }
}

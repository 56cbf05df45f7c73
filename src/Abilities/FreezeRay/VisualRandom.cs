namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>
    /// Randomness for looks only, kept apart from UnityEngine.Random so effects never shift the
    /// game's own random sequence.
    /// </summary>
    internal static class VisualRandom
    {
        private static readonly System.Random rng = new System.Random();

        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);

        public static UnityEngine.Vector2 InsideUnitCircle()
        {
            // The square root spreads points evenly over the disc instead of bunching at the centre.
            float angle = Range(0f, 2f * UnityEngine.Mathf.PI), r = UnityEngine.Mathf.Sqrt(Range(0f, 1f));
            return new UnityEngine.Vector2(UnityEngine.Mathf.Cos(angle) * r, UnityEngine.Mathf.Sin(angle) * r);
        }
    }
}

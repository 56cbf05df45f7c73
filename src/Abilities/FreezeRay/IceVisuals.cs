using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>Short bursts built from Debris, and the camera shake.</summary>
    internal static class IceVisuals
    {
        // Shakes Camera.main for a moment; a stronger shake replaces a weaker running one.
        public static void ShakeCamera(float strength)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            CameraShake shake = cam.GetComponent<CameraShake>();
            if (shake == null) shake = cam.gameObject.AddComponent<CameraShake>();
            shake.Strength = Mathf.Max(shake.Strength, strength);
        }

        // Droplets thrown up from a water line, falling back and fading.
        public static void Splash(Vector3 at, int sortingLayerId, int sortingOrder)
        {
            for (int i = 0; i < 6; i++)
            {
                Debris d = Debris.Spawn(IceArt.Glow, at, VisualRandom.Range(0.15f, 0.3f),
                                        new Color(0.75f, 0.9f, 1f, 0.8f), sortingLayerId, sortingOrder);
                d.Velocity = new Vector2(VisualRandom.Range(-2f, 2f), VisualRandom.Range(3f, 6f));
                d.Gravity = 20f;
                d.MaxLife = VisualRandom.Range(0.3f, 0.5f);
                d.FadeStart = 0.4f;
            }
        }

        // Sparkles popping in and throbbing at random points within size of the spot.
        public static void Twinkle(Vector3 at, float size, int sortingLayerId, int sortingOrder)
        {
            for (int i = 0; i < 3; i++)
            {
                Vector3 p = at + (Vector3)(VisualRandom.InsideUnitCircle() * size * 0.5f);
                Debris d = Debris.Spawn(IceArt.Sparkle, p, VisualRandom.Range(0.2f, 0.4f) * size,
                                        Color.white, sortingLayerId, sortingOrder);
                d.Pulse = true;
                d.Spin = VisualRandom.Range(-90f, 90f);
                d.MaxLife = VisualRandom.Range(0.3f, 0.6f);
            }
        }

        // Offsets the camera around where it stood, decaying to rest, then puts it back.
        private sealed class CameraShake : MonoBehaviour
        {
            public float Strength;
            private Vector3 offset;

            private void LateUpdate()
            {
                transform.position -= offset;
                Strength = Mathf.Max(0f, Strength - Time.unscaledDeltaTime * 2f);
                offset = Strength > 0f ? (Vector3)(VisualRandom.InsideUnitCircle() * Strength) : Vector3.zero;
                transform.position += offset;
                if (Strength <= 0f) Destroy(this);
            }
        }
    }
}

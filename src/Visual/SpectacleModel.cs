using System.Collections.Generic;
using UnityEngine;

namespace SeerSpectacles.Visual
{
    /// <summary>
    /// The spectacles, built out of thin tubes: two circle rims, lens discs, temples going back
    /// to the points at the ears, a short bit of nose bridge. Bronze-brown frames, a faint
    /// blue-grey glass tint.
    /// </summary>
    internal static class SpectacleModel
    {
        // measurements (metres)
        public const float LensSpread  = 0.039f;     // centre of each lens is this far out
        public const float LensRadius  = 0.0265f;    // half the lens
        public const float LensOval    = 0.88f;
        public const float RimTube     = 0.0042f;    // diameter of the wire frame
        public const float TempleSpread = 0.084f;    // temples splay out to the front of the ears

        private static Material _frame, _lens;
        public static Material FrameMat
        {
            get
            {
                if (_frame != null) return _frame;
                // Shader.Find returns null for a missing shader, so each ?? falls through to the
                // next candidate. The material is created once and reused by every later build.
                _frame = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Sprites/Default"))
                {
                    name = "seer_frame",
                    color = new Color(0.33f, 0.22f, 0.11f),
                };
                // These are only set when present because the fallback shaders have no metallic or
                // gloss slots.
                if (_frame.HasProperty("_Metallic")) _frame.SetFloat("_Metallic", 0.65f);
                if (_frame.HasProperty("_Glossiness")) _frame.SetFloat("_Glossiness", 0.55f);
                return _frame;
            }
        }
        public static Material LensMat
        {
            get
            {
                if (_lens != null) return _lens;
                // This particle shader tints through _TintColor rather than color, and alpha 0.05
                // keeps the glass barely visible. The fallback path uses color with alpha 0.15
                // instead.
                var alpha = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                if (alpha != null)
                {
                    _lens = new Material(alpha) { name = "seer_lens" };
                    _lens.SetColor("_TintColor", new Color(0.30f, 0.36f, 0.40f, 0.05f));
                }
                else
                    _lens = new Material(Shader.Find("Sprites/Default") ?? FrameMat.shader)
                    {
                        name = "seer_lens",
                        color = new Color(0.6f, 0.7f, 0.75f, 0.15f),
                    };
                return _lens;
            }
        }

        /// <summary>Build the spectacles under <paramref name="parent"/> (the player's face when worn, the head pole when displayed).</summary>
        public static GameObject Build(Transform parent, bool worn, float scale = 1f)
        {
            var root = new GameObject("seer_spectacles");
            root.transform.SetParent(parent, false);
            // Worn spectacles are moved onto the face. On the stand they sit at the parent's
            // origin.
            root.transform.localPosition = worn ? FaceOffset : Vector3.zero;
            root.transform.localScale = Vector3.one * scale;

            // two torus rims with their lenses, and a temple rod going back from the outer end of each
            var rim = MeshKit.Torus("seer_rim", LensRadius, RimTube, 32, 8, 0f, 360f, LensOval);
            // The disc radius is 0.0265 - 0.0021 = 0.0244, which ends at the inner edge of the
            // wire so the lens does not poke through the rim.
            var lens = MeshKit.Disc("seer_lens", LensRadius - RimTube * 0.5f, 32, LensOval);
            foreach (float side in new[] { -1f, 1f })
            {
                var c = new Vector3(side * LensSpread, 0f, 0f);
                // Each rim and lens is centred at ±0.039 on x.
                MeshKit.Part(side < 0 ? "rim_l" : "rim_r", root.transform, rim, FrameMat).transform.localPosition = c;
                MeshKit.Part(side < 0 ? "lens_l" : "lens_r", root.transform, lens, LensMat).transform.localPosition = c;

                // For example, 0.039 + 0.0265 = 0.0655, so each temple starts at the rim's
                // outermost x.
                float outer = side * (LensSpread + LensRadius);        // x of the outer rim end
                // The points run backwards along -z from the rim to behind the ear, then drop in y
                // to hook down.
                var pts = new List<Vector3>
                {
                    new Vector3(outer,                        0.004f, -0.002f),
                    new Vector3(side * 0.078f,                0.007f, -0.025f),
                    new Vector3(side * TempleSpread,          0.008f, -0.070f),   // by the ear
                    new Vector3(side * TempleSpread,          0.005f, -0.110f),
                    new Vector3(side * (TempleSpread - 0.003f), -0.012f, -0.132f),
                    new Vector3(side * (TempleSpread - 0.008f), -0.030f, -0.140f), // behind the ear
                };
                MeshKit.Part(side < 0 ? "temple_l" : "temple_r", root.transform,
                    MeshKit.Rod("seer_temple", pts, RimTube * 0.8f, 6), FrameMat);
            }

            // nose bridge: short tube piece across between the rims
            float bw = LensSpread - LensRadius;          // half the nose gap (the rims' inner ends)
            // The bridge radius is 0.0125 + 0.0042 = 0.0167, and it is built as a partial arc from
            // 20 to 160 rather than the full 0 to 360 used for the rims.
            var bridge = MeshKit.Torus("seer_bridge", bw + RimTube, RimTube * 0.85f, 12, 6, 20f, 160f, 1f);
            MeshKit.Part("bridge", root.transform, bridge, FrameMat).transform.localPosition = new Vector3(0f, 0.004f, 0f);
            return root;
        }

        /// <summary>Where the worn spectacles sit on the character.</summary>
        public static Vector3 FaceOffset = new Vector3(0f, 0.019f, 0.123f);
    }
}

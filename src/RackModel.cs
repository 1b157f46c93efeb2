/*
 * Builds a decorative wood rack and sloping chute out of primitive cubes and cylinders, parented
 * to a kiln and placed on the side opposite the smelter's output point. Build creates the root,
 * then makes four materials from a located piece shader and a generated grain texture, and lays
 * out every member through Beam, Between and Cylinder. On a graphics device of type Null, no
 * materials are made and no logs are built. The returned Model holds twelve hidden stored logs and
 * one hidden sliding log for other code to show and move; nothing here animates them.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace Welvorio.AutoKiln
{
    /// <summary>
    /// A visual wood rack and chute placed behind the kiln. Dedicated servers skip the materials
    /// and the log visuals.
    /// </summary>
    internal static class RackModel
    {
        /// <summary>
        /// The chute's endpoints in rack-local space; from top to bottom it drops 2.26 units and
        /// moves 1.64 units toward local -Z, the kiln side.
        /// </summary>
        internal static readonly Vector3 SlideTop = new Vector3(0f, 3.14f, 1.18f);
        internal static readonly Vector3 SlideBottom = new Vector3(0f, 0.88f, -0.46f);

        internal sealed class Model
        {
            /// <summary>
            /// Ordered two per layer, lowest layer first: 12 entries on rendering clients, an empty
            /// array on a null graphics device.
            /// </summary>
            internal Transform[] Logs;
            /// <summary>
            /// Null on a null graphics device; otherwise starts inactive at SlideTop.
            /// </summary>
            internal Transform MovingLog;
        }

        internal static Model Build(GameObject kiln, Smelter smelter)
        {
            var root = new GameObject("RearWoodRack");
            root.layer = LayerMask.NameToLayer("piece");
            // Passing false keeps the local transform, so every offset below is measured in
            // kiln-local space.
            root.transform.SetParent(kiln.transform, false);

            // Sit behind the output point.
            Vector3 outputDirection = kiln.transform.InverseTransformPoint(smelter.m_outputPoint.position);
            // Flattening keeps the rack upright even when the output point sits above or below the
            // kiln origin.
            outputDirection.y = 0f;
            // When the output point's horizontal offset is under 0.1 units, normalizing would be
            // unstable, so the rack falls back to the kiln's local -Z side.
            if (outputDirection.sqrMagnitude < 0.01f) outputDirection = Vector3.forward;
            Vector3 rearDirection = -outputDirection.normalized;
            // Example: an output point at local (0, 1, 2) flattens to (0, 0, 2), gives rear (0, 0,
            // -1), and places the root at (0, 0, -1.28), facing -Z.
            root.transform.localPosition = rearDirection * 1.28f;
            root.transform.localRotation = Quaternion.LookRotation(rearDirection, Vector3.up);

            // With no graphics device the materials stay null, and Beam and Cylinder then leave
            // the primitives' default material in place.
            bool dedicatedServer = SystemInfo.graphicsDeviceType == Rendering.GraphicsDeviceType.Null;
            Material wood = null;
            Material bark = null;
            Material endGrain = null;
            Material band = null;
            if (!dedicatedServer)
            {
                // PieceShader throws when no usable shader exists, which aborts the whole build.
                Shader shader = PieceShader();
                Texture2D grain = WoodGrain();
                wood = OpaqueMaterial(shader, "AutoKiln_BlackTimber", grain, new Color(1.0f, 1.0f, 1.0f, 1f), 0f, 0.08f);
                bark = OpaqueMaterial(shader, "AutoKiln_BlackBark", grain, new Color(0.76f, 0.78f, 0.8f, 1f), 0f, 0.04f);
                endGrain = OpaqueMaterial(shader, "AutoKiln_DarkCutEnds", grain, new Color(1.35f, 1.32f, 1.26f, 1f), 0f, 0.06f);
                // The bands are the only metallic material and use a plain white texture, so their
                // colour comes from the tint alone.
                band = OpaqueMaterial(shader, "AutoKiln_DarkBands", Texture2D.whiteTexture,
                    new Color(0.16f, 0.135f, 0.1f, 1f), 0.55f, 0.2f);
            }

            // Each structural member is mirrored at x = -1.04 and x = +1.04, except the slightly
            // wider cross braces at ±1.10.
            foreach (int side in new[] { -1, 1 })
            {
                Beam(root.transform, "RearUpright", new Vector3(side * 1.04f, 1.77f, 1.40f),
                    new Vector3(0.24f, 3.54f, 0.24f), wood);
                Beam(root.transform, "FrontSupport", new Vector3(side * 1.04f, 0.58f, -0.39f),
                    new Vector3(0.24f, 1.16f, 0.24f), wood);
                Between(root.transform, "SlopingSideRail", SlideBottom + new Vector3(side * 1.04f, 0.10f, 0f),
                    SlideTop + new Vector3(side * 1.04f, 0.18f, 0.10f), 0.22f, 0.25f, wood);
                Between(root.transform, "LowerCrossBrace", new Vector3(side * 1.10f, 0.31f, -0.36f),
                    new Vector3(side * 1.10f, 2.78f, 1.42f), 0.13f, 0.14f, wood);
                // Three panels stacked at y 0.38, 0.63 and 0.88.
                for (int sidePanel = 0; sidePanel < 3; sidePanel++) Beam(root.transform, "LowerSidePanel",
                        new Vector3(side * 1.04f, 0.38f + sidePanel * 0.25f, 0.52f),
                        new Vector3(0.13f, 0.20f, 1.65f), wood);
                foreach (float lashingHeight in new[] { 0.38f, 1.76f, 3.25f })
                    Beam(root.transform, "RearPostBand", new Vector3(side * 1.04f, lashingHeight, 1.40f),
                        new Vector3(0.268f, 0.12f, 0.268f), band);
                Beam(root.transform, "FrontPostBand", new Vector3(side * 1.04f, 0.83f, -0.39f), new Vector3(0.268f, 0.12f, 0.268f), band);
            }

            // Six boards centred from x -0.84 to +0.84 in steps of 0.336; being 0.305 wide, they
            // leave small gaps.
            for (int index = 0; index < 6; index++)
                Beam(root.transform, "BackBoard", new Vector3(-0.84f + index * 0.336f, 1.86f, 1.42f),
                    new Vector3(0.305f, 3.12f, 0.13f), wood);
            foreach (float beamHeight in new[] { 0.42f, 1.91f, 3.43f })
                Beam(root.transform, "BackCrossBeam", new Vector3(0f, beamHeight, 1.51f),
                    new Vector3(2.30f, 0.19f, 0.20f), wood);
            Beam(root.transform, "FrontCrossBeam", new Vector3(0f, 0.69f, -0.40f), new Vector3(2.30f, 0.20f, 0.22f), wood);
            for (int shelf = 0; shelf < 6; shelf++) Beam(root.transform, "RackFloor",
                    new Vector3(-0.84f + shelf * 0.336f, 0.29f, 0.52f), new Vector3(0.30f, 0.12f, 1.78f), wood);

            // Three sloping boards form the visible chute.
            for (int lane = -1; lane <= 1; lane++)
            {
                // Lanes sit at x -0.55, 0 and 0.55, lowered 0.2 below the slide line that a log
                // placed at SlideTop follows.
                Vector3 lateral = new Vector3(lane * 0.55f, -0.2f, 0f);
                Between(root.transform, "ChutePlank", SlideTop + lateral, SlideBottom + lateral, 0.52f, 0.12f, wood);
            }
            foreach (int side in new[] { -1, 1 })
                Between(root.transform, "ChuteGuide", SlideTop + new Vector3(side * 0.89f, 0f, 0f),
                    SlideBottom + new Vector3(side * 0.89f, 0f, 0f), 0.15f, 0.28f, wood);
            Beam(root.transform, "FeederMouth", new Vector3(0f, 0.73f, -0.48f),
                new Vector3(1.94f, 0.16f, 0.50f), wood);

            // Servers get the full frame but no logs, so callers must cope with an empty Logs
            // array and a null MovingLog.
            if (dedicatedServer) return new Model { Logs = Array.Empty<Transform>(), MovingLog = null };

            var logs = new List<Transform>();
            // Six layers of two rows each. Example: layer 2, row 1 lands at y = 1.00 + 0.74 + 0.15
            // = 1.89 and z = -0.26 + 0.48 + 0.20 = 0.42.
            for (int layer = 0; layer < 6; layer++)
                for (int row = 0; row < 2; row++)
                {
                    // Each name takes its index from logs.Count, giving StoredWood_0 through
                    // StoredWood_11.
                    Transform stored = Log(root.transform, "StoredWood_" + logs.Count, bark, endGrain);
                    stored.localPosition = new Vector3(0f, 1.00f + layer * 0.37f + row * 0.15f,
                        -0.26f + layer * 0.24f + row * 0.20f);
                    stored.gameObject.SetActive(false);
                    logs.Add(stored);
                }

            Transform moving = Log(root.transform, "SlidingWood_VisualOnly", bark, endGrain);
            moving.localPosition = SlideTop;
            moving.gameObject.SetActive(false);
            return new Model { Logs = logs.ToArray(), MovingLog = moving };
        }

        private static Shader PieceShader()
        {
            // The shader is looked up by name first; Unity's implicit bool treats a missing shader
            // as false.
            var custom = Shader.Find("Custom/Piece");
            if (custom) return custom;
            // Fall back to the piece shader used by vanilla wooden prefabs.
            foreach (var lumberName in new[] { "wood_beam", "wood_pole", "piece_chest_wood", "charcoal_kiln" })
            {
                // If the lookup fails, the shader is taken from the first listed prefab whose
                // renderers use it; inactive children are included.
                GameObject lumber = PrefabManager.Instance.GetPrefab(lumberName);
                if (!lumber) continue;
                foreach (var renderer in lumber.GetComponentsInChildren<MeshRenderer>(true))
                    foreach (var material in renderer.sharedMaterials)
                        if (material && material.shader && material.shader.name == "Custom/Piece") return material.shader;
            }
            // Standard is the last resort; if it is also absent, the exception stops Build.
            Shader standard = Shader.Find("Standard");
            if (!standard) throw new InvalidOperationException("Opaque piece shader unavailable.");
            return standard;
        }

        private static Material OpaqueMaterial(Shader shader, string name, Texture texture, Color tint,
            float metallic, float gloss)
        {
            var material = new Material(shader) { name = name };
            // Clear keywords and transparency settings so the material renders opaque.
            material.shaderKeywords = Array.Empty<string>();
            material.renderQueue = (int)Rendering.RenderQueue.Geometry;
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
            // Each property is set to zero only when the shader defines it; for the Standard
            // shader, _Mode 0 is its opaque mode.
            foreach (var alphaProperty in new[] { "_Cutoff", "_ValueNoise", "_ValueNoiseVertex", "_AddSnow", "_AddRain", "_TriplanarMap", "_MoveableObject", "_Mode" })
                if (material.HasProperty(alphaProperty)) material.SetFloat(alphaProperty, 0f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", gloss);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 0f);
            // One/Zero blending together with depth writes is ordinary opaque output.
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)Rendering.BlendMode.One);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)Rendering.BlendMode.Zero);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 1f);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            return material;
        }

        private static Texture2D WoodGrain()
        {
            const int width = 64;
            const int height = 128;
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            { name = "AutoKiln_OpaqueBlackWoodGrain", wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear };
            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Sinusoidal grain plus deterministic pores on dark lumber.
                    double grain = Math.Sin(x * 0.72 + Math.Sin(y * 0.047) * 0.85);
                    // A bitwise hash of the coordinates, masked to 0..31, gives repeatable speckle
                    // with no random source.
                    int pore = ((x * 92821) ^ (y * 68917)) & 31;
                    // The grey stays dark, at roughly 0.054 to 0.116, and the channel factors
                    // below tint it faintly blue.
                    float grey = 0.075f + (float)grain * 0.021f + pore * 0.00065f;
                    pixels[y * width + x] = new Color(grey * 0.95f, grey, grey * 1.02f, 1f);
                }
            texture.SetPixels(pixels);
            // The second argument discards the CPU-side pixel copy, so the texture can't be read
            // or edited afterwards.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Builds a horizontal log along local X from one bark cylinder and two thin end discs.
        /// </summary>
        private static Transform Log(Transform parent, string name, Material bark, Material endGrain)
        {
            var root = new GameObject(name) { layer = parent.gameObject.layer };
            root.transform.SetParent(parent, false);
            // A trunk with separate cut end faces.
            Cylinder(root.transform, "Bark", Vector3.zero, new Vector3(0.34f, 0.90f, 0.34f), bark);
            // The discs sit at ±0.908, just outside the trunk ends, and are slightly narrower
            // (0.337 against 0.34), so they show distinctly instead of overlapping the bark faces.
            Cylinder(root.transform, "CutEnd_L", new Vector3(-0.908f, 0f, 0f),
                new Vector3(0.337f, 0.009f, 0.337f), endGrain);
            Cylinder(root.transform, "CutEnd_R", new Vector3(0.908f, 0f, 0f),
                new Vector3(0.337f, 0.009f, 0.337f), endGrain);
            return root.transform;
        }

        private static void Cylinder(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
        {
            var visual = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            visual.name = name;
            visual.layer = parent.gameObject.layer;
            visual.transform.SetParent(parent, false);
            visual.transform.localPosition = position;
            // Rolling 90 degrees about Z lays the cylinder's length axis along local X.
            visual.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            visual.transform.localScale = scale;
            // Cylinders lose their collider at once, while Beam keeps the cube's collider.
            UnityEngine.Object.DestroyImmediate(visual.GetComponent<Collider>());
            var renderer = visual.GetComponent<Renderer>();
            if (renderer && material) renderer.sharedMaterial = material;
        }

        /// <summary>
        /// A unit cube, so the scale is the member's size; the returned object lets Between rotate
        /// it afterwards.
        /// </summary>
        private static GameObject Beam(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
        {
            var visual = GameObject.CreatePrimitive(PrimitiveType.Cube);
            visual.name = name; visual.layer = parent.gameObject.layer; visual.transform.SetParent(parent, false);
            visual.transform.localPosition = position; visual.transform.localScale = scale;
            var renderer = visual.GetComponent<Renderer>(); if (renderer && material) renderer.sharedMaterial = material;
            return visual;
        }

        /// <summary>
        /// Centres a beam between two points, sets its Y size to their distance and keeps width and
        /// depth on X and Z. Example: a chute plank from SlideTop to SlideBottom has delta (0,
        /// -2.26, -1.64) and a length of about 2.79.
        /// </summary>
        private static void Between(Transform parent, string name, Vector3 a, Vector3 b, float width, float depth, Material material)
        {
            Vector3 delta = b - a;
            var visual = Beam(parent, name, (a + b) * 0.5f, new Vector3(width, delta.magnitude, depth), material);
            // Unity's cube is one unit tall; aligning +Y to the member gives consistent diagonals.
            visual.transform.localRotation = Quaternion.FromToRotation(Vector3.up, delta.normalized);
        }
    }
}

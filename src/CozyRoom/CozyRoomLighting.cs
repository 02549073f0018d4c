/*
 * Adjusts room materials so that unlit surfaces keep a faint self-illumination and lamp fixtures
 * glow. The ambient floor is a low emission of strength 0.08. It is written through HDRP Lit
 * properties or Standard emission properties, whichever the material exposes. Lamps switch between
 * that floor and a bright warm emission. Imported furniture gets per-material copies that carry
 * the floor; these are shared across renderers and destroyed with the furniture by an owner
 * component. Fixture renderers are forced to back-face culling and have shadows turned off.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CozyRoom
{
    internal static class CozyRoomLighting
    {
        /// <summary>
        /// Emission level of the ambient floor. NeedsAmbient also treats any material whose
        /// brightest emission channel reaches this value as already lit.
        /// </summary>
        internal const float AmbientStrength = 0.08f;

        /// <summary>
        /// HDRP branch: a grey emissive of 0.08 with albedo-affects-emissive on, so the glow takes
        /// the surface colour; exposure weighting, intensity mode, indirect lighting and the
        /// emissive map are turned off. Standard branch: emission is the base colour times 0.08
        /// and, when an emission map exists, it mirrors the main texture with the same scale and
        /// offset. A material with neither property only gets the global illumination change.
        /// </summary>
        internal static void SetAmbient(Material material)
        {
            if (material == null) return;
            if (material.HasProperty("_EmissiveColor") &&
                material.HasProperty("_AlbedoAffectEmissive"))
            {
                const float s = AmbientStrength;
                material.SetColor("_EmissiveColor", new Color(s, s, s, 1f));
                CozyWindowMaterialUtility.SetFloat(material,
                    "_AlbedoAffectEmissive", 1f);
                CozyWindowMaterialUtility.SetFloat(material,
                    "_EmissiveExposureWeight", 0f);
                CozyWindowMaterialUtility.SetFloat(material,
                    "_UseEmissiveIntensity", 0f);
                CozyWindowMaterialUtility.SetFloat(material,
                    "_IncludeIndirectLighting", 0f);
                if (material.HasProperty("_EmissiveColorMap"))
                    material.SetTexture("_EmissiveColorMap", null);
                CozyWindowMaterialUtility.ValidateHDRP(material);
                material.DisableKeyword("_EMISSIVE_COLOR_MAP");
            }
            else if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                // Color times float scales alpha as well: a colour of (0.5, 0.25, 1, 1) gives
                // (0.04, 0.02, 0.08, 0.08).
                material.SetColor("_EmissionColor", material.color * AmbientStrength);
                if (material.HasProperty("_EmissionMap"))
                {
                    material.SetTexture("_EmissionMap", material.mainTexture);
                    material.SetTextureScale("_EmissionMap", material.mainTextureScale);
                    material.SetTextureOffset("_EmissionMap", material.mainTextureOffset);
                }
            }
            // Clearing the flags keeps this emission out of global illumination.
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        }

        /// <summary>
        /// Off returns the material to the ambient floor. On writes the warm colour to whichever
        /// emission property exists and sets the HDRP albedo and exposure weights to 0 and 1. The
        /// other HDRP settings made by SetAmbient are left unchanged.
        /// </summary>
        internal static void SetLampState(Material material, bool on)
        {
            if (material == null) return;
            if (!on)
            {
                SetAmbient(material);
                return;
            }
            // (1, 0.98, 0.92) times 2.5 gives (2.5, 2.45, 2.3), an HDR value above 1.
            Color emission = new Color(1f, 0.98f, 0.92f) * 2.5f;
            if (material.HasProperty("_EmissiveColor"))
                material.SetColor("_EmissiveColor", emission);
            if (material.HasProperty("_EmissionColor"))
                material.SetColor("_EmissionColor", emission);
            CozyWindowMaterialUtility.SetFloat(material,
                "_AlbedoAffectEmissive", 0f);
            CozyWindowMaterialUtility.SetFloat(material,
                "_EmissiveExposureWeight", 1f);
            if (material.HasProperty("_EmissionColor"))
                material.EnableKeyword("_EMISSION");
        }

        // _DoubleSidedEnable alone is not the material's cull source, so
        // _Cull/_OpaqueCullMode must be written here as well.
        internal static void ConfigureFixtureRenderer(Renderer renderer)
        {
            // sharedMaterial is edited in place, so every renderer using this material gets the
            // same culling.
            Material material = renderer.sharedMaterial;
            CozyWindowMaterialUtility.SetFloat(material,
                "_DoubleSidedEnable", 0f);
            CozyWindowMaterialUtility.SetFloat(material,
                "_Cull", (float)UnityEngine.Rendering.CullMode.Back);
            CozyWindowMaterialUtility.SetFloat(material,
                "_CullMode", (float)UnityEngine.Rendering.CullMode.Back);
            CozyWindowMaterialUtility.SetFloat(material,
                "_CullModeForward",
                (float)UnityEngine.Rendering.CullMode.Back);
            CozyWindowMaterialUtility.SetFloat(material,
                "_OpaqueCullMode",
                (float)UnityEngine.Rendering.CullMode.Back);
            material.DisableKeyword("_DOUBLESIDED_ON");
            CozyWindowMaterialUtility.ValidateHDRP(material);

            // Fixture shadows only add draw/shadow work; turn them off.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Swaps furniture materials that need an ambient floor for modified copies. One dictionary
        /// covers all renderers, including inactive ones, so each distinct original is cloned once
        /// and shared. Because sharedMaterials returns an array copy, the array is assigned back
        /// whenever a slot changed. The clones go to a new owner component and are destroyed with
        /// the furniture. A second call on the same furniture adds another owner for any new
        /// clones.
        /// </summary>
        internal static void PrepareImportedFurniture(GameObject furniture)
        {
            if (furniture == null) return;
            Dictionary<Material, Material> replacements =
                new Dictionary<Material, Material>();
            foreach (Renderer renderer in furniture.GetComponentsInChildren<Renderer>(true))
            {
                Material[] originals = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < originals.Length; i++)
                {
                    Material original = originals[i];
                    if (!NeedsAmbient(original)) continue;
                    Material replacement;
                    if (!replacements.TryGetValue(original, out replacement))
                    {
                        replacement = new Material(original)
                        {
                            name = original.name + "_CozyAmbient"
                        };
                        SetAmbient(replacement);
                        replacements.Add(original, replacement);
                    }
                    originals[i] = replacement;
                    changed = true;
                }
                if (changed) renderer.sharedMaterials = originals;
            }
            if (replacements.Count > 0)
            {
                CozyAmbientMaterialOwner owner =
                    furniture.AddComponent<CozyAmbientMaterialOwner>();
                owner.materials.AddRange(replacements.Values);
            }
        }

        /// <summary>
        /// Selects opaque HDRP/Lit or Standard materials whose emission is below the ambient floor.
        /// An HDRP surface type above 0, or a Standard mode of 2 or more (Fade and Transparent), is
        /// skipped. An emission of (0.05, 0.02, 0) peaks at 0.05 and qualifies unless an emission
        /// map is active. Black emission always qualifies.
        /// </summary>
        private static bool NeedsAmbient(Material material)
        {
            if (material == null || material.shader == null) return false;
            string shader = material.shader.name;
            if (shader != "HDRP/Lit" && shader != "Standard") return false;
            if (material.HasProperty("_SurfaceType") && material.GetFloat("_SurfaceType") > 0f)
                return false;
            if (material.HasProperty("_Mode") && material.GetFloat("_Mode") >= 2f) return false;
            string colorProperty = shader == "HDRP/Lit"
                ? "_EmissiveColor" : "_EmissionColor";
            string mapProperty = shader == "HDRP/Lit"
                ? "_EmissiveColorMap" : "_EmissionMap";
            Color e = material.HasProperty(colorProperty) ? material.GetColor(colorProperty) : Color.black;
            float luma = Mathf.Max(e.r, Mathf.Max(e.g, e.b));
            if (luma >= AmbientStrength) return false;
            string keyword = shader == "HDRP/Lit"
                ? "_EMISSIVE_COLOR_MAP" : "_EMISSION";
            // A small non-zero base under an active map is authored emission,
            // not the ambient floor.
            if (luma > 0f && material.IsKeywordEnabled(keyword) &&
                material.HasProperty(mapProperty) && material.GetTexture(mapProperty) != null)
                return false;
            return true;
        }
    }

    /// <summary>
    /// Owns the material copies made for one furniture object and destroys them with it. Materials
    /// created at runtime are not destroyed along with the renderers that use them.
    /// </summary>
    internal sealed class CozyAmbientMaterialOwner : MonoBehaviour
    {
        internal readonly List<Material> materials = new List<Material>();
        private void OnDestroy()
        {
            foreach (Material material in materials)
                if (material != null) Object.Destroy(material);
        }
    }
}

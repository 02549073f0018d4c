/*
 * Holds helpers for window materials, plus a sunlight component that removes itself as soon as it
 * wakes. SetFloat writes a material float only when the shader has that property. ValidateHDRP
 * looks up HDRP's static HDMaterial.ValidateMaterial(Material) by reflection on its first call and
 * caches the result. Later calls invoke the cached method, and a warning is logged at most once
 * per process.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace CozyRoom;

public sealed class CozyWindowFloorSunlight : MonoBehaviour
{
    void Awake()
    {
        Destroy(this);
    }
}

internal static class CozyWindowMaterialUtility
{
    /// <summary>
    /// Set before the search, so a failed lookup is never retried.
    /// </summary>
    static bool validatorResolved;
    static MethodInfo validateMaterial;
    static bool validationWarningLogged;

    internal static void SetFloat(Material material, string property, float value)
    {
        if (material.HasProperty(property))
            material.SetFloat(property, value);
    }

    internal static void ValidateHDRP(Material material)
    {
        try
        {
            if (!validatorResolved)
            {
                validatorResolved = true;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type hd = assembly.GetType("UnityEngine.Rendering.HighDefinition.HDMaterial", false);
                    if (hd == null)
                        continue;
                    validateMaterial = hd.GetMethod("ValidateMaterial",
                        BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(Material) }, null);
                    if (validateMaterial != null)
                        break;
                }
            }
            if (validateMaterial != null)
            {
                object validated = validateMaterial.Invoke(null, new object[] { material });
                // Returns quietly when the result is true or not a bool; only an explicit false
                // falls through to the warning.
                if (!(validated is bool valid) || valid)
                    return;
            }
            WarnOnce("HDRP material validator unavailable; using explicit window material settings.");
        }
        catch (Exception exception)
        {
            WarnOnce("HDRP material validation failed; using explicit window material settings. " + exception.Message);
        }
    }

    /// <summary>
    /// Logs only the first message; later problems of any kind are silent.
    /// </summary>
    static void WarnOnce(string message)
    {
        if (validationWarningLogged)
            return;
        validationWarningLogged = true;
        CozyRoomPlugin.Log?.LogWarning("[CozyWindow] " + message);
    }
}

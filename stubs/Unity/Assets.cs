// Stand-in for the Unity engine (UnityEngine): plain working replacement for running the plug-in outside the game.
// Assets: asset bundles read from a plain text description of prefabs built from primitives, and the Animator.
//
// Bundle file format (UTF-8 text, one statement per line, '#' starts a comment line):
//   UnityStubBundle                                   first non-empty line, required
//   prefab NAME                                       starts a prefab (an empty GameObject named NAME)
//   part NAME TYPE px py pz sx sy sz [r g b [a]]      child of the current prefab: GameObject.CreatePrimitive(TYPE)
//                                                     (Cube, Sphere, Capsule, Cylinder, Plane, Quad) at local
//                                                     position p, local scale s, optional material colour
//   component TYPE [field=value ...]                  adds the component TYPE (full type name, looked up in the
//                                                     loaded assemblies) to the last part, or to the prefab before
//                                                     any part, and sets its public fields (bool, int, float, string)
// Numbers use '.' as decimal point. Names may not contain spaces.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        readonly List<GameObject> m_Prefabs = new List<GameObject>();

        /// <summary>Null when the file is missing or is not a valid bundle description.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception) { return null; }
            lines = lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
            if (lines.Length == 0 || lines[0] != "UnityStubBundle") return null;

            // Prefabs live under an inactive holder so they stay out of the scene's queries and updates while
            // Instantiate still copies them as active objects.
            var holder = new GameObject("AssetBundle " + Path.GetFileName(path));
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            GameObject current = null, last = null;
            try
            {
                foreach (string line in lines.Skip(1))
                {
                    string[] t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (t[0] == "prefab" && t.Length == 2)
                    {
                        current = new GameObject(t[1]);
                        current.transform.SetParent(holder.transform, false);
                        bundle.m_Prefabs.Add(current);
                        last = current;
                    }
                    else if (t[0] == "part" && current != null && (t.Length == 9 || t.Length == 12 || t.Length == 13))
                    {
                        var type = (PrimitiveType)Enum.Parse(typeof(PrimitiveType), t[2]);
                        float[] n = t.Skip(3).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                        GameObject part = GameObject.CreatePrimitive(type);
                        part.name = t[1];
                        part.transform.SetParent(current.transform, false);
                        part.transform.localPosition = new Vector3(n[0], n[1], n[2]);
                        part.transform.localScale = new Vector3(n[3], n[4], n[5]);
                        last = part;
                        if (n.Length >= 9)
                        {
                            Material mat = new Material(Shader.Find("HDRP/Lit")) { name = t[1] };
                            Color c = new Color(n[6], n[7], n[8], n.Length == 10 ? n[9] : 1f);
                            mat.SetColor("_BaseColor", c);
                            mat.color = c;
                            part.GetComponent<Renderer>().sharedMaterial = mat;
                        }
                    }
                    else if (t[0] == "component" && last != null && t.Length >= 2)
                    {
                        Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(t[1], false)).FirstOrDefault(x => x != null)
                            ?? throw new InvalidDataException("Unknown component type: " + t[1]);
                        Component c = last.AddComponent(type);
                        foreach (string pair in t.Skip(2))
                        {
                            int eq = pair.IndexOf('=');
                            var field = type.GetField(pair.Substring(0, eq)) ?? throw new InvalidDataException("Unknown field: " + pair);
                            field.SetValue(c, Convert.ChangeType(pair.Substring(eq + 1), field.FieldType, CultureInfo.InvariantCulture));
                        }
                    }
                    else throw new InvalidDataException("Bad bundle line: " + line);
                }
            }
            catch (Exception)
            {
                Object.DestroyImmediate(holder);
                return null;
            }
            return bundle;
        }

        /// <summary>Looks the prefab up by name, ignoring case as Unity does.</summary>
        public T LoadAsset<T>(string name) where T : Object
            => m_Prefabs.FirstOrDefault(p => p != null && string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase)) as T;

        public Object[] LoadAllAssets() => m_Prefabs.Where(p => p != null).ToArray<Object>();
    }

    /// <summary>Keeps the triggers that are set; no animation runs.</summary>
    public sealed class Animator : Behaviour
    {
        internal HashSet<string> m_Triggers = new HashSet<string>();
        internal override void ResetForClone() { m_Triggers = new HashSet<string>(); }
        public void SetTrigger(string name) => m_Triggers.Add(name);
        public void ResetTrigger(string name) => m_Triggers.Remove(name);
    }
}

// Stand-in for UnityEngine's Shader: a named shader asset that declares its material properties. Find returns one
// shared shader per name (any name is "supported"); PropertyToID hands out stable ids.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal enum ShaderPropertyKind
    {
        Color,
        Float,
        Texture,
        Vector
    }

    public sealed class Shader : Object
    {
        private static readonly object Lock = new object();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> IdNames = new List<string>();
        private static readonly Dictionary<string, Shader> ByName = new Dictionary<string, Shader>(StringComparer.Ordinal);

        // The properties the shader declares, by id. A material of this shader has these (and whatever is set on it).
        internal readonly Dictionary<int, ShaderPropertyKind> Properties = new Dictionary<int, ShaderPropertyKind>();

        private Shader()
        {
        }

        public bool isSupported
        {
            get { return true; }
        }

        public static int PropertyToID(string name)
        {
            name = name ?? "";
            lock (Lock)
            {
                if (!Ids.TryGetValue(name, out int id))
                {
                    id = IdNames.Count + 1;
                    Ids[name] = id;
                    IdNames.Add(name);
                }
                return id;
            }
        }

        internal static string NameOfId(int id)
        {
            lock (Lock)
            {
                return id >= 1 && id <= IdNames.Count ? IdNames[id - 1] : null;
            }
        }

        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            lock (Lock)
            {
                if (ByName.TryGetValue(name, out Shader found) && found != null)
                {
                    return found;
                }
            }
            Shader shader = new Shader();
            shader.name = name;
            shader.Declare(name);
            lock (Lock)
            {
                ByName[name] = shader;
            }
            return shader;
        }

        // The property set follows the family the name belongs to: particle shaders tint with _TintColor, the
        // mage-armour shell has its own controls, sprite and text shaders only a colour and a texture, the rest
        // are lit surface shaders.
        private void Declare(string name)
        {
            Add("_MainTex", ShaderPropertyKind.Texture);
            Add("_Color", ShaderPropertyKind.Color);
            if (name == "Icewindheim/MagicShell")
            {
                foreach (string f in new[] { "_Opacity", "_SweepY", "_DstBlend", "_FaceStrength", "_RimStrength",
                    "_PatternStrength", "_Push", "_UseArmorMask", "_HasArmorTex", "_HasArmorTex2" })
                {
                    Add(f, ShaderPropertyKind.Float);
                }
                Add("_ArmorTex", ShaderPropertyKind.Texture);
                Add("_ArmorTex2", ShaderPropertyKind.Texture);
                return;
            }
            if (name.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Add("_TintColor", ShaderPropertyKind.Color);
                Add("_InvFade", ShaderPropertyKind.Float);
                return;
            }
            if (name.StartsWith("Sprites/", StringComparison.Ordinal) || name.StartsWith("GUI/", StringComparison.Ordinal)
                || name.StartsWith("UI/", StringComparison.Ordinal))
            {
                return;
            }
            Add("_EmissionColor", ShaderPropertyKind.Color);
            Add("_BumpMap", ShaderPropertyKind.Texture);
            Add("_MetallicGlossMap", ShaderPropertyKind.Texture);
            Add("_EmissionMap", ShaderPropertyKind.Texture);
            Add("_Cutoff", ShaderPropertyKind.Float);
            Add("_Glossiness", ShaderPropertyKind.Float);
            Add("_Metallic", ShaderPropertyKind.Float);
            Add("_BumpScale", ShaderPropertyKind.Float);
        }

        private void Add(string property, ShaderPropertyKind kind)
        {
            Properties[PropertyToID(property)] = kind;
        }
    }
}

// Stand-in for UnityEngine's Material and MaterialPropertyBlock: a shader plus the colours, floats, textures and
// keywords set on it, given back as set. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // The values of one material or property block, by property id.
    internal sealed class PropertyStore
    {
        public readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        public readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        public readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();

        public bool IsEmpty
        {
            get { return Colors.Count == 0 && Floats.Count == 0 && Textures.Count == 0; }
        }

        public bool Has(int id)
        {
            return Colors.ContainsKey(id) || Floats.ContainsKey(id) || Textures.ContainsKey(id);
        }

        public PropertyStore Clone()
        {
            PropertyStore copy = new PropertyStore();
            copy.CopyFrom(this);
            return copy;
        }

        public void CopyFrom(PropertyStore other)
        {
            Clear();
            foreach (KeyValuePair<int, Color> kv in other.Colors) Colors[kv.Key] = kv.Value;
            foreach (KeyValuePair<int, float> kv in other.Floats) Floats[kv.Key] = kv.Value;
            foreach (KeyValuePair<int, Texture> kv in other.Textures) Textures[kv.Key] = kv.Value;
        }

        public void Clear()
        {
            Colors.Clear();
            Floats.Clear();
            Textures.Clear();
        }
    }

    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int TintColorId = Shader.PropertyToID("_TintColor");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        private Shader _shader;
        private PropertyStore _values = new PropertyStore();
        private List<string> _keywords = new List<string>();
        // The instance the collections above belong to; a field-by-field copy of this material gets its own.
        private int _owner;

        public Material(Shader shader)
        {
            _shader = shader;
            name = "";
            _owner = GetInstanceID();
        }

        public Material(Material source)
        {
            _shader = source._shader;
            name = source.name;
            _values = source.Values.Clone();
            _keywords = new List<string>(source.Keywords);
            _owner = GetInstanceID();
        }

        private PropertyStore Values
        {
            get
            {
                Own();
                return _values;
            }
        }

        private List<string> Keywords
        {
            get
            {
                Own();
                return _keywords;
            }
        }

        private void Own()
        {
            int id = GetInstanceID();
            if (_owner == id)
            {
                return;
            }
            _values = _values != null ? _values.Clone() : new PropertyStore();
            _keywords = _keywords != null ? new List<string>(_keywords) : new List<string>();
            _owner = id;
        }

        public Shader shader
        {
            get { return _shader; }
            set { _shader = value; }
        }

        public Color color
        {
            get { return GetColor(ColorId); }
            set { SetColor(ColorId, value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture(MainTexId); }
            set { SetTexture(MainTexId, value); }
        }

        public string[] shaderKeywords
        {
            get { return Keywords.ToArray(); }
            set
            {
                Keywords.Clear();
                if (value != null)
                {
                    foreach (string k in value.Where(k => !string.IsNullOrEmpty(k)).Distinct())
                    {
                        Keywords.Add(k);
                    }
                }
            }
        }

        public void EnableKeyword(string keyword)
        {
            if (!string.IsNullOrEmpty(keyword) && !Keywords.Contains(keyword))
            {
                Keywords.Add(keyword);
            }
        }

        public void DisableKeyword(string keyword)
        {
            Keywords.Remove(keyword);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return Keywords.Contains(keyword);
        }

        public bool HasProperty(string name)
        {
            return HasProperty(Shader.PropertyToID(name));
        }

        public bool HasProperty(int nameID)
        {
            // Here this is also true for any property set on the material that its shader does not
            // declare; Unity's HasProperty asks only the material's shader.
            return (_shader != null && _shader.Properties.ContainsKey(nameID)) || Values.Has(nameID);
        }

        public void SetColor(string name, Color value)
        {
            SetColor(Shader.PropertyToID(name), value);
        }

        public void SetColor(int nameID, Color value)
        {
            Values.Colors[nameID] = value;
        }

        public Color GetColor(string name)
        {
            return GetColor(Shader.PropertyToID(name));
        }

        public Color GetColor(int nameID)
        {
            if (Values.Colors.TryGetValue(nameID, out Color c))
            {
                return c;
            }
            if (nameID == ColorId)
            {
                return Color.white;
            }
            return nameID == TintColorId ? new Color(0.5f, 0.5f, 0.5f, 0.5f) : new Color(0f, 0f, 0f, 0f);
        }

        public void SetFloat(string name, float value)
        {
            SetFloat(Shader.PropertyToID(name), value);
        }

        public void SetFloat(int nameID, float value)
        {
            Values.Floats[nameID] = value;
        }

        public float GetFloat(string name)
        {
            return GetFloat(Shader.PropertyToID(name));
        }

        public float GetFloat(int nameID)
        {
            // A float never set here gives 0, whatever its shader declares; in Unity a material
            // made from a shader starts with that shader's default values, so GetFloat returns the
            // default.
            return Values.Floats.TryGetValue(nameID, out float f) ? f : 0f;
        }

        public void SetTexture(string name, Texture value)
        {
            SetTexture(Shader.PropertyToID(name), value);
        }

        public void SetTexture(int nameID, Texture value)
        {
            Values.Textures[nameID] = value;
        }

        public Texture GetTexture(string name)
        {
            return GetTexture(Shader.PropertyToID(name));
        }

        public Texture GetTexture(int nameID)
        {
            return Values.Textures.TryGetValue(nameID, out Texture t) ? t : null;
        }

        // The texture slots: those the shader declares, then any other texture set on the material.
        public string[] GetTexturePropertyNames()
        {
            List<int> ids = new List<int>();
            if (_shader != null)
            {
                ids.AddRange(_shader.Properties.Where(kv => kv.Value == ShaderPropertyKind.Texture).Select(kv => kv.Key));
            }
            ids.AddRange(Values.Textures.Keys.Where(id => !ids.Contains(id)));
            return ids.Select(Shader.NameOfId).ToArray();
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore Store = new PropertyStore();

        public bool isEmpty
        {
            get { return Store.IsEmpty; }
        }

        public void Clear()
        {
            Store.Clear();
        }

        public void SetColor(string name, Color value)
        {
            SetColor(Shader.PropertyToID(name), value);
        }

        public void SetColor(int nameID, Color value)
        {
            Store.Colors[nameID] = value;
        }

        public void SetFloat(int nameID, float value)
        {
            Store.Floats[nameID] = value;
        }
    }
}

// Stand-in for UnityEngine's LayerMask: a bit mask of layers, with the game's layer names in a fixed table.
using System;

namespace UnityEngine
{
    public struct LayerMask
    {
        private static readonly string[] _names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "smoke", ""
        };

        private int _mask;

        public int value
        {
            get => _mask;
            set => _mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask._mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(_names, layerName);
        }

        public static string LayerToName(int layer)
        {
            return layer >= 0 && layer < _names.Length ? _names[layer] : "";
        }

        /// <summary>
        /// A null array makes the foreach below throw NullReferenceException, whereas Unity's
        /// GetMask checks first and throws ArgumentNullException.
        /// </summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}

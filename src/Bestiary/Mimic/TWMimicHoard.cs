/*
 * Stores the contents of the chest a mimic posed as in its ZDO and drops those items around the
 * body when it dies. Serialize writes an inventory as 'prefab:stack:quality' entries joined by
 * ';', and Parse reads that text back, skipping bad entries. Awake adds OnDeath to the Character's
 * death callback and OnDestroy removes it again. OnDeath reads the HoardKey string, empties it,
 * and spawns one item drop per parsed entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace FennoTia.Bestiary.Mimic
{
    /// <summary>
    /// The contents of the chest a mimic posed as, kept in its ZDO ("prefab:stack:quality;...")
    /// and dropped where it dies.
    /// </summary>
    public sealed class TWMimicHoard : MonoBehaviour
    {
        internal const string HoardKey = "TW_mimicHoard";

        private Character _character;

        private void Awake()
        {
            _character = GetComponent<Character>();
            // OnDestroy removes a new Action for the same method; Delegate.Remove matches on
            // target and method, so that call takes this handler off again.
            if (_character != null) _character.m_onDeath = (Action)Delegate.Combine(_character.m_onDeath, new Action(OnDeath));
        }

        private void OnDestroy()
        {
            if (_character != null) _character.m_onDeath = (Action)Delegate.Remove(_character.m_onDeath, new Action(OnDeath));
        }

        /// <summary>The hoard text of an inventory; items without a prefab are left out.</summary>
        internal static string Serialize(Inventory inventory)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // The item is rebuilt later from its prefab name alone, so an item without a drop
                // prefab cannot be written.
                if (item == null || item.m_dropPrefab == null) continue;
                // The separator goes before every entry but the first, so two items give
                // 'Wood:10:1;Stone:5:1'.
                if (sb.Length > 0) sb.Append(';');
                sb.Append(item.m_dropPrefab.name).Append(':')
                  .Append(item.m_stack.ToString(CultureInfo.InvariantCulture)).Append(':')
                  .Append(item.m_quality.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>Prefab name, stack and quality of each hoard entry; malformed entries are skipped.</summary>
        internal static List<KeyValuePair<string, int[]>> Parse(string hoard)
        {
            List<KeyValuePair<string, int[]>> items = new List<KeyValuePair<string, int[]>>();
            if (string.IsNullOrEmpty(hoard)) return items;
            foreach (string entry in hoard.Split(';'))
            {
                string[] parts = entry.Split(':');
                // An entry needs exactly three parts and a non-empty name, so 'Wood:10' and ':5:1'
                // are both dropped.
                if (parts.Length != 3 || parts[0].Length == 0) continue;
                if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int stack) || stack < 1) continue;
                // An unreadable quality falls back to 1, and Max raises 0 or a negative value to
                // 1, so 'Wood:10:x' and 'Wood:10:0' both give stack 10, quality 1.
                if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int quality)) quality = 1;
                items.Add(new KeyValuePair<string, int[]>(parts[0], new[] { stack, Mathf.Max(1, quality) }));
            }
            return items;
        }

        private void OnDeath()
        {
            ZNetView nview = _character.m_nview;
            // Only the owner of the network view drops the hoard, so every other peer that sees
            // the death does nothing; ZNetScene is needed to look each prefab up by name.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || ZNetScene.instance == null) return;
            ZDO zdo = nview.GetZDO();
            string hoard = zdo.GetString(HoardKey, "");
            // Cleared first, so the hoard drops once.
            zdo.Set(HoardKey, "");
            foreach (KeyValuePair<string, int[]> entry in Parse(hoard))
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(entry.Key);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                // The clone keeps the stack and quality set below off the prefab's own item data.
                ItemDrop.ItemData data = drop.m_itemData.Clone();
                data.m_dropPrefab = prefab;
                data.m_stack = entry.Value[0];
                data.m_quality = entry.Value[1];
                // Each drop lands at a random point within 0.6 m of the body's center, on the
                // horizontal plane, with a random yaw, so the items do not all appear on one spot.
                Vector2 ring = UnityEngine.Random.insideUnitCircle * 0.6f;
                ItemDrop.DropItem(data, 0, _character.GetCenterPoint() + new Vector3(ring.x, 0f, ring.y),
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            }
        }
    }
}

using System.Linq;
using HarmonyLib;
using FennoTia.Core;
using FennoTia.Spells;
using UnityEngine;

// PLACEHOLDER ART: the race parts come from the race bundle, which is not part of this build. The
// Dragonborn head hung under "tw_racelook" is RaceLooks.DragonModel's blank placeholder, so nothing
// is drawn; the body height, the head tracking and the helmet hiding work as they would with the art.

namespace FennoTia.Features
{
    /// <summary>
    /// On every player: the owner publishes its race on the ZDO, and each client shows that race:
    /// the body scaled to the race height, the race parts under a "tw_racelook" child below the
    /// helmet's parent (the Dragonborn head), and the worn helmet hidden where the race head or Mage
    /// Armor's conjured helm takes its place. It also tracks the head bone for breath weapons.
    /// </summary>
    public sealed class RaceLooksDriver : MonoBehaviour
    {
        internal const string AnchorName = "tw_racelook";

        Player _p;
        VisEquipment _vis;
        RaceId _shown = RaceId.None;
        Transform _visual;
        Vector3 _baseScale;
        GameObject _anchor, _part;
        GameObject _helmetSeen;
        Transform _head;
        // The head bone's rotation into the body's facing, taken when the head is found.
        Quaternion _headToBody = Quaternion.identity;

        void Awake()
        {
            _p = GetComponent<Player>();
            _vis = GetComponent<VisEquipment>();
        }

        void Update()
        {
            if (_p == null || _p.m_nview == null || !_p.m_nview.IsValid()) return;
            RaceId race = RaceLooks.VisualRaceOf(_p);
            if (_p == Player.m_localPlayer && _p.m_nview.IsOwner())
            {
                // Only the owner writes the race; other clients read it in VisualRaceOf.
                if (_p.m_nview.GetZDO().GetInt(RaceLooks.RaceKey, 0) != (int)race) _p.m_nview.GetZDO().Set(RaceLooks.RaceKey, (int)race);
            }
            bool on = RaceLooks.Enabled != null && RaceLooks.Enabled.Value && !Headless.Active;
            RaceId want = on ? race : RaceId.None;
            if (want != _shown) Apply(want);
        }

        void LateUpdate()
        {
            // A helmet put on or taken off makes a new helmet instance, which is hidden or shown again.
            GameObject helmet = _vis != null ? _vis.m_helmetItemInstance : null;
            if (helmet != _helmetSeen) SyncHelmetNow();
        }

        void Apply(RaceId race)
        {
            Clear();
            Transform visual = _p.GetVisual() != null ? _p.GetVisual().transform : null;
            if (race != RaceId.None && visual != null)
            {
                _visual = visual;
                _baseScale = visual.localScale;
                visual.localScale = _baseScale * RaceLooks.HeightOf(race);
                if (race == RaceId.Dragonborn) AttachDragonHead();
                TWLog.Debug("[Races] " + _p.GetPlayerName() + " shows " + race);
            }
            // Without a visual yet, the race is tried again next frame.
            _shown = visual != null ? race : RaceId.None;
            SyncHelmetNow();
        }

        void AttachDragonHead()
        {
            Transform parent = _vis != null && _vis.m_helmet != null ? _vis.m_helmet.parent : Head;
            GameObject model = RaceLooks.DragonModel(out string why);
            if (parent == null || model == null)
            {
                TWLog.Debug("[Races] Dragonborn keep the vanilla cut: " + (model == null ? why : "no head bone"));
                return;
            }
            _anchor = new GameObject(AnchorName);
            _anchor.transform.SetParent(parent, false);
            _part = Instantiate(model, _anchor.transform, false);
            _part.SetActive(true);
        }

        void Clear()
        {
            if (_anchor != null) Destroy(_anchor);
            _anchor = null;
            _part = null;
            if (_visual != null) _visual.localScale = _baseScale;
            _visual = null;
            _shown = RaceId.None;
        }

        /// <summary>
        /// Shows or hides the worn helmet now: hidden under the race head, or while Mage Armor's
        /// conjured helm replaces it; shown otherwise. Its armor counts either way.
        /// </summary>
        internal void SyncHelmetNow()
        {
            GameObject helmet = _vis != null ? _vis.m_helmetItemInstance : null;
            _helmetSeen = helmet;
            if (helmet == null) return;
            MageArmorShellDriver shell = GetComponent<MageArmorShellDriver>();
            bool hide = _part != null || (shell != null && shell.HidesHelmet);
            foreach (Renderer r in helmet.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = hide;
        }

        /// <summary>The head bone of the player's visual, found once (RaceLooks.PickHeadBone).</summary>
        Transform Head
        {
            get
            {
                if (_head != null) return _head;
                GameObject visual = _p != null ? _p.GetVisual() : null;
                if (visual == null) return null;
                Transform root = visual.transform;
                Transform[] all = root.GetComponentsInChildren<Transform>(true);
                int pick = RaceLooks.PickHeadBone(all.Select(b => b.name).ToList(),
                    all.Select(b => RaceLooks.Depth(b, root)).ToList(), null);
                if (pick < 0) return null;
                _head = all[pick];
                _headToBody = Quaternion.Inverse(_head.rotation) * _p.transform.rotation;
                return _head;
            }
        }

        /// <summary>
        /// The mouth and look of a player, from the head bone. When the head is tracked, live is
        /// true and so is the result: the mouth sits at the front of the race head (or a little out
        /// from the head bone) and the look follows the head. Otherwise the mouth is a little in
        /// front of the eyes, along the body's facing.
        /// </summary>
        internal static bool TryMouth(Player p, out Vector3 mouth, out Vector3 look, out bool live)
        {
            live = false;
            if (p == null)
            {
                mouth = Vector3.zero;
                look = Vector3.forward;
                return false;
            }
            RaceLooksDriver d = p.GetComponent<RaceLooksDriver>();
            Transform head = d != null ? d.Head : null;
            if (head == null)
            {
                look = p.transform.forward;
                mouth = BreathRules.FallbackMouth(p.GetEyePoint(), look);
                return false;
            }
            look = head.rotation * d._headToBody * Vector3.forward;
            Renderer face = d._part != null ? d._part.GetComponentInChildren<Renderer>() : null;
            mouth = face != null
                ? BreathRules.MouthPoint(face.bounds.center, face.bounds.extents, look)
                : BreathRules.FallbackMouth(head.position, look);
            live = true;
            return true;
        }

        void OnDestroy() => Clear();
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    static class RaceLooksAwake
    {
        /// <summary>Every player gets a driver, remote ones included, so each client shows their race.</summary>
        static void Postfix(Player __instance) => __instance.gameObject.AddComponent<RaceLooksDriver>();
    }
}

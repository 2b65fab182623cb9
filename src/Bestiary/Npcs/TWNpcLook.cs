using UnityEngine;

namespace FennoTia.Bestiary.Npcs
{
    /// <summary>
    /// Rolls an NPC's look once, on the owner at its first spawn, keeps it in the ZDO, and puts it
    /// on the body's equipment visuals (body model, skin tone, hair, beard and hair colour), which
    /// share it with the other peers through the ZDO as they do for players.
    /// </summary>
    public sealed class TWNpcLook : MonoBehaviour
    {
        internal const string DoneKey = "TW_lookDone";
        internal const string ModelKey = "TW_lookModel";
        internal const string HairKey = "TW_lookHair";
        internal const string BeardKey = "TW_lookBeard";
        internal const string SkinKey = "TW_lookSkin";
        internal const string HairColorKey = "TW_lookHairColor";

        // Public fields, so a spawned copy carries the ranges of its prefab.
        public float m_femaleChance = 0.5f;
        public Vector3[] m_skinTones = new Vector3[0];
        public string[] m_maleHair = new string[0];
        public string[] m_femaleHair = new string[0];
        public string[] m_maleBeard = new string[0];
        public Vector3[] m_hairColors = new Vector3[0];

        internal void Set(HumanoidNpcLook look)
        {
            m_femaleChance = look.FemaleChance;
            m_skinTones = look.SkinTones ?? new Vector3[0];
            m_maleHair = look.MaleHair ?? new string[0];
            m_femaleHair = look.FemaleHair ?? new string[0];
            m_maleBeard = look.MaleBeard ?? new string[0];
            m_hairColors = look.HairColors ?? new Vector3[0];
        }

        private void Start()
        {
            ZNetView nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            ZDO zdo = nview.GetZDO();
            if (!zdo.GetBool(DoneKey, false)) Roll(zdo);
            Apply(zdo);
        }

        private void Roll(ZDO zdo)
        {
            bool female = Random.value < m_femaleChance;
            zdo.Set(ModelKey, female ? 1 : 0);
            zdo.Set(HairKey, Pick(female ? m_femaleHair : m_maleHair) ?? "");
            zdo.Set(BeardKey, female ? "" : Pick(m_maleBeard) ?? "");
            if (m_skinTones.Length > 0) zdo.Set(SkinKey, m_skinTones[Random.Range(0, m_skinTones.Length)]);
            // Without listed colours the hair is a natural shade between dark brown and blond.
            Vector3 hairColor = m_hairColors.Length > 0
                ? m_hairColors[Random.Range(0, m_hairColors.Length)]
                : Vector3.Lerp(new Vector3(0.25f, 0.17f, 0.1f), new Vector3(1f, 0.85f, 0.55f), Random.value);
            zdo.Set(HairColorKey, hairColor);
            zdo.Set(DoneKey, true);
        }

        /// <summary>Copies a rolled look from one NPC's ZDO to another's (the hag's decoys).</summary>
        internal static void CopyLook(ZDO from, ZDO to)
        {
            if (from == null || to == null || !from.GetBool(DoneKey, false)) return;
            to.Set(ModelKey, from.GetInt(ModelKey, 0));
            to.Set(HairKey, from.GetString(HairKey, ""));
            to.Set(BeardKey, from.GetString(BeardKey, ""));
            to.Set(SkinKey, from.GetVec3(SkinKey, Vector3.one));
            to.Set(HairColorKey, from.GetVec3(HairColorKey, Vector3.one));
            to.Set(DoneKey, true);
        }

        private void Apply(ZDO zdo)
        {
            VisEquipment vis = GetComponent<VisEquipment>();
            if (vis == null || !zdo.GetBool(DoneKey, false)) return;
            vis.SetModel(zdo.GetInt(ModelKey, 0));
            vis.SetHairItem(zdo.GetString(HairKey, ""));
            vis.SetBeardItem(zdo.GetString(BeardKey, ""));
            vis.SetSkinColor(zdo.GetVec3(SkinKey, Vector3.one));
            vis.SetHairColor(zdo.GetVec3(HairColorKey, Vector3.one));
        }

        private static string Pick(string[] list)
        {
            return list != null && list.Length > 0 ? list[Random.Range(0, list.Length)] : null;
        }
    }
}

using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Features
{
    /// <summary>
    /// The Warlock's pact familiar: a tamed TW_PactHound summoned at the player's side, once per
    /// short rest. It follows the Warlock and stays until it dies.
    /// </summary>
    internal static class Familiar
    {
        internal const string Prefab = "TW_PactHound";

        private static Character _familiar;

        /// <summary>The familiar is summoned and alive.</summary>
        internal static bool Alive => _familiar != null && !_familiar.IsDead();

        internal static bool Summon(Player p, out string fail)
        {
            fail = null;
            if (Alive)
            {
                fail = "Your familiar is already at your side.";
                return false;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Prefab) : null;
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                TWLog.Warn("[Features] familiar prefab '" + Prefab + "' missing");
                fail = "Your familiar does not answer.";
                return false;
            }
            // The use is spent only once the familiar can come.
            if (!CharacterApi.TrySpendFeature("pact_familiar", 1))
            {
                fail = "Find Familiar is used up until you take a short rest.";
                return false;
            }
            Vector3 pos = p.transform.position + p.transform.forward * 2f;
            GameObject go = Object.Instantiate(prefab, pos, p.transform.rotation);
            Character c = go.GetComponent<Character>();
            c.SetTamed(true);
            Tameable tame = go.GetComponent<Tameable>();
            if (tame != null) tame.Command(p, false);
            _familiar = c;
            TWLog.Info("[Features] pact familiar summoned");
            FeatureUi.Toast("Your familiar answers the pact.");
            return true;
        }
    }
}

// Stand-in for Jotunn's CustomRecipe: a recipe whose ingredients are named by item prefab and resolved to the
// registered items when the recipe is registered (the Requirement objects themselves are kept).
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        public Recipe Recipe { get; set; }
        private readonly RequirementConfig[] _requirements;

        public CustomRecipe(Recipe recipe, RequirementConfig[] requirements)
        {
            Recipe = recipe;
            _requirements = requirements;
        }

        /// <summary>Each ingredient's item prefab by its name; false when one is unknown.</summary>
        public bool ResolveRequirements()
        {
            bool all = true;
            for (int i = 0; i < Recipe.m_resources.Length; i++)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(_requirements[i].Item);
                Recipe.m_resources[i].m_resItem = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                all &= Recipe.m_resources[i].m_resItem != null;
            }
            return all;
        }
    }
}

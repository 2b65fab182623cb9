// Stand-in for Jotunn's CreatureConfig: the spawn rules a custom creature is made with.
using System.Collections.Generic;

namespace Jotunn.Configs
{
    public class CreatureConfig
    {
        private readonly List<SpawnConfig> _spawnConfigs = new List<SpawnConfig>();

        public void AddSpawnConfig(SpawnConfig spawnConfig)
        {
            _spawnConfigs.Add(spawnConfig);
        }

        public List<SpawnSystem.SpawnData> GetSpawns()
        {
            return _spawnConfigs.ConvertAll(c => c.GetSpawnData());
        }
    }
}

// Stand-in for the game's enemy director: setups with rarity, picking, spawning and noises.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RarityPreset : ScriptableObject
{
    public float chance = 100f;
}

// One prefab a setup spawns; PrefabName is the prefab's name.
public class PrefabRef
{
    public string PrefabName = "";
    public GameObject Prefab;
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public RarityPreset rarityPreset;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake() => instance = this;

    // Picks one setup from the list, weighted by each setup's rarity chance, into enemyList.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickEnemies(List<EnemySetup> _enemiesList)
    {
        float total = 0f;
        foreach (var setup in _enemiesList)
        {
            if (setup == null) continue;
            float chance = Chance(setup);
            total += chance;
            GameLog.Write($"EnemyDirector pool: '{setup.name}' chance {chance:0.##}");
        }
        if (total <= 0f) { GameLog.Write("EnemyDirector picked nothing"); return; }
        float roll = Random.Range(0f, total);
        foreach (var setup in _enemiesList)
        {
            if (setup == null) continue;
            roll -= Chance(setup);
            if (roll > 0f) continue;
            enemyList.Add(setup);
            GameLog.Write($"EnemyDirector picked '{setup.name}'");
            return;
        }
    }

    private static float Chance(EnemySetup setup) => setup.rarityPreset != null ? Mathf.Max(0f, setup.rarityPreset.chance) : 100f;

    // Instantiates each prefab of the setup at a point (under an EnemyParent) and spawns it;
    // returns the first EnemyParent.
    public EnemyParent SpawnEnemy(EnemySetup setup, Vector3 position)
    {
        EnemyParent first = null;
        foreach (var spawn in setup.spawnObjects)
        {
            if (spawn == null || spawn.Prefab == null) continue;
            var go = Instantiate(spawn.Prefab, position, Quaternion.identity);
            go.name = spawn.PrefabName.Length > 0 ? spawn.PrefabName : spawn.Prefab.name;
            var parent = go.GetComponent<EnemyParent>();
            if (parent == null)
            {
                var root = new GameObject(go.name);
                root.transform.position = position;
                go.transform.SetParent(root.transform, true);
                parent = root.AddComponent<EnemyParent>();
            }
            go.SetActive(true);
            parent.FindParts();
            enemiesSpawned.Add(parent);
            parent.Spawn(position);
            if (first == null) first = parent;
        }
        return first;
    }

    // A noise: every spawned enemy whose investigate state reaches the point hears it.
    public void SetInvestigate(Vector3 position, float radius)
    {
        GameLog.Write($"Noise at {GameLog.Pos(position)} (radius {radius:F0})");
        foreach (var parent in enemiesSpawned)
        {
            if (parent == null || !parent.Spawned || parent.Enemy == null || !parent.Enemy.HasStateInvestigate) continue;
            if (parent.Enemy.StateInvestigate.Set(position, radius))
                GameLog.Write($"Enemy '{parent.enemyName}' heard the noise");
        }
    }
}

// Stand-in for the game's own assembly (global namespace and GameNetcodeStuff): the content types,
// the ship, the round, the menu, saving and scrap. Plain bodies that do the game's part of each flow
// that MoonTiers hooks. Hooked methods are kept from inlining, so a patch is never bypassed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int levelID;
    public string sceneName;
    public string riskLevel;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    /// <summary>The scrap count is rolled from minScrap up to maxScrap, maxScrap left out.</summary>
    public int minScrap;
    public int maxScrap;
    public int minTotalScrapValue;
    public int maxTotalScrapValue;
    public float factorySizeMultiplier = 1f;
    public int maxEnemyPowerCount;
    public int maxOutsideEnemyPowerCount;
    public int maxDaytimeEnemyPowerCount;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    /// <summary>Interiors by their index in RoundManager.dungeonFlowTypes, with weights.</summary>
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public float PowerLevel;
    public int MaxCount;
}

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public int minValue;
    public int maxValue;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class IntWithRarity
{
    public int id;
    public int rarity;
}

/// <summary>An interior's layout asset; its name is the interior's asset name, such as Level1Flow.</summary>
public class DungeonFlow : ScriptableObject { }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;

    public void SetScrapValue(int setValueTo) { scrapValue = setValueTo; }
}

public class MenuManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class GameNetworkManager : MonoBehaviour
{
    public GameNetworkManager() { Instance = this; }

    public static GameNetworkManager Instance { get; private set; }
    public string currentSaveFileName = "LCSaveFile1";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        ES3.Save("GroupCredits", FindObjectOfType<Terminal>().groupCredits, currentSaveFileName);
    }

    /// <summary>A lost run: the save's values go back to their starting ones.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues()
    {
        ES3.DeleteKey("GroupCredits", currentSaveFileName);
    }
}

/// <summary>The ship. Created = awoken: the newest one is Instance.</summary>
public class StartOfRound : NetworkBehaviour
{
    public StartOfRound() { Instance = this; }

    public static StartOfRound Instance { get; private set; }
    /// <summary>What the ship's map screen shows, each time it is drawn.</summary>
    public static event Action<string> MapScreenRefreshed;

    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public bool inShipPhase = true;
    public string screenLevelDescription;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        currentLevel = levels.First(l => l.levelID == currentLevelID);
        SetMapScreenInfoToCurrentLevel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(int levelID)
    {
        currentLevelID = levelID;
        currentLevel = levels.First(l => l.levelID == levelID);
        SetMapScreenInfoToCurrentLevel();
    }

    /// <summary>The terminal asks the server to route; newGroupCreditsAmount is the credits after paying.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        ChangeLevelClientRpc(levelID, newGroupCreditsAmount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevelClientRpc(int levelID, int newGroupCreditsAmount)
    {
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
        ChangeLevel(levelID);
    }

    /// <summary>The crew was fired: the ship starts over with the starting credits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        Terminal terminal = FindObjectOfType<Terminal>();
        terminal.groupCredits = terminal.startingCredits;
    }

    public void SetMapScreenInfoToCurrentLevel()
    {
        screenLevelDescription = $"Orbiting: {currentLevel.PlanetName}\nHazard Level: {currentLevel.riskLevel}";
        MapScreenRefreshed?.Invoke(screenLevelDescription);
    }
}

/// <summary>The round on a moon: its level, its interior and its scrap. Created = awoken.</summary>
public class RoundManager : NetworkBehaviour
{
    public RoundManager() { Instance = this; }

    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public DungeonFlow[] dungeonFlowTypes;
    public int currentDungeonType = -1;
    public float mapSizeMultiplier = 1f;
    /// <summary>Item values are rolled raw and multiplied by this.</summary>
    public float scrapValueMultiplier = 0.4f;
    public List<GrabbableObject> scrapObjects = new List<GrabbableObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        foreach (GrabbableObject scrap in scrapObjects) scrap.GetComponent<NetworkObject>().Despawn();
        scrapObjects.Clear();
    }

    /// <summary>Picks the interior by weight and sizes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor()
    {
        IntWithRarity[] flows = currentLevel.dungeonFlowTypes.Where(f => f != null && f.rarity > 0).ToArray();
        int roll = UnityEngine.Random.Range(0, flows.Sum(f => f.rarity));
        currentDungeonType = flows.FirstOrDefault(f => (roll -= f.rarity) < 0)?.id ?? 0;
        mapSizeMultiplier = currentLevel.factorySizeMultiplier;
    }

    /// <summary>Rolls the count, picks items by rarity, rolls their values, spawns them and syncs the values.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        SpawnableItemWithRarity[] pool = currentLevel.spawnableScrap.Where(s => s?.spawnableItem != null && s.rarity > 0).ToArray();
        int count = pool.Length == 0 ? 0 : UnityEngine.Random.Range(currentLevel.minScrap, currentLevel.maxScrap);
        var refs = new List<NetworkObjectReference>();
        var values = new List<int>();
        for (int i = 0; i < count; i++)
        {
            int roll = UnityEngine.Random.Range(0, pool.Sum(s => s.rarity));
            Item item = pool.First(s => (roll -= s.rarity) < 0).spawnableItem;
            var piece = new GameObject(item.itemName);
            NetworkObject net = piece.AddComponent<NetworkObject>();
            piece.AddComponent<GrabbableObject>().itemProperties = item;
            net.Spawn();
            scrapObjects.Add(piece.GetComponent<GrabbableObject>());
            refs.Add(net);
            values.Add((int)(UnityEngine.Random.Range(item.minValue, item.maxValue) * scrapValueMultiplier));
        }
        SyncScrapValuesClientRpc(refs.ToArray(), values.ToArray());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
            if (spawnedScrap[i].TryGet(out NetworkObject net)) net.GetComponent<GrabbableObject>().SetScrapValue(allScrapValue[i]);
    }
}

namespace GameNetcodeStuff
{
    /// <summary>The game's player; MoonTiers names its namespace only.</summary>
    public class PlayerControllerB : NetworkBehaviour { }
}

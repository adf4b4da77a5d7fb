// Stand-in for the game's level and round managers: level points, rooms, GameDirector, RoundDirector, MetaManager, AssetManager.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Awake methods publish each manager as its static instance, so the last one awakened wins.
/// LevelGenerator collects all LevelPoints, including inactive ones; each LevelPoint also adds
/// itself, removes itself on destroy, and on Start takes the first active RoomVolume whose collider
/// bounds hold its position.
/// </summary>
public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake()
    {
        Instance = this;
        foreach (var point in FindObjectsOfType<LevelPoint>(true))
            if (!LevelPathPoints.Contains(point)) LevelPathPoints.Add(point);
    }
}

// A point enemies walk to; it registers itself with the level and finds the room it stands in.
public class LevelPoint : MonoBehaviour
{
    public RoomVolume Room;

    private void Awake()
    {
        if (LevelGenerator.Instance != null && !LevelGenerator.Instance.LevelPathPoints.Contains(this))
            LevelGenerator.Instance.LevelPathPoints.Add(this);
    }

    private void Start()
    {
        if (Room != null) return;
        foreach (var room in FindObjectsOfType<RoomVolume>())
            foreach (var c in room.GetComponentsInChildren<Collider>())
                if (c.bounds.Contains(transform.position)) { Room = room; return; }
    }

    private void OnDestroy()
    {
        if (LevelGenerator.Instance != null) LevelGenerator.Instance.LevelPathPoints.Remove(this);
    }
}

// A room's volume (its colliders sit on the "RoomVolume" layer); Module is the level piece it belongs to.
public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public Module Module;
}

public class Module : MonoBehaviour { }

public class CameraShake : MonoBehaviour
{
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) { }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public CameraShake CameraShake;
    public CameraShake CameraImpact;

    private void Awake()
    {
        instance = this;
        if (CameraShake == null) CameraShake = gameObject.AddComponent<CameraShake>();
        if (CameraImpact == null) CameraImpact = gameObject.AddComponent<CameraShake>();
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public bool allExtractionPointsCompleted;

    private void Awake() => instance = this;
}

public class SemiColor
{
    public Color color;
}

// The player colours.
public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    public List<SemiColor> colors = new List<SemiColor>();

    private void Awake()
    {
        instance = this;
        if (colors.Count > 0) return;
        foreach (var c in new[] { Color.white, Color.red, Color.green, Color.blue, Color.yellow })
            colors.Add(new SemiColor { color = c });
    }
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public AnimationCurve animationCurveImpact = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    private void Awake() => instance = this;
}

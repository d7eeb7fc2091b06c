// Stand-in for the game's own types that the plug-in uses: the hero, the player's data, the game
// and UI managers, input, currency, the teleport map and the parts of a bench. A plain game: scenes
// are empty but for the rooms listed in GameManager, which hold one of the game's benches.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public class HeroControllerStates
{
    public bool onGround = true;
    public bool facingRight = true;
    public bool nearBench;
}

public class HeroController : MonoBehaviour
{
    public static HeroController instance { get; private set; }
    public HeroControllerStates cState = new HeroControllerStates();
    private readonly List<object> inputBlockers = new List<object>();

    public bool acceptingInput => inputBlockers.Count == 0;

    public void AddInputBlocker(object blocker) => inputBlockers.Add(blocker);
    public void RemoveInputBlocker(object blocker) => inputBlockers.Remove(blocker);

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        cState.nearBench = FindObjectsOfType<RestBench>()
            .Any(b => b.enabled && Vector3.Distance(b.transform.position, transform.position) <= 2f);
    }
}

public class PlayerData
{
    public static PlayerData instance = new PlayerData();
    public string respawnScene = GameManager.StartScene;
    public string respawnMarkerName;
    public int respawnType;
    public int shards;
}

public enum CurrencyType { Shard }

public static class CurrencyManager
{
    public static int GetCurrencyAmount(CurrencyType type) => PlayerData.instance.shards;

    public static void TakeCurrency(int amount, CurrencyType type, bool showCounter) =>
        PlayerData.instance.shards -= amount;
}

public static class SceneTeleportMap
{
    public class SceneInfo
    {
        public List<string> RespawnPoints = new List<string>();
    }

    private static readonly Dictionary<string, SceneInfo> map = new Dictionary<string, SceneInfo>();

    public static Dictionary<string, SceneInfo> GetTeleportMap() => map;

    public static void AddRespawnPoint(string sceneName, string respawnPoint)
    {
        if (!map.ContainsKey(sceneName)) map[sceneName] = new SceneInfo();
        map[sceneName].RespawnPoints.Add(respawnPoint);
    }
}

public class RestBench : MonoBehaviour { }

public class RespawnMarker : MonoBehaviour
{
    public bool respawnFacingRight;
}

public class RespawnTrigger : MonoBehaviour
{
    public int respawnType;
}

public class GameManager : MonoBehaviour
{
    public const string MenuScene = "Menu_Title";
    public const string StartScene = "Tut_01";
    // Rooms that hold one of the game's benches.
    private static readonly string[] BenchRooms = { "Weave_07", "Bone_04" };

    public static GameManager instance { get; private set; }
    public string sceneName => SceneManager.GetActiveScene().name;

    private void Awake()
    {
        instance = this;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadScene(string destScene) => SceneManager.LoadScene(destScene);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDead() => StartCoroutine(Respawn());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReturnToMainMenu()
    {
        if (HeroController.instance != null) Destroy(HeroController.instance.gameObject);
        LoadScene(MenuScene);
    }

    // Loads the respawn scene and puts the hero at its respawn marker, once the scene's objects
    // are there.
    public IEnumerator Respawn()
    {
        var data = PlayerData.instance;
        LoadScene(data.respawnScene);
        yield return new WaitUntil(() => sceneName == data.respawnScene);
        yield return null;
        var marker = GameObject.Find(data.respawnMarkerName ?? "");
        var hero = HeroController.instance;
        hero.transform.position = marker != null ? marker.transform.position : Vector3.zero;
        hero.cState.facingRight = marker?.GetComponent<RespawnMarker>()?.respawnFacingRight ?? true;
        hero.cState.onGround = true;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (!BenchRooms.Contains(scene.name)) return;
        var bench = new GameObject("RestBench");
        SceneManager.MoveGameObjectToScene(bench, scene);
        bench.transform.position = new Vector3(30f, 12f);
        bench.AddComponent<RestBench>();
        bench.AddComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D(192, 96), new Rect(0f, 0f, 192f, 96f), new Vector2(0.5f, 0.5f), 64f);
        bench.AddComponent<RespawnMarker>();
        bench.AddComponent<RespawnTrigger>().respawnType = 1;
        bench.AddComponent<BoxCollider2D>();
        foreach (var childName in new[] { "Lit", "Particle B", "Particle F" })
        {
            new GameObject(childName).transform.SetParent(bench.transform, false);
        }
    }
}

public class UIManager : MonoBehaviour
{
    public static UIManager instance { get; private set; }

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartNewGame()
    {
        PlayerData.instance = new PlayerData();
        SpawnHero();
        GameManager.instance.LoadScene(GameManager.StartScene);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContinueGame()
    {
        SpawnHero();
        GameManager.instance.StartCoroutine(GameManager.instance.Respawn());
    }

    private static void SpawnHero()
    {
        if (HeroController.instance == null)
        {
            var hero = new GameObject("Hero");
            DontDestroyOnLoad(hero);
            hero.AddComponent<HeroController>();
        }
        HeroController.instance.transform.position = Vector3.zero;
        HeroController.instance.cState = new HeroControllerStates();
    }
}

public class InputHandler : MonoBehaviour
{
    // The game's input: the cursor hides in play, and the arrow keys turn a hero that accepts input.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        SetCursorVisible(false);
        var hero = HeroController.instance;
        if (hero == null || !hero.acceptingInput) return;
        if (Input.GetKeyDown(KeyCode.LeftArrow)) hero.cState.facingRight = false;
        if (Input.GetKeyDown(KeyCode.RightArrow)) hero.cState.facingRight = true;
    }

    private void SetCursorVisible(bool value) => Cursor.visible = value;
}

/*
 * Lets the player hold a key to build a custom rest bench at their position for a shard cost, or
 * hold it near one of these benches to remove it, and keeps every such bench in a JSON file under
 * the BepInEx config folder. The bench object is cloned once from a RestBench found in a scene
 * loaded additively out of a game asset bundle; until that clone exists, Update and every spawn
 * path do nothing. After each scene load the saved entries for that scene are spawned from the
 * clone and registered as respawn points in SceneTeleportMap, while ModBenchPinManager keeps map
 * pins in step and BenchManagerUI offers rename, delete and teleport. A bench that is the current
 * respawn point is not removed outright but renamed with a temporary prefix and shown broken, then
 * purged once the respawn marker moves elsewhere. Harmony patches hook death, return to the main
 * menu, continue or new game, and input handling while the UI is open.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx.Configuration;
using System.Runtime.CompilerServices;
using BepInEx.Logging;        
using HarmonyLib;

[BepInPlugin("buildyourownbench", "Build Your Own Bench", "1.2.1")]
public partial class BuildYourOwnBench : BaseUnityPlugin
{
    /// <summary>
    /// Set in Awake from the plugin's logger; static so the static save, skin, cleanup and patch
    /// code can log as well.
    /// </summary>
    internal static ManualLogSource Log;

    /// <summary>
    /// Set in Awake; the Harmony postfixes use it to reach the instance methods LoadBenchesFromFile
    /// and RegisterAllBenchesInTeleportMap.
    /// </summary>
    public static BuildYourOwnBench Instance { get; private set; }
    /// <summary>
    /// Full path of BenchesBuilt.json in the BepInEx config folder, set in Awake; this one file
    /// holds the benches of every scene and is not kept per save slot.
    /// </summary>
    private static string _saveFilePath;
    /// <summary>
    /// Starting value only; AcquireBenchPrefabFromSceneBundle replaces it with the pixels-per-unit
    /// of the cloned bench's own sprite before the custom PNGs are loaded.
    /// </summary>
    private float pixelUnit = 100f;
    /// <summary>
    /// Loaded from the SpriteAsset folder beside the plugin DLL; stays null if the file is missing
    /// or cannot be decoded, and spawned benches then get a null sprite.
    /// </summary>
    private Sprite normalBenchSprite = null;
    private Sprite destroyedBenchSprite = null;
    /// <summary>
    /// Host object for ModBenchPinManager; created on continue or new game when absent and
    /// destroyed on return to the main menu, so each session starts with a fresh manager.
    /// </summary>
    public static GameObject pinManagerObject = null;
    /// <summary>
    /// Every saved bench across all scenes; replaced as a whole by LoadBenchesFromFile and written
    /// back by SaveBenchesToFile after each change.
    /// </summary>
    private static List<BenchData> _customBenches = new List<BenchData>();
    /// <summary>
    /// Set when the acquisition coroutine starts so later scene loads don't start another; it is
    /// never cleared in this class, so acquisition is attempted at most once per game run.
    /// </summary>
    private static bool hasStartedAcquisition = false;
    /// <summary>
    /// Name of the scene whose saved benches were spawned last; OnSceneLoaded compares against it
    /// to avoid spawning the same scene twice.
    /// </summary>
    public static string lastRecreatedScene = null;

    /// <summary>
    /// Hold-to-act state: building, destroying and the panic countdown each have a flag and a
    /// timer, and every key-down handler returns early while any flag is set, so only one action
    /// runs at a time.
    /// </summary>
    private bool _isBuilding = false;
    private float _buildTimer = 0f;
    private const float BUILD_TIME = 2.0f;
    private bool _isDestroying = false;
    private float _destroyTimer = 0f;
    private const float DESTROY_TIME = 1.0f;
    /// <summary>
    /// Chosen when destruction starts and cleared on cancel; the destroy particles are parented to
    /// it, and its object name is the bench ID used by FinalizeBenchDestruction.
    /// </summary>
    private GameObject _benchToDestroy = null;
    private bool _isPanicking = false;
    private float _panicTimer = 0f;
    private const float PANIC_TIME = 3.0f;
    /// <summary>
    /// The one effect currently playing, shared by build and destroy; cancelling stops it and
    /// destroys its object two seconds later so live particles can fade out.
    /// </summary>
    private ParticleSystem _activeParticles = null;
    /// <summary>
    /// Token passed to both AddInputBlocker and RemoveInputBlocker; using the same object for both
    /// lets the remove undo exactly the add.
    /// </summary>
    private static readonly object _inputBlocker = new object();
    /// <summary>
    /// Made once on first use by GetOrCreateParticleMaterial and reused by every later effect of
    /// the same kind.
    /// </summary>
    private static Material _buildParticleMaterial = null;
    private static Material _destroyParticleMaterial = null;
    /// <summary>
    /// Prefix added to a bench's ID when it is removed while it is the respawn point; such entries
    /// survive until CheckAndCleanupDestroyedMarkers sees the respawn marker move to another name.
    /// </summary>
    private const string DESTROYED_MARKER_PREFIX = "TEMP_DESTROYED_";
    /// <summary>
    /// Respawn marker name seen on the previous frame; a change away from a prefixed name triggers
    /// the purge of all prefixed entries.
    /// </summary>
    private static string _lastKnownRespawnMarker = null;
    /// <summary>
    /// Bound in Awake; every entry's Value is read at each use rather than cached in a field.
    /// </summary>
    private ConfigEntry<UnityEngine.KeyCode> BuildKey;
    private ConfigEntry<UnityEngine.KeyCode> PanicKey;
    private static ConfigEntry<int> ShardCost;
    private static ConfigEntry<int> BenchLimitPerScene;
    private static ConfigEntry<float> BenchYAxisOffset;
    private ConfigEntry<bool> PromptOnBuild;
    private ConfigEntry<UnityEngine.KeyCode> ToggleUIKey;
    private ConfigEntry<bool> EnableTeleport;
    /// <summary>
    /// Created lazily by the toggle key or by the build prompt and kept across scenes with
    /// DontDestroyOnLoad, so both paths share one UI object.
    /// </summary>
    private BenchManagerUI? _uiInstance;
    /// <summary>
    /// Built once by GetModSkin and cleared on return to the main menu so the next call builds it
    /// again.
    /// </summary>
    private static GUISkin? _modSkin = null;

    /// <summary>
    /// Primary bundle that AcquireBenchPrefabFromSceneBundle opens to find a RestBench; the path is
    /// fixed to the StandaloneWindows64 folder under StreamingAssets.
    /// </summary>
    private string bundlePath
    {
      get => Path.Combine(
          Application.streamingAssetsPath,
          "aa",
          "StandaloneWindows64",
          "scenes_scenes_scenes",
          "weave_07.bundle"
      );
    }

    /// <summary>
    /// Second bundle tried only when the primary one yields no AssetBundle.
    /// </summary>
    private string bundlePath_backup
    {
      get => Path.Combine(
          Application.streamingAssetsPath,
          "aa",
          "StandaloneWindows64",
          "scenes_scenes_scenes",
          "bone_04.bundle"
      );
    }

    /// <summary>
    /// Folder holding the plugin DLL; the SpriteAsset folder with both bench PNGs is looked up
    /// under it.
    /// </summary>
    private string modDir
    {
        get => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }

    /// <summary>
    /// Binds every config entry, sets up logging and the save path, subscribes to scene loads and
    /// applies every Harmony patch in this assembly. A patching exception is logged instead of
    /// thrown, so the plugin object stays alive even if the hooks fail.
    /// </summary>
    private void Awake()
    {
        Instance = this;

        ToggleUIKey = Config.Bind("Keybinds",
            "ToggleUIKey",
            KeyCode.F2,
            "Key to open and close the Modded Bench Manager UI."
        );

        EnableTeleport = Config.Bind("Cheat",
            "EnableTeleport",
            false,
            "When enabled, it will add an option in UI to allow player to teleport to a modded bench"
        );

        PanicKey = Config.Bind("Keybinds",
            "PanicButton",
            KeyCode.Backspace,
            "Hold this key for 3 seconds to trigger panic button if you get a black screen to force a scene reload."
        );

        BuildKey = Config.Bind("Keybinds",
            "BuildKey",
            UnityEngine.KeyCode.Z,
            "The key to hold on your keyboard or controller to build and destroy modded benches."
        );

        ShardCost = Config.Bind("Balance",
            "ShardCost",
            150,
            "How many shards are required to build a bench."
        );

        BenchLimitPerScene = Config.Bind("Balance",
            "BenchLimitPerScene",
            2,
            "How many modded bench you can build in one scene"
        );
        BenchYAxisOffset = Config.Bind("Customization",
            "BenchYAxisOffset",
            0.9f,
            "Offset used to adjust modded bench's Y Axis to fit the custom sprite. The bigger the value, the lower the modded bench will be when placed"
        );

        PromptOnBuild = Config.Bind("Customization",
            "PromptOnBuild",
            true,
            "Whether to display a prompt box to edit the name upon a bench is built. You can always edit the name in UI"
        );

        Log = this.Logger;
        _saveFilePath = Path.Combine(BepInEx.Paths.ConfigPath, "BenchesBuilt.json");
        // Removed again in OnDestroy; this handler both starts prefab acquisition and respawns
        // saved benches after each load.
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        try
        {
            new HarmonyLib.Harmony("buildyourownbench").PatchAll(typeof(BuildYourOwnBench).Assembly);
            Log.LogInfo("Build Your Own Bench Plugin Loaded");
        }
        catch (Exception e)
        {
            Log.LogError($"Failed to load plugin: {e}");
        }

    }

    /// <summary>
    /// Removes the scene-load handler added in Awake so a destroyed plugin object receives no more
    /// callbacks.
    /// </summary>
    private void OnDestroy()
    {
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    /// <summary>
    /// Runs the hold-to-act logic each frame: key-down starts building, destroying or the panic
    /// countdown, key-up cancels, and the active timer advances until its action completes. Nothing
    /// here runs until the hero exists and the bench prefab has been cloned.
    /// </summary>
    private void Update()
    {
        if (HeroController.instance == null || !BenchPrefabHolder.IsReady) return;

        var heroCtrl = HeroController.instance;

        // The UI object is made on the first press only; later presses just toggle it.
        if(Input.GetKeyDown(ToggleUIKey.Value))
        {
            if (_uiInstance == null)
            {
                GameObject uiObj = new GameObject("BenchManagerUI");
                UnityEngine.Object.DontDestroyOnLoad(uiObj);
                _uiInstance = uiObj.AddComponent<BenchManagerUI>();
                _uiInstance.Initialize(this);
            }
            _uiInstance.Toggle();
        }

        if (Input.GetKeyDown(BuildKey.Value))
        {
            // A second press while an action runs is ignored; this return also skips the rest of
            // this frame, marker cleanup included.
            if (_isBuilding || _isDestroying || _isPanicking) return;

            // Near a bench the key means destroy; otherwise building needs the hero on the ground,
            // and in midair nothing starts. Near a game bench this still picks destroy, which then
            // finds no modded bench and starts nothing.
            if (heroCtrl.cState.nearBench)
            {
                StartBenchDestruction();
            }
            else if (heroCtrl.cState.onGround)
            {
                StartBenchCreation();
            }
        }

        // Releasing the key before the timer ends cancels the action; each cancel method checks
        // its own flag first, so calling both is harmless.
        if (Input.GetKeyUp(BuildKey.Value))
        {
            if (_isBuilding) CancelBenchCreation();
            if (_isDestroying) CancelBenchDestruction();
        }

        // Pressing the panic key only arms a countdown, so a short tap does nothing.
        if (Input.GetKeyDown(PanicKey.Value))
        {
            if (_isBuilding || _isDestroying || _isPanicking) return;
            
            _isPanicking = true;
            _panicTimer = 0f;
            Log.LogWarning("Panic button active... Waiting for confirmation timer");
        }

        // Releasing before PANIC_TIME disarms the countdown and resets it, so the next press
        // starts again from zero.
        if (Input.GetKeyUp(PanicKey.Value))
        {
            if (_isPanicking)
            {
                _isPanicking = false;
                _panicTimer = 0f;
            }
        }

        // Only one timer advances per frame, in the order build, destroy, panic. Example: at 60
        // frames a second the build needs about 120 frames of holding, since 2.0 / 0.0167 is about
        // 120.
        if (_isBuilding)
        {
            // Leaving the ground by a jump or fall cancels the build; the return also skips marker
            // cleanup this frame.
            if (!heroCtrl.cState.onGround)
            {
                CancelBenchCreation();
                return;
            }
            _buildTimer += Time.deltaTime;
            if (_buildTimer >= BUILD_TIME)
            {
                FinalizeBenchCreation();
            }
        }
        else if (_isDestroying)
        {
            // Walking away from the bench cancels destruction before any change is made.
            if (!heroCtrl.cState.nearBench)
            {
                CancelBenchDestruction();
                return;
            }
            _destroyTimer += Time.deltaTime;
            if (_destroyTimer >= DESTROY_TIME)
            {
                FinalizeBenchDestruction();
            }
        }
        else if (_isPanicking)
        {
            _panicTimer += Time.deltaTime;
            if (_panicTimer >= PANIC_TIME)
            {
                TriggerPanicReload();
            }
        }
        // Runs after the hold logic on each frame that reaches it, to notice a change of respawn
        // marker.
        CheckAndCleanupDestroyedMarkers();
    }
  
    /// <summary>
    /// Adds every saved bench as a respawn point of its scene, so benches in scenes not yet visited
    /// this session are already known to SceneTeleportMap. A failing entry is logged and the rest
    /// still run; called after LoadBenchesFromFile on continue or new game.
    /// </summary>
    private void RegisterAllBenchesInTeleportMap()
    {
        if (_customBenches == null || _customBenches.Count == 0) return;

        Log.LogInfo($"Pre-registering all {_customBenches.Count} custom benches created in SceneTeleportMap");

        foreach(var benchData in _customBenches)
        {
            try
            {
                SceneTeleportMap.AddRespawnPoint(benchData.SceneName, benchData.ID);
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to pre-register respawn point '{benchData.ID}' in scene '{benchData.SceneName}': {ex}");
            }
        }
        Log.LogInfo("Finished pre-registering custom benches.");
    }

    /// <summary>
    /// Starts the one-time prefab acquisition once a hero exists, and after the prefab is ready
    /// spawns the saved benches of each newly loaded scene. The additive load done during
    /// acquisition raises this event too, but IsReady is still false then, so it spawns nothing.
    /// </summary>
    private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, LoadSceneMode mode)
    {
        // Requiring a HeroController keeps the title screen from starting acquisition.
        if (!BenchPrefabHolder.IsReady && !hasStartedAcquisition && HeroController.instance != null)
        {
            hasStartedAcquisition = true;
            StartCoroutine(AcquireBenchPrefabFromSceneBundle());
        }

        // lastRecreatedScene stops a second sceneLoaded for the same scene from spawning
        // duplicates. OnPlayerDeath and the panic reload clear it, so reloading the same scene
        // still rebuilds its benches.
        if (BenchPrefabHolder.IsReady && lastRecreatedScene != scene.name)
        {
            lastRecreatedScene = scene.name;
            StartCoroutine(RecreateBenchesCoroutine(scene.name));
        }
    }

    /// <summary>
    /// Waits to the end of the frame before spawning, so objects the new scene creates during the
    /// frame are in place when GameObject.Find checks for existing benches.
    /// </summary>
    private IEnumerator RecreateBenchesCoroutine(string sceneName)
    {
        yield return new UnityEngine.WaitForEndOfFrame();
        RecreateBenchesForScene(sceneName);
    }

    /// <summary>
    /// Spawns each saved bench of the given scene unless an active object named with its ID already
    /// exists, so running twice for one scene adds no copies.
    /// </summary>
    private void RecreateBenchesForScene(string sceneName)
    {
        foreach (var benchData in _customBenches)
        {
            if(benchData.SceneName == sceneName)
            {
                if (GameObject.Find(benchData.ID) != null)
                {
                  continue;
                }
                InstantiateBench(benchData);
            }
        }
    }

    /// <summary>
    /// Writes the whole list as indented JSON, replacing the file each time and creating its folder
    /// if needed; any IO or serialisation error is logged and swallowed, so the list in memory
    /// stays as it is.
    /// </summary>
    private static void SaveBenchesToFile()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_saveFilePath));
            File.WriteAllText(_saveFilePath, JsonConvert.SerializeObject(_customBenches, Formatting.Indented));
        }
        catch (Exception e) { Log.LogError($"Failed to save benches to file: {e}"); }
    }

    /// <summary>
    /// Replaces the list in memory from the JSON file; a missing file, a file that deserialises to
    /// null, or any read or parse error each leave an empty list. After a successful read the list
    /// goes to ModBenchPinManager to rebuild pins, which is why both patches create that manager
    /// before calling this.
    /// </summary>
    private void LoadBenchesFromFile()
    {
        try
        {
            if (!File.Exists(_saveFilePath))
            {
                _customBenches = new List<BenchData>();
                return;
            }
            string json = File.ReadAllText(_saveFilePath);
            _customBenches = JsonConvert.DeserializeObject<List<BenchData>>(json) ?? new List<BenchData>();

            if(ModBenchPinManager.Instance != null)
            {
                ModBenchPinManager.Instance.ScheduleRecreation(_customBenches);
            }
            else 
            {
                Log.LogError("Modded Bench Pin Failed to Setup because ModBenchPinManager.Instance Is Not Created");
            }
        }
        catch (Exception e) {
          Log.LogError($"Failed to load benches from file: {e}");
          _customBenches = new List<BenchData>();
        }
    }

    /// <summary>
    /// Loads a scene bundle, opens its first scene additively, clones a RestBench from it as a
    /// hidden DontDestroyOnLoad prefab and loads the custom sprites, then unloads the scene and the
    /// bundle. Once IsReady is set it spawns the active scene's benches directly, since that
    /// scene's load event came before the prefab existed.
    /// </summary>
    private IEnumerator AcquireBenchPrefabFromSceneBundle()
    {
        if (BenchPrefabHolder.IsReady) yield break;
        var bundleCreationRequest = AssetBundle.LoadFromFileAsync(bundlePath);
        yield return bundleCreationRequest;
        var loadedBundle = bundleCreationRequest.assetBundle;
        if (loadedBundle == null)
        {
            Log.LogWarning("Failed to load the scene asset bundle, using backup asset");
            bundleCreationRequest = AssetBundle.LoadFromFileAsync(bundlePath_backup);
            loadedBundle = bundleCreationRequest.assetBundle;
            if (loadedBundle == null)
            {
                Log.LogError("No asset can be used, mod failed to load");
                yield break;
            }
        }
        // Only the first scene in the bundle is used; with none, the bundle is released and
        // acquisition ends with IsReady still false.
        var scenePaths = loadedBundle.GetAllScenePaths();
        if (scenePaths == null || scenePaths.Length == 0)
        {
            Log.LogError("No scenes found in asset bundle.");
            loadedBundle.Unload(false);
            yield break;
        }
        string sceneName = Path.GetFileNameWithoutExtension(scenePaths[0]);

        var sceneLoadOp = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
        yield return sceneLoadOp;
        yield return null;
        // FindObjectsOfType returns active objects from every loaded scene, so the scene-name test
        // keeps only benches from the bundle scene and the HeroController test skips any RestBench
        // on a hero object.
        var allRestBenches = FindObjectsOfType<RestBench>();
        GameObject foundPrefabSource = null;
        foreach (var bench in allRestBenches)
        {
            try
            {
                if (bench.gameObject.scene.name == sceneName && bench.GetComponent<HeroController>() == null)
                {
                    foundPrefabSource = bench.gameObject;
                    break;
                }
            }
            catch { /* Continue just in case */}
        }

        if (foundPrefabSource != null)
        {
            try
            {
                // Reading pixelsPerUnit from the game bench's own sprite makes the custom PNGs
                // come out at the same world size; if this throws, the sprites stay unloaded but
                // the clone below is still made.
                pixelUnit = foundPrefabSource.GetComponent<SpriteRenderer>().sprite.pixelsPerUnit;
                normalBenchSprite = LoadSpriteFromFile(
                  Path.Combine(modDir, "SpriteAsset", "modded_bench_normal_sprite_bench.png"), 
                  pixelUnit
                );
                destroyedBenchSprite = LoadSpriteFromFile(
                  Path.Combine(modDir, "SpriteAsset", "modded_bench_destroyed_sprite_bench.png"),
                  pixelUnit
                );
            }
            catch
            {
                Log.LogError("Failed to load custom bench sprite");
            }
            // The clone is kept inactive so it never shows or runs; each spawn copies it and
            // activates the copy, and DontDestroyOnLoad keeps it when the source scene is unloaded
            // below.
            BenchPrefabHolder.BenchPrefab = UnityEngine.Object.Instantiate(foundPrefabSource);
            BenchPrefabHolder.BenchPrefab.name = "MODDED_BENCH_PREFAB (DoNotRemove)";
            BenchPrefabHolder.BenchPrefab.SetActive(false);
            DontDestroyOnLoad(BenchPrefabHolder.BenchPrefab);
            BenchPrefabHolder.IsReady = true;

            // The active scene loaded before the prefab existed, so its benches are spawned here,
            // and lastRecreatedScene is set so a later load event for the same scene does not
            // spawn them again.
            string currentSceneName = SceneManager.GetActiveScene().name;
            lastRecreatedScene = currentSceneName;
            RecreateBenchesForScene(currentSceneName);
        }
        else
        {
            Log.LogError("Failed to find a suitable RestBench in loaded scene.");
        }

        var sceneUnloadOp = SceneManager.UnloadSceneAsync(sceneName);
        yield return sceneUnloadOp;
        // Unload(false) releases the bundle but leaves objects already loaded from it, such as the
        // cloned prefab, in place.
        loadedBundle.Unload(false);
    }

    /// <summary>
    /// Returns null if the file is missing or LoadImage cannot decode it; the 2x2 texture is only a
    /// starting size that LoadImage replaces with the image's own size. The pivot is the centre, so
    /// the sprite is centred on the bench object's position.
    /// </summary>
    private Sprite LoadSpriteFromFile(string filePath, float pixelsPerUnit)
    {
        if (!File.Exists(filePath)) return null;
        byte[] fileData = File.ReadAllBytes(filePath);
        Texture2D tex = new Texture2D(2, 2);
        if (tex.LoadImage(fileData))
        {
            Sprite newSprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
            newSprite.name = Path.GetFileNameWithoutExtension(filePath);
            return newSprite;
        }
        return null;
    }

    /// <summary>
    /// Spawns one saved bench from the prefab: named with its ID, facing the saved way, with the
    /// custom sprite and without the 'Lit' child. It then makes sure the ID is a respawn point of
    /// its scene, and shows the bench broken when the ID carries the temporary prefix.
    /// </summary>
    private void InstantiateBench(BenchData benchData)
    {
        if (!BenchPrefabHolder.IsReady) return;
        string sceneName = benchData.SceneName;
        // A null ID is rebuilt from scene and position with the same helper used at creation, but
        // it is not written back to benchData.
        string benchID = benchData.ID ?? BenchData.CreateId(sceneName, benchData.PositionX, benchData.PositionY);
        // The saved Y is the hero's height at build time, lowered by BenchYAxisOffset; example: a
        // hero saved at y 12.0 with the default offset 0.9 gives a bench at y 11.1, at z 0.01.
        Vector3 spawnPos = new Vector3(
            benchData.PositionX,
            benchData.PositionY - BenchYAxisOffset.Value,
            0.01f
        );
        GameObject newBench;

        try
        {
            newBench = UnityEngine.Object.Instantiate(BenchPrefabHolder.BenchPrefab, spawnPos, Quaternion.identity);
        }
        catch (Exception e)
        {
            Log.LogError($"Failed to instantiate bench prefab: {e}");
            return;
        }

        // The object name is the ID; FindClosestModdedBench, RequestDeleteBench, the marker
        // cleanup and RecreateBenchesForScene all find or compare benches by this name.
        newBench.name = benchID;
        RespawnMarker marker = newBench.GetComponent<RespawnMarker>();
        if (marker != null)
        {
            marker.respawnFacingRight = benchData.FacingRight;
        }

        RespawnTrigger trigger = newBench.GetComponent<RespawnTrigger>();
        if (trigger != null)
        {
            // Set to 1 for a working bench; ConvertBenchToDestroyedState sets it back to 0.
            trigger.respawnType = 1;
        }

        SpriteRenderer spriteRenderer = newBench.GetComponent<SpriteRenderer>();
        if (spriteRenderer != null)
        {
            spriteRenderer.sprite = normalBenchSprite;
        }

        Transform litTransform = newBench.transform.Find("Lit");
        if (litTransform != null)
        {
            UnityEngine.Object.Destroy(litTransform.gameObject);
        }

        // Activated only after every change, since the copy starts inactive like the prefab.
        newBench.SetActive(true);

        try
        {
            var customMap = SceneTeleportMap.GetTeleportMap();
            // The Contains check keeps a scene's respawn list free of duplicates when the scene is
            // revisited or the bench was pre-registered.
            if (customMap != null && customMap.ContainsKey(sceneName))
            {
                var customScene = customMap[sceneName];
                if (!customScene.RespawnPoints.Contains(benchID))
                {
                    SceneTeleportMap.AddRespawnPoint(sceneName, benchID);
                }
            }
            else
            {
                SceneTeleportMap.AddRespawnPoint(sceneName, benchID);
            }
        }
        catch (Exception e)
        {
            Log.LogError($"Failed to call SceneTeleportMap.AddRespawnPoint: {e}");
        }

        // A prefixed ID marks a bench removed while it was the respawn point; it is spawned broken
        // so the player can still respawn at it until the marker moves.
        if (benchID.StartsWith(DESTROYED_MARKER_PREFIX))
        {
            ConvertBenchToDestroyedState(newBench);
        }

    }

    /// <summary>
    /// Starts the two-second build only when the hero has at least ShardCost shards and the scene
    /// has fewer than BenchLimitPerScene saved entries; broken prefixed entries still count.
    /// Example with the default limit 2: with two entries in the scene nothing starts. Shards are
    /// checked again at the end and only taken then.
    /// </summary>
    private void StartBenchCreation()
    {
        if (CurrencyManager.GetCurrencyAmount(CurrencyType.Shard) < ShardCost.Value)
        {
            return;
        }

        string sceneName = SceneManager.GetActiveScene().name;
        int benchesInScene = _customBenches.Count(b => b.SceneName == sceneName);
        if (benchesInScene >= BenchLimitPerScene.Value)
        {
            return;
        }
        _isBuilding = true;
        _buildTimer = 0f;
        // Blocks hero input during the hold; every way the build ends goes through
        // CancelBenchCreation, which removes this blocker.
        HeroController.instance.AddInputBlocker(_inputBlocker);
        CreateBuildParticles();
        _activeParticles.Play();
    }

    /// <summary>
    /// Ends a build whether it succeeded or not: clears the state, lifts the input block and stops
    /// the effect; it is also the last step of FinalizeBenchCreation.
    /// </summary>
    private void CancelBenchCreation()
    {
        if (!_isBuilding) return;
        _isBuilding = false;
        _buildTimer = 0f;
        HeroController.instance.RemoveInputBlocker(_inputBlocker);
        if (_activeParticles != null)
        {
            _activeParticles.Stop();
            // The two-second delay lets particles already emitted finish instead of vanishing.
            UnityEngine.Object.Destroy(_activeParticles.gameObject, 2.0f);
            _activeParticles = null;
        }
    }

    /// <summary>
    /// Records a bench at the hero's current position and facing, saves the list and spawns the
    /// object. Returns null, adding nothing, when an entry with the computed ID already exists.
    /// </summary>
    private BenchData CreateAndSaveBenchAtPlayer()
    {
        var player = HeroController.instance;

        string sceneName = SceneManager.GetActiveScene().name;

        float x = player.transform.position.x;
        float y = player.transform.position.y;
        bool facingRight = player.cState.facingRight;
        string id = BenchData.CreateId(sceneName, x, y);

        if (_customBenches.Exists(b => b.ID == id)) return null;

        var newBenchData = new BenchData()
        {
            SceneName = sceneName,
            PositionX = x,
            PositionY = y,
            FacingRight = facingRight,
            ID = id
        };

        _customBenches.Add(newBenchData);
        SaveBenchesToFile();

        InstantiateBench(newBenchData);
        return newBenchData;
    }

    /// <summary>
    /// Rechecks and takes the shards, creates the bench and its pin, gives it a default name of
    /// 'Bench_at_' plus the area name, then saves again so the name is stored. Example: a bench
    /// built in Bone_East_02 is named Bench_at_Far Fields.
    /// </summary>
    private void FinalizeBenchCreation()
    {
        if (CurrencyManager.GetCurrencyAmount(CurrencyType.Shard) >= ShardCost.Value)
        {
            CurrencyManager.TakeCurrency(ShardCost.Value, CurrencyType.Shard, true);
            BenchData newBenchData = CreateAndSaveBenchAtPlayer();
            if (newBenchData != null)
            {
                ModBenchPinManager.Instance.CreatePinForBench(newBenchData);
                newBenchData.CustomName = "Bench_at_" + GetAreaNameForScene(newBenchData.SceneName);
                SaveBenchesToFile();

                // With PromptOnBuild on, the UI is created if needed and opens a prompt to edit
                // the new name; renaming there goes through RenameBench.
                if(PromptOnBuild.Value)
                {
                  if (_uiInstance == null)
                  {
                      GameObject uiObj = new GameObject("BenchManagerUI");
                      UnityEngine.Object.DontDestroyOnLoad(uiObj);
                      _uiInstance = uiObj.AddComponent<BenchManagerUI>();
                      _uiInstance.Initialize(this);
                  }
                  _uiInstance.ShowCreationPrompt(newBenchData);
                }
            }
        }
        // Runs in every case, so a build that fails the shard check or the duplicate check still
        // ends cleanly and unblocks input.
        CancelBenchCreation();
    }

    private GameObject FindClosestModdedBench()
    {
        // Sorts every RestBench, game or modded, by distance to the hero and keeps the first only
        // if its name starts with MOD_BENCH_.
        Vector3 playerPos = HeroController.instance.transform.position;
        // Only the bench nearest the player counts, so at a game bench this returns null.
        return FindObjectsOfType<RestBench>()
            .Select(bench => bench.gameObject)
            .OrderBy(go => Vector3.Distance(go.transform.position, playerPos))
            .Take(1)
            .Where(go => go.name.StartsWith("MOD_BENCH_"))
            .FirstOrDefault();
    }

    /// <summary>
    /// Picks the nearest modded bench and starts the one-second hold; when none is nearest, nothing
    /// starts and no input is blocked.
    /// </summary>
    private void StartBenchDestruction()
    {
        _benchToDestroy = FindClosestModdedBench();
        if (_benchToDestroy == null)
        {
            return;
        }
        _isDestroying = true;
        _destroyTimer = 0f;
        HeroController.instance.AddInputBlocker(_inputBlocker);
        CreateDestroyParticles();
        _activeParticles.Play();
    }

    /// <summary>
    /// Ends a destruction whether it finished or not: clears the state and target, lifts the input
    /// block and stops the effect.
    /// </summary>
    private void CancelBenchDestruction()
    {
        if (!_isDestroying) return;
        _isDestroying = false;
        _destroyTimer = 0f;
        _benchToDestroy = null;
        HeroController.instance.RemoveInputBlocker(_inputBlocker);
        if (_activeParticles != null)
        {
            _activeParticles.Stop();
            UnityEngine.Object.Destroy(_activeParticles.gameObject, 2.0f);
            _activeParticles = null;
        }
    }

    /// <summary>
    /// If the bench is the current respawn point it is kept as a broken, prefixed bench and stays
    /// the respawn marker under its new ID, so the player still has a place to respawn; otherwise
    /// its object, entry and pin are removed. Both cases save the list.
    /// </summary>
    private void FinalizeBenchDestruction()
    {
        if (_benchToDestroy != null)
        {
            string benchId = _benchToDestroy.name;
            string sceneName = SceneManager.GetActiveScene().name;

            if (PlayerData.instance.respawnMarkerName == benchId)
            {
                ConvertBenchToDestroyedState(_benchToDestroy);

                // Example: bench ID X becomes TEMP_DESTROYED_X in the object name, the teleport
                // map, PlayerData, the saved entry and the pin together, so lookups by name stay
                // in step.
                string newID = DESTROYED_MARKER_PREFIX + benchId;
                _benchToDestroy.name = newID;

                var customMap = SceneTeleportMap.GetTeleportMap();
                if(customMap != null && customMap.ContainsKey(sceneName))
                {
                    customMap[sceneName].RespawnPoints.Remove(benchId);
                    customMap[sceneName].RespawnPoints.Add(newID);
                }
                // Respawn scene and marker point at the renamed object, and respawnType 0 matches
                // the value the broken bench's trigger now has.
                PlayerData.instance.respawnScene = sceneName;
                PlayerData.instance.respawnMarkerName = newID;
                PlayerData.instance.respawnType = 0;

                var benchData = _customBenches.Find(b => b.ID == benchId);
                benchData.ID = newID;
                ModBenchPinManager.Instance.ConvertPinToTemporary(benchId, newID, benchData);
            }
            else
            {
                UnityEngine.Object.Destroy(_benchToDestroy);
                _customBenches.RemoveAll(b => b.ID == benchId);
                ModBenchPinManager.Instance.RemovePin(benchId);
            }
            SaveBenchesToFile();
        }
        CancelBenchDestruction();
    }

    /// <summary>
    /// Makes a bench unusable while keeping the object as a respawn marker: colliders and the
    /// RestBench component are switched off, the broken sprite is shown, the trigger type is set to
    /// 0 and the 'Particle B' and 'Particle F' children are removed.
    /// </summary>
    private void ConvertBenchToDestroyedState(GameObject benchObject)
    {
        foreach (var col in benchObject.GetComponents<Collider2D>()) col.enabled = false;
        var restBench = benchObject.GetComponent<RestBench>();
        if (restBench != null) restBench.enabled = false;
        var spriteRenderer = benchObject.GetComponent<SpriteRenderer>();
        if (spriteRenderer != null)
        {
            spriteRenderer.sprite = destroyedBenchSprite;
        }
        var trigger = benchObject.GetComponent<RespawnTrigger>();
        if (trigger != null)
        {
            trigger.respawnType = 0;
        }
        var particlesToRemove = new List<GameObject>();
        foreach (Transform child in benchObject.transform)
        {
            if (child.name == "Particle B" || child.name == "Particle F")
            {
                particlesToRemove.Add(child.gameObject);
            }
        }
        foreach (var ps in particlesToRemove)
        {
            UnityEngine.Object.Destroy(ps);
        }
    }

    /// <summary>
    /// When the respawn marker changes away from a prefixed ID, every prefixed entry is removed
    /// from the list and saved, and its object and pin are destroyed; any other change only records
    /// the new name. Example: the marker goes from TEMP_DESTROYED_X to a game bench's name, so X's
    /// broken bench disappears.
    /// </summary>
    private static void CheckAndCleanupDestroyedMarkers()
    {
        string currentMarker = PlayerData.instance.respawnMarkerName;
        if (currentMarker != _lastKnownRespawnMarker)
        {
            if (_lastKnownRespawnMarker != null && _lastKnownRespawnMarker.StartsWith(DESTROYED_MARKER_PREFIX))
            {
                // Copied first because RemoveAll on the next line would otherwise leave nothing to
                // look up for object and pin cleanup.
                var benchesToDelete = _customBenches.Where(b => b.ID.StartsWith(DESTROYED_MARKER_PREFIX)).ToList();
                _customBenches.RemoveAll(b => b.ID.StartsWith(DESTROYED_MARKER_PREFIX));
                SaveBenchesToFile();
                foreach (var benchData in benchesToDelete)
                {
                    GameObject deadBench = GameObject.Find(benchData.ID);
                    if (deadBench != null)
                    {
                        UnityEngine.Object.Destroy(deadBench);
                    }
                    ModBenchPinManager.Instance.RemovePin(benchData.ID);
                }
            }
            _lastKnownRespawnMarker = currentMarker;
        }
    }

    /// <summary>
    /// Builds a white effect on the hero: a looping upward hemisphere emitting 50 particles a
    /// second that drift up, wander with noise, fade to transparent and shrink to nothing over a
    /// life of 1.5 to 2.5 seconds. Any previous effect is destroyed first, since only one is
    /// tracked.
    /// </summary>
    private void CreateBuildParticles()
    {
        if (_activeParticles != null) UnityEngine.Object.Destroy(_activeParticles.gameObject);
        GetOrCreateParticleMaterial(ref _buildParticleMaterial, Color.white);
        GameObject particleObj = new GameObject("BuildBenchParticles");
        // Parented to the hero so the effect follows the hero's position during the hold.
        particleObj.transform.SetParent(HeroController.instance.transform, false);
        particleObj.transform.localPosition = Vector3.zero;

        _activeParticles = particleObj.AddComponent<ParticleSystem>();
        var renderer = particleObj.GetComponent<ParticleSystemRenderer>();
        renderer.material = _buildParticleMaterial;

        // --- CONFIGURE THE PARTICLE SYSTEM ---
        var main = _activeParticles.main;
        main.duration = 2.0f;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.35f);
        main.gravityModifier = -0.1f;

        var emission = _activeParticles.emission;
        emission.rateOverTime = 50f;

        var shape = _activeParticles.shape;
        shape.shapeType = ParticleSystemShapeType.Hemisphere;
        shape.radius = 0.8f;
        // Turning -90 degrees about X points the hemisphere's open side, which faces local Z,
        // upward.
        shape.rotation = new Vector3(-90, 0, 0);

        var colorOverLifetime = _activeParticles.colorOverLifetime;
        colorOverLifetime.enabled = true;

        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new GradientColorKey[] { new GradientColorKey(Color.white, 0.0f) },
            new GradientAlphaKey[] { new GradientAlphaKey(1.0f, 0.0f), new GradientAlphaKey(0.0f, 1.0f) }
        );
        colorOverLifetime.color = gradient;

        var sizeOverLifetime = _activeParticles.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        var curve = new AnimationCurve();
        curve.AddKey(0.0f, 1.0f);
        curve.AddKey(1.0f, 0.0f);
        // A curve from 1 to 0 across the lifetime, scaled by 1, so each particle shrinks linearly
        // to nothing.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1.0f, curve);

        var noise = _activeParticles.noise;
        noise.enabled = true;
        noise.strength = 0.2f;
        noise.frequency = 0.5f;
    }

    /// <summary>
    /// Builds a red-tinted effect one unit above the targeted bench: a sphere of radius 1.5
    /// emitting 80 particles a second that live one second and fade out. It reads _benchToDestroy,
    /// so it must run after StartBenchDestruction sets it.
    /// </summary>
    private void CreateDestroyParticles()
    {
        if (_activeParticles != null) UnityEngine.Object.Destroy(_activeParticles.gameObject);
        // The material colour (1, 0.2, 0.2) multiplies the white particle colour, which gives the
        // red tint.
        GetOrCreateParticleMaterial(ref _destroyParticleMaterial, new Color(1f, 0.2f, 0.2f));
        GameObject particleObj = new GameObject("DestroyBenchParticles");
        particleObj.transform.SetParent(_benchToDestroy.transform, false);
        particleObj.transform.localPosition = new Vector3(0, 1.0f, 0);

        _activeParticles = particleObj.AddComponent<ParticleSystem>();
        var renderer = particleObj.GetComponent<ParticleSystemRenderer>();
        renderer.material = _destroyParticleMaterial;

        var main = _activeParticles.main;
        main.duration = 1.0f;
        main.loop = true;
        main.startLifetime = 1f;
        main.startSpeed = 2f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.35f);
        main.gravityModifier = -0.2f;

        var emission = _activeParticles.emission;
        emission.rateOverTime = 80f;

        var shape = _activeParticles.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 1.5f;

        var colorOverLifetime = _activeParticles.colorOverLifetime;
        colorOverLifetime.enabled = true;

        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new GradientColorKey[] { new GradientColorKey(Color.white, 0.0f) },
            new GradientAlphaKey[] { new GradientAlphaKey(1.0f, 0.0f), new GradientAlphaKey(0.0f, 1.0f) }
        );
        colorOverLifetime.color = gradient;
    }

    /// <summary>
    /// Makes the particle material in the given field the first time, in that colour, and keeps it
    /// after that.
    /// </summary>
    private static void GetOrCreateParticleMaterial(ref Material material, Color color)
    {
        if (material != null) return;
        material = new Material(Shader.Find("Sprites/Default"));
        material.color = color;
    }

    /// <summary>
    /// Called from the PlayerDead prefix so the respawn scene spawns its benches again.
    /// </summary>
    public static void OnPlayerDeath()
    {
        lastRecreatedScene = null;
    }

    /// <summary>
    /// Reloads the active scene through GameManager after a three-second hold of the panic key; the
    /// panic state is reset first so the countdown cannot fire again during the load.
    /// </summary>
    private void TriggerPanicReload()
    {
        string currentSceneName = SceneManager.GetActiveScene().name;
        Log.LogWarning($"PANIC TRIGGERED! Reloading current scene '{currentSceneName}' to fix potential softlock.");
        _isPanicking = false;
        _panicTimer = 0f;
        GameManager gm = GameManager.instance;
        if (gm != null)
        {
            // Cleared as on a death, so the reloaded scene rebuilds its benches.
            lastRecreatedScene = null;
            gm.LoadScene(currentSceneName);
        }
        else
        {
            Log.LogError("Could not find GameManager instance to trigger panic reload!");
        }
    }

    [HarmonyPatch(typeof(GameManager), "PlayerDead")]
    public static class GameManager_PlayerDead_Patch
    {
        [HarmonyPrefix]
        public static void Prefix()
        {
            OnPlayerDeath();
        }
    }

    /// <summary>
    /// Before returning to the main menu, destroys the pin manager and drops the cached skin so the
    /// next session builds fresh ones.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "ReturnToMainMenu")]
    public static class GameManager_ReturnToMainMenu_Patch
    {
        [HarmonyPrefix]
        public static void Prefix()
        {
            if (pinManagerObject != null)
            {
                UnityEngine.Object.Destroy(pinManagerObject);
                pinManagerObject = null;
            }
            if (_modSkin != null){
              _modSkin = null;
            }
        }
    }

    /// <summary>
    /// After continuing a save, makes sure a pin manager exists before the list is loaded, since
    /// LoadBenchesFromFile hands the list to it, then registers every bench as a respawn point.
    /// </summary>
    [HarmonyPatch(typeof(UIManager), "ContinueGame")]
    public static class UIManager_ContinueGame_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            if (pinManagerObject == null)
            {
                pinManagerObject = new GameObject("ModBenchPinManager");
                pinManagerObject.AddComponent<ModBenchPinManager>();
            }
            if (Instance != null)
            {
                Instance.LoadBenchesFromFile();
                Instance.RegisterAllBenchesInTeleportMap();
            }
        }
    }

    /// <summary>
    /// Same steps as on continue; the save file is shared by all slots, so a new game also loads
    /// benches built in other saves.
    /// </summary>
    [HarmonyPatch(typeof(UIManager), "StartNewGame")]
    public static class UIManager_StartNewGame_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            if (pinManagerObject == null)
            {
                pinManagerObject = new GameObject("ModBenchPinManager");
                pinManagerObject.AddComponent<ModBenchPinManager>();
            }
            if (Instance != null)
            {
                Instance.LoadBenchesFromFile();
                Instance.RegisterAllBenchesInTeleportMap();
            }
        }
    }

    /// <summary>
    /// While the bench UI or its prompt is shown, skips the game's InputHandler.Update and forces
    /// the cursor visible every frame through the private SetCursorVisible method; returning true
    /// otherwise lets the game's update run as usual.
    /// </summary>
    [HarmonyPatch(typeof(InputHandler), "Update")]
    public static class InputHandler_Update_Patch
    {
        private static MethodInfo _setCursorVisibleMethod;

        [HarmonyPrefix]
        public static bool Prefix(InputHandler __instance)
        {
            if (BenchManagerUI.IsVisible || BenchManagerUI.IsPromptVisible)
            {
              if (_setCursorVisibleMethod == null)
              {
                  // Looked up by reflection once and cached; if not found, the invoke is skipped
                  // but game input is still suppressed.
                  _setCursorVisibleMethod = typeof(InputHandler).GetMethod("SetCursorVisible",
                      BindingFlags.Instance | BindingFlags.NonPublic
                  );
              }
              _setCursorVisibleMethod?.Invoke(__instance, new object[] { true });
              return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Returns the list itself rather than a copy, so changes made by the caller reach what
    /// SaveBenchesToFile writes.
    /// </summary>
    public List<BenchData> GetBenchList()
    {
        return _customBenches;
    }

    public bool IsTeleportEnabled()
    {
        return EnableTeleport.Value;
    }
  
    /// <summary>
    /// An unknown ID is ignored; otherwise the new name is saved at once.
    /// </summary>
    public void RenameBench(string benchId, string newName)
    {
        var bench = _customBenches.Find(b => b.ID == benchId);
        if(bench != null)
        {
            bench.CustomName = newName;
            SaveBenchesToFile();
        }
    }

    /// <summary>
    /// Delete from the UI, following the same rule as FinalizeBenchDestruction but also handling a
    /// bench in another scene that has no object. A bench that is the current respawn point keeps
    /// its entry under the prefixed ID; with no object, the scene is taken from the saved entry.
    /// </summary>
    public void RequestDeleteBench(string benchId)
    {
        GameObject benchObj = GameObject.Find(benchId);
        string sceneName = SceneManager.GetActiveScene().name;
        var customMap = SceneTeleportMap.GetTeleportMap();

        if (benchObj != null)
        {
            if(PlayerData.instance.respawnMarkerName == benchId)
            {
                ConvertBenchToDestroyedState(benchObj);

                string newID = DESTROYED_MARKER_PREFIX + benchId;
                benchObj.name = newID;

                if (customMap != null)
                {
                    customMap[sceneName].RespawnPoints.Remove(benchId);
                    customMap[sceneName].RespawnPoints.Add(newID);
                }
                PlayerData.instance.respawnMarkerName = newID;
                PlayerData.instance.respawnType = 0;

                var benchData = _customBenches.Find(b => b.ID == benchId);
                benchData.ID = newID;
                ModBenchPinManager.Instance.ConvertPinToTemporary(benchId, newID, benchData);
            }
            else
            {
                UnityEngine.Object.Destroy(benchObj);
                _customBenches.RemoveAll(b => b.ID == benchId);
                ModBenchPinManager.Instance.RemovePin(benchId);
            }
        }
        else
        {
            // With no object present only the entry, the teleport map, PlayerData and the pin are
            // renamed; InstantiateBench shows the bench broken once its scene loads.
            if (PlayerData.instance.respawnMarkerName == benchId)
            {
                string newID = DESTROYED_MARKER_PREFIX + benchId;
                var benchData = _customBenches.Find(b => b.ID == benchId);
                sceneName = benchData.SceneName;

                if (customMap != null)
                {
                    customMap[sceneName].RespawnPoints.Remove(benchId);
                    customMap[sceneName].RespawnPoints.Add(newID);
                }
                PlayerData.instance.respawnMarkerName = newID;
                PlayerData.instance.respawnType = 0;

                benchData.ID = newID;
                ModBenchPinManager.Instance.ConvertPinToTemporary(benchId, newID, benchData);
            }
            else 
            {
                // A bench that is not the respawn point and has no object only loses its entry and
                // pin.
                _customBenches.RemoveAll(b => b.ID == benchId);
                ModBenchPinManager.Instance.RemovePin(benchId);
            }
        }
        SaveBenchesToFile();
    }

    /// <summary>
    /// Does nothing without a hero; otherwise hides the UI before starting the teleport coroutine.
    /// </summary>
    public void RequestTeleportToBench(BenchData bench)
    {
        if (HeroController.instance == null) return;
        if(_uiInstance != null)
        {
            _uiInstance.Hide();
        }
        StartCoroutine(TeleportPlayer(bench));
    }

    /// <summary>
    /// Loads the bench's scene if the hero is elsewhere, waits until GameManager reports that scene
    /// plus half a second, then places the hero one unit above the saved position and marks the
    /// hero as on the ground.
    /// </summary>
    private IEnumerator TeleportPlayer(BenchData bench)
    {
        if (GameManager.instance.sceneName != bench.SceneName)
        {

            GameManager.instance.LoadScene(bench.SceneName);

            yield return new UnityEngine.WaitUntil(() => GameManager.instance.sceneName == bench.SceneName);
            yield return new UnityEngine.WaitForSeconds(0.5f);
        }
        // Example: a bench saved at (40, 12) puts the hero at (40, 13).
        HeroController.instance.transform.position = new Vector3(bench.PositionX, bench.PositionY + 1.0f);
        HeroController.instance.cState.onGround = true;
    }

    /// <summary>
    /// Builds a dark IMGUI skin once from a copy of the current GUI.skin with flat 1x1 textures,
    /// and adds custom styles named HeaderBox and HeaderLabel for the UI to look up. On any error
    /// it falls back to GUI.skin itself and caches that instead.
    /// </summary>
    public static GUISkin GetModSkin()
    {
        if (_modSkin == null)
        {
            try
            {
                Color translucentBlack = new Color(0.1f, 0.1f, 0.1f, 0.95f);
                Color darkWindowColor = new Color(0.05f, 0.05f, 0.05f, 0.95f);
                Color darkHeaderColor = new Color(0.15f, 0.15f, 0.15f, 0.95f);
                Color lightHeaderColor = new Color(0.2f, 0.2f, 0.2f, 0.95f);
                Color buttonColor = new Color(0.3f, 0.3f, 0.3f, 1f);
                Color buttonHoverColor = new Color(0.4f, 0.4f, 0.4f, 1f);
                Color darkScrollbarColor = new Color(0.1f, 0.1f, 0.1f, 1f);

                Texture2D bgTex = MakeTex(1, 1, translucentBlack);
                Texture2D headerTex = MakeTex(1, 1, darkHeaderColor);
                Texture2D lightHeaderTex = MakeTex(1, 1, lightHeaderColor);
                Texture2D btnMainTex = MakeTex(1, 1, buttonColor);
                Texture2D btnHoverTex = MakeTex(1, 1, buttonHoverColor);
                Texture2D scrollbarTex = MakeTex(1, 1, darkScrollbarColor);

                _modSkin = UnityEngine.Object.Instantiate(GUI.skin);
                // HideAndDontSave keeps the copied skin out of the scene and alive across scene
                // loads; the textures from MakeTex get the same flag.
                _modSkin.hideFlags = HideFlags.HideAndDontSave;

                _modSkin.window.normal.background = MakeTex(1, 1, darkWindowColor);
                _modSkin.window.onNormal.background = MakeTex(1, 1, darkWindowColor);
                _modSkin.window.fontStyle = FontStyle.Bold;
                _modSkin.window.normal.textColor = Color.white;

                _modSkin.box.normal.background = lightHeaderTex;
                _modSkin.label.normal.textColor = Color.white;

                _modSkin.button.normal.background = btnMainTex;
                _modSkin.button.hover.background = btnHoverTex;
                _modSkin.button.active.background = btnHoverTex;
                _modSkin.button.normal.textColor = Color.white;
                _modSkin.button.hover.textColor = Color.white;
                _modSkin.button.active.textColor = Color.white;

                _modSkin.scrollView.normal.background = bgTex;

                _modSkin.verticalScrollbar.normal.background = scrollbarTex;
                _modSkin.verticalScrollbarThumb.normal.background = btnMainTex;
                _modSkin.verticalScrollbarThumb.hover.background = btnHoverTex;

                var customHeaderBoxStyle = new GUIStyle(_modSkin.box)
                {
                    name = "HeaderBox",
                    normal = { background = headerTex },
                    padding = new RectOffset(5, 5, 5, 5)
                };

                var customHeaderLabelStyle = new GUIStyle(_modSkin.label)
                {
                    name = "HeaderLabel",
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft 
                };

                _modSkin.customStyles = new GUIStyle[] { customHeaderBoxStyle, customHeaderLabelStyle };
                // A top padding of 30 leaves room for the window title above the contents.
                _modSkin.window.padding = new RectOffset(8, 8, 30, 8);
                _modSkin.button.margin = new RectOffset(2, 2, 2, 2);
            }
            catch (Exception e)
            {
                Log.LogError($"Error creating modded bench manager UI skin: {e}");
                _modSkin = GUI.skin;
            }

        }
        return _modSkin;
    }

    /// <summary>
    /// Fills a width by height texture with one colour; the skin only asks for 1x1, which GUI
    /// stretches over each element's background.
    /// </summary>
    private static Texture2D MakeTex(int width, int height, Color col)
    {
        Color[] pix = new Color[width * height];
        for (int i = 0; i < pix.Length; i++)
        {
            pix[i] = col;
        }

        Texture2D result = new Texture2D(width, height);
        result.hideFlags = HideFlags.HideAndDontSave;
        result.SetPixels(pix);
        result.Apply();
        return result;
    }

    /// <summary>
    /// Whole scene names mapped to area names, compared case-insensitively; checked before
    /// StartsWithSceneMap so single rooms can differ from the area of their prefix.
    /// </summary>
    private static readonly Dictionary<string, string> ExactSceneMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "Abandoned_town",        "Nameless Town" },

        { "Abyss_Cocoon",          "Lost Lace Fight" },

        { "Aspid_01",              "Bone Bottom" },
        
        // Bell of Lament
        { "Bellshrine",            "The Marrow" },
        { "Bellshrine_02",         "Greymoor" },
        { "Bellshrine_03",         "Shellwood" },
        { "Bellshrine_05",         "Deep Docks" },
        { "Bellshrine_Coral",      "Sands of Karak" },
        { "Bellshrine_Enclave",    "Choral Chambers" },

        // Bellway
        { "Bellway_01",            "Bone Bottom" },
        { "Bellway_02",            "Deep Docks" },
        { "Bellway_03",            "Far Fields" },
        { "Bellway_04",            "Greymoor" },
        { "Bellway_08",            "Blasted Steps" },
        { "Bellway_Aqueduct",      "Putrified Ducts" },
        { "Bellway_City",          "Choral Chambers" },
        { "Bellway_Shadow",        "Bilewater" },
        { "Bellway_Centipede_Arena", "Centipede Arena" },

        { "Bone_East_01",               "Deep Docks" },
        { "Bone_East_02",               "Far Fields" },
        { "Bone_East_03",               "Deep Docks" },
        { "Bone_East_05",               "Deep Docks" },
        { "Bone_East_07",               "Far Fields" },
        { "Bone_East_08",               "Far Fields" },
        { "Bone_East_11",               "Far Fields" },
        { "Bone_East_12",               "Deep Docks" },
        { "Bone_East_13",               "Deep Docks" },
        { "Bone_East_15",               "Far Fields" },
        { "Bone_East_16",               "Far Fields" },
        { "Bone_East_20",               "Far Fields" },
        { "Bone_East_21",               "Far Fields" },
        { "Bone_East_22",               "Far Fields" },
        { "Bone_East_24",               "Far Fields" },
        { "Bone_East_25",               "Far Fields" },
        { "Bone_East_26",               "Far Fields" },
        { "Bone_East_27",               "Far Fields" },
        { "Bone_East_Umbrella",         "Far Fields" },
        { "Bone_East_LavaChallenge",    "Far Fields" },
        { "Bone_East_Weavehome",        "Far Fields" },
        { "Bone_Steel_Servant",         "Bone Bottom" },
        { "Bonegrave",                  "Bone Bottom" },
        { "Bonetown",                   "Bone Bottom" },

        // Wandered Chapel
        { "Chapel_Wanderer", "Bone Bottom" },

        { "Coral_02",              "Blasted Steps" },
        { "Coral_03",              "Blasted Steps" },
        { "Coral_12",              "Blasted Steps" },
        { "Coral_32",              "Blasted Steps" },
        { "Coral_33",              "Blasted Steps" },
        { "Coral_34",              "Blasted Steps" },
        { "Coral_35",              "Blasted Steps" },
        { "Coral_36",              "Blasted Steps" },
        { "Coral_37",              "Blasted Steps" },
        { "Coral_38",              "Sands of Karak" },
        { "Coral_39",              "Sands of Karak" },
        { "Coral_40",              "Sands of Karak" },
        { "Coral_41",              "Sands of Karak" },
        { "Coral_42",              "Blasted Steps" },
        { "Coral_43",              "Blasted Steps" },
        { "Coral_44",              "Sands of Karak" },
        { "Coral_10",              "Grand Gate" },
        { "Coral_Judge_Arena",     "Blasted Steps" },
        { "Coral_Tower_01",        "Sands of Karak" },

        // Greymoor
        { "Halfway_01",            "Greymoor" },

        // High Halls
        { "Hang_01",               "Choral Chambers" },
        { "Hang_02",               "High Halls" },
        { "Hang_03",               "High Halls" },
        { "Hang_04",               "High Halls" },
        { "Hang_06",               "High Halls" },
        { "Hang_07",               "Choral Chambers" },
        { "Hang_08",               "High Halls" },
        { "Hang_09",               "High Halls" },
        { "Hang_10",               "High Halls" },
        { "Hang_12",               "High Halls" },
        { "Hang_13",               "High Halls" },
        { "Hang_14",               "High Halls" },
        { "Hang_15",               "High Halls" },
        { "Hang_16",               "High Halls" },
        { "Hang_17b",              "High Halls" },

        // Mount Fay
        { "Peak_01",               "The Slab" },
        { "Peak_02",               "Mount Fay" },
        { "Peak_07",               "Mount Fay" },
        { "Peak_08",               "Mount Fay" },
        { "Peak_10",               "Mount Fay" },
        { "Peak_12",               "Mount Fay" },
        { "Peak_Mask_Maker",       "Mount Fay" },

        { "Room_CrowCourt",        "Greymoor" },
        { "Room_CrowCourt_02",     "Greymoor" },

        { "Room_Diving_Bell",      "Deep Docks" },
        { "Room_Forge",            "Deep Docks" },
        { "Room_Huntress",         "Putrified Ducts" },
        { "Room_Pinstress",        "Blasted Steps" },
        { "Room_Witch",            "Shellwood" },

        { "Shellgrave",            "Shellwood" },
        { "Sprintmaster_Cave",     "Far Fields" },

        { "Tube_Hub",               "The Cradle" },
        { "Under_01",               "Grand Gate" },
    };

    /// <summary>
    /// Prefixes mapped to area names, searched from the end, so a later, longer prefix wins over an
    /// earlier, shorter one and new entries must keep that order. Example: Song_Enclave comes after
    /// Song_, so Song_Enclave_02 maps to Songclave.
    /// </summary>
    private static readonly List<KeyValuePair<string, string>> StartsWithSceneMap = new List<KeyValuePair<string, string>>
    {
        new KeyValuePair<string, string>("Abyss_", "The Abyss"),
        new KeyValuePair<string, string>("Ant_", "Hunter's March"),
        new KeyValuePair<string, string>("Aqueduct_", "Putrified Ducts"),
        new KeyValuePair<string, string>("Arborium_", "Memorium"),
        new KeyValuePair<string, string>("Belltown", "Bellhart"),
        new KeyValuePair<string, string>("Bellway_Peak", "Mount Fay"),
        new KeyValuePair<string, string>("Bone_", "The Marrow"),
        new KeyValuePair<string, string>("Bone_East_04", "Deep Docks"),
        new KeyValuePair<string, string>("Bone_East_09", "Far Fields"),
        new KeyValuePair<string, string>("Bone_East_10", "Far Fields"),
        new KeyValuePair<string, string>("Bone_East_14", "Far Fields"),
        new KeyValuePair<string, string>("Bone_East_17", "Far Fields"),
        new KeyValuePair<string, string>("Bone_East_18", "Far Fields"),
        new KeyValuePair<string, string>("Clover_", "Verdania"),
        new KeyValuePair<string, string>("Cog_", "Cogwork Core"),
        new KeyValuePair<string, string>("Coral_11", "Blasted Steps"),
        new KeyValuePair<string, string>("Coral_19", "Blasted Steps"),
        new KeyValuePair<string, string>("Coral_2", "Sands of Karak"),
        new KeyValuePair<string, string>("Cradle_", "The Cradle"),
        new KeyValuePair<string, string>("Crawl_", "Wormways"),
        new KeyValuePair<string, string>("Dock_", "Deep Docks"),
        new KeyValuePair<string, string>("Dust_", "Sinner's Road"),
        new KeyValuePair<string, string>("Dust_Maze_", "The Mist"),
        new KeyValuePair<string, string>("Greymoor_", "Greymoor"),
        new KeyValuePair<string, string>("Library_", "Whispering Vaults"),
        new KeyValuePair<string, string>("Mosstown_", "Bone Bottom"),
        new KeyValuePair<string, string>("Peak_04", "Mount Fay"),
        new KeyValuePair<string, string>("Peak_05", "Mount Fay"),
        new KeyValuePair<string, string>("Room_Caravan_", "Flea Caravan"),
        new KeyValuePair<string, string>("Room_Diving_Bell_Abyss", "The Abyss"),
        new KeyValuePair<string, string>("Shadow_", "Bilewater"),
        new KeyValuePair<string, string>("Shellwood_", "Shellwood"),
        new KeyValuePair<string, string>("Slab_", "The Slab"),
        new KeyValuePair<string, string>("Song_", "Choral Chambers"),
        new KeyValuePair<string, string>("Song_Enclave", "Songclave"),
        new KeyValuePair<string, string>("Song_Tower", "The Cradle"),
        new KeyValuePair<string, string>("Tut_", "Moss Grotto"),
        new KeyValuePair<string, string>("Under_", "Underworks"),
        new KeyValuePair<string, string>("Ward_", "Whiteward"),
        new KeyValuePair<string, string>("Weave_", "Weavenest Atla"),
        new KeyValuePair<string, string>("Wisp_", "Wisp Thicket"),
    };

    /// <summary>
    /// Exact match first, then the last matching prefix, else 'Unknown Area'; null or empty gives
    /// 'N/A'. Example: Coral_25 is not in the exact map and the only matching prefix is Coral_2,
    /// giving Sands of Karak.
    /// </summary>
    public static string GetAreaNameForScene(string sceneName)
    {
      if (string.IsNullOrEmpty(sceneName)) return "N/A";

      if(ExactSceneMap.TryGetValue(sceneName, out string area))
      {
          return area;
      }

      for (int i = StartsWithSceneMap.Count - 1; i >= 0; i--)
      {
          if (sceneName.StartsWith(StartsWithSceneMap[i].Key, StringComparison.OrdinalIgnoreCase))
          {
              return StartsWithSceneMap[i].Value;
          }
      }
      return "Unknown Area";
    }

    /// <summary>
    /// Empty string while PlayerData does not exist yet, so callers can compare it to bench IDs
    /// without a null check.
    /// </summary>
    public string GetCurrentRespawnId()
    {
        return PlayerData.instance?.respawnMarkerName ?? "";
    }

    /// <summary>
    /// Gives 'N/A' before GameManager exists, matching the text GetAreaNameForScene uses for a
    /// missing scene.
    /// </summary>
    public string GetCurrentSceneName()
    {
        if (GameManager.instance == null) return "N/A";
        return GameManager.instance.sceneName;
    }
}

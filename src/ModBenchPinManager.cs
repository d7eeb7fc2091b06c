using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps one map pin for each modded bench, as children of its own object. It is created when a
/// game starts and destroyed on return to the main menu, so it lives across scene loads until then.
/// </summary>
public class ModBenchPinManager : MonoBehaviour
{
    public static ModBenchPinManager Instance { get; private set; }

    private const string PinPrefix = "Pin_";
    private readonly Dictionary<string, GameObject> _pins = new Dictionary<string, GameObject>();
    // Pins of destroyed benches that are still the respawn point are tinted, since those benches
    // go once the respawn point moves.
    private static readonly Color TemporaryPinColor = new Color(1f, 0.3f, 0.3f, 0.6f);

    private void Awake()
    {
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void ScheduleRecreation(List<BenchData> benches)
    {
        StartCoroutine(RecreatePins(benches));
    }

    private IEnumerator RecreatePins(List<BenchData> benches)
    {
        // Made a frame later rather than at once.
        yield return null;
        foreach (var pin in _pins.Values) Destroy(pin);
        _pins.Clear();
        foreach (var benchData in benches) CreatePinForBench(benchData);
    }

    public void CreatePinForBench(BenchData benchData)
    {
        // The pin sits at the bench's saved position. The caller saves the list after this call,
        // so the pin position is kept with it.
        benchData.PinPositionX = benchData.PositionX;
        benchData.PinPositionY = benchData.PositionY;
        // Not named by the bare ID, which GameObject.Find looks up to find the bench itself.
        GameObject pin = new GameObject(PinPrefix + benchData.ID);
        pin.transform.SetParent(transform, false);
        pin.transform.localPosition = new Vector3(benchData.PinPositionX, benchData.PinPositionY, 0f);
        pin.AddComponent<SpriteRenderer>();
        _pins[benchData.ID] = pin;
    }

    public void ConvertPinToTemporary(string oldId, string newId, BenchData benchData)
    {
        if (!_pins.TryGetValue(oldId, out GameObject pin))
        {
            CreatePinForBench(benchData);
            pin = _pins[newId];
        }
        _pins.Remove(oldId);
        pin.name = PinPrefix + newId;
        pin.GetComponent<SpriteRenderer>().color = TemporaryPinColor;
        _pins[newId] = pin;
    }

    public void RemovePin(string benchId)
    {
        if (_pins.TryGetValue(benchId, out GameObject pin))
        {
            Destroy(pin);
            _pins.Remove(benchId);
        }
    }
}

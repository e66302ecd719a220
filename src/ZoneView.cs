/*
 * Polls the zone's agents from the server and keeps one sphere in the scene for each of them.
 * Start launches the Poll coroutine, which sends one request at a time to url and passes each
 * successful reply to Apply. Apply rewrites _agents and moves, creates or destroys spheres in
 * _objects to match the reply, then recounts the agents near the player's home. After every Apply
 * the two dictionaries hold the same ids, which TryPickAgent relies on. SetPlayer rewrites the
 * player=N part of url, so the next request asks for another player's zone.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Game7.Client;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// The zone around the player: polls the server for its agents and the player's home, keeps one
/// primitive per agent and answers the other scripts' questions about the zone.
/// </summary>
public class ZoneView : MonoBehaviour
{
    [Header("Сеть")]
    [Tooltip("Адрес списка существ зоны; player=N в запросе — номер игрока")]
    public string url = "https://world.example/api/zone/agents?player=0";
    [Tooltip("Опрос сервера, секунд")]
    public float pollSeconds = 1f;

    [Header("Вид")]
    [Tooltip("Юнитов сцены на клетку")]
    public float scale = 0.1f;
    [Tooltip("Размер существа, юниты сцены")]
    public float agentSize = 1.4f;
    [Tooltip("Радиус «рядом» вокруг игрока, юниты сцены")]
    public float nearRadius = 20f;
    [Tooltip("Радиус выбора существа кликом, пиксели")]
    public float pickPixels = 30f;

    /// <summary>
    /// One agent as the last reply gave it; it is a struct, so TryPickAgent hands out a copy.
    /// </summary>
    public struct Agent
    {
        public int Id, Species;
        public float Energy;
        public short AgeTenths;
        public float X, Y;
    }

    /// <summary>
    /// Keyed by agent id, with the same key set as _objects once Apply has run.
    /// </summary>
    readonly Dictionary<int, Agent> _agents = new Dictionary<int, Agent>();
    readonly Dictionary<int, GameObject> _objects = new Dictionary<int, GameObject>();

    /// <summary>
    /// False when the reply's player is not an object; PlayerWorld then keeps its last value.
    /// </summary>
    public bool HasPlayer { get; private set; }
    public Vector3 PlayerWorld { get; private set; }
    /// <summary>
    /// Agents within nearRadius of PlayerWorld on the ground plane; 0 while there is no player.
    /// </summary>
    public int NearCount { get; private set; }

    /// <summary>N from "player=N" in url, 0 when absent; read from url so any Start order sees it.</summary>
    public int PlayerIndex
    {
        get
        {
            // Only the first player= followed by digits counts: "...?player=12" gives 12, and a
            // url without one gives 0.
            var m = Regex.Match(url ?? "", @"player=(\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        }
    }

    public void SetPlayer(int player)
    {
        // Replaces every existing player=N but adds none, so a url without one is left unchanged
        // and PlayerIndex stays 0.
        url = Regex.Replace(url ?? "", @"player=\d+", "player=" + player.ToString(CultureInfo.InvariantCulture));
    }

    void Start()
    {
        StartCoroutine(Poll());
    }

    // One request at a time, then a pause of pollSeconds.
    IEnumerator Poll()
    {
        while (true)
        {
            // url is read again on each round, so a SetPlayer call takes effect with the next
            // request.
            using (var req = UnityWebRequest.Get(url))
            {
                // Eight seconds; a failed or timed-out request changes nothing, and the spheres
                // stay where the last good reply put them.
                req.timeout = 8;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                    Apply(JsonValue.TryParse(req.downloadHandler.text));
            }
            // The pause adds up scaled Time.deltaTime, so while Time.timeScale is 0 it never ends
            // and polling stops.
            for (float t = 0f; t < pollSeconds; t += Time.deltaTime)
                yield return null;
        }
    }

    void Apply(JsonValue json)
    {
        // An unparsed reply leaves the agents, spheres and counts as they were.
        if (json == null) return;
        var player = json["player"];
        HasPlayer = player.IsObject;
        if (HasPlayer) PlayerWorld = World(player["x"].AsDouble(), player["y"].AsDouble(), 0f);

        // Ids in this reply; any sphere whose id is not here is removed below. If an id repeats,
        // its last entry wins and it still has one sphere.
        var seen = new HashSet<int>();
        foreach (var item in json["agents"].Items)
        {
            var agent = new Agent
            {
                Id = item["id"].AsInt(),
                Species = item["species"].AsInt(),
                Energy = (float)item["energy"].AsDouble(),
                AgeTenths = (short)item["age"].AsInt(),
                X = (float)item["x"].AsDouble(),
                Y = (float)item["y"].AsDouble(),
            };
            seen.Add(agent.Id);
            _agents[agent.Id] = agent;
            // A sphere is made once per id and then only moved, so a change to agentSize resizes
            // only new spheres, though every sphere's height follows the current value.
            if (!_objects.TryGetValue(agent.Id, out var go))
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.name = "agent " + agent.Id;
                go.transform.localScale = Vector3.one * agentSize;
                _objects[agent.Id] = go;
            }
            // The sphere stands on the ground at its cell.
            go.transform.position = World(agent.X, agent.Y, agentSize * 0.5f);
        }
        // The keys are copied first because removing from a Dictionary while enumerating it
        // throws.
        foreach (var id in new List<int>(_objects.Keys))
        {
            if (seen.Contains(id)) continue;
            // Destroy takes effect later in the frame, but the id leaves both dictionaries at
            // once, so picking and counting skip it straight away.
            Destroy(_objects[id]);
            _objects.Remove(id);
            _agents.Remove(id);
        }

        NearCount = 0;
        if (!HasPlayer) return;
        foreach (var go in _objects.Values)
        {
            var d = go.transform.position - PlayerWorld;
            // The height is dropped because spheres sit at agentSize/2 and the player at 0. For
            // example, with scale 0.1, an agent at cell (1100, 1000) and a home at (1000, 1000)
            // are 10 units apart, which is within 20, so it counts.
            d.y = 0f;
            if (d.magnitude <= nearRadius) NearCount++;
        }
    }

    /// <summary>Cell (x, y) stands at (x·scale − 100, height, y·scale − 100), where CreatureCard puts its marker.</summary>
    Vector3 World(double x, double y, float height)
    {
        // The float cast comes before the multiply. With scale 0.1, cell 0 maps to −100, cell 1000
        // to 0 and cell 2000 to 100.
        return new Vector3((float)x * scale - 100f, height, (float)y * scale - 100f);
    }

    /// <summary>The agent drawn nearest the mouse on screen, within pickPixels.</summary>
    public bool TryPickAgent(Vector3 mouse, out Agent pick)
    {
        pick = default;
        var cam = Camera.main;
        if (cam == null) return false;
        // Only spheres within pickPixels qualify, and each closer one lowers the bar. At 12 px and
        // then 8 px, the 8 px one wins; on an exact tie, the later one in enumeration wins.
        float best = pickPixels;
        bool found = false;
        foreach (var pair in _objects)
        {
            var p = cam.WorldToScreenPoint(pair.Value.transform.position);
            // A point with z at or below 0 is behind the camera, and its screen coordinates would
            // be meaningless.
            if (p.z <= 0f) continue;
            float dx = p.x - mouse.x, dy = p.y - mouse.y;
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            if (d > best) continue;
            best = d;
            // This lookup cannot miss, because Apply keeps _agents and _objects in step.
            pick = _agents[pair.Key];
            found = true;
        }
        return found;
    }
}

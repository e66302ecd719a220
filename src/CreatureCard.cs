/*
 * Shows an info card and a marker disc for a creature picked with a left click in the zone view.
 * Update records the picked agent's id, species index, energy, age and position into fields. OnGUI
 * joins those with the species entry cached by RefreshSpecies and the lineage line built by
 * FetchLineage. The species cache reloads on a timer and whenever a pick names an uncached
 * species. Card and marker stay up until Escape, a right click, or a left click that hits no
 * agent.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Game7.Client;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

public class CreatureCard : MonoBehaviour
{
    [Header("Сеть")]
    public string baseUrl = "https://world.example/api";
    [Tooltip("Держать список видов свежим, секунд")]
    public float speciesSeconds = 20f;
    [Header("Выбор")]
    [Tooltip("Объект с ZoneView")]
    public ZoneView zone;
    [Tooltip("Смещение клика от панели конструктора, пиксели")]
    public float panelWidth = 470f;
    /// <summary>
    /// _timer counts seconds toward the next species reload; _busy is true while a species request
    /// is in flight, so the timer does not start a second one.
    /// </summary>
    private float _timer; private bool _busy;
    /// <summary>
    /// Species entries keyed by their "index" field, replaced wholesale on every successful reload.
    /// </summary>
    private readonly Dictionary<int, JsonValue> _species = new Dictionary<int, JsonValue>();
    /// <summary>Выбранное существо: вид, имя автора и характер подпишем локально — в per-instance карточке их нет.</summary>
    private bool _open;
    /// <summary>
    /// Creature id taken from the species entry's "creature" field; 0 means no lineage fetch and no
    /// lineage button.
    /// </summary>
    private int _creatureId;
    private int _agentId;
    private int _speciesIndex = -1;
    private float _energy;
    /// <summary>
    /// Age in tenths of a day: 37 is shown as 3.7 days.
    /// </summary>
    private short _ageTenths;
    private float _worldX, _worldY;
    private GameObject _marker;
    /// <summary>
    /// One-line lineage text, reset to empty on each pick so the previous creature's line is not
    /// shown for the new one.
    /// </summary>
    private string _lineage = "";
    /// <summary>
    /// Card rectangle in GUI coordinates from the last OnGUI pass, read by OverPanels.
    /// </summary>
    private Rect _cardRect;

    private GUIStyle _label, _title, _small;
    private Texture2D _bg;

    private void Start()
    {
        if (zone == null) zone = FindObjectOfType<ZoneView>();
        _bg = new Texture2D(1, 1);
        _bg.SetPixel(0, 0, new Color(0.05f, 0.07f, 0.09f, 0.86f));
        _bg.Apply();
        // The first species load starts at once rather than after speciesSeconds.
        StartCoroutine(RefreshSpecies());
    }

    private void Update()
    {
        _timer += Time.deltaTime;
        if (_timer >= speciesSeconds && !_busy)
        {
            _timer = 0f;
            StartCoroutine(RefreshSpecies());
        }
        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) Close();
        // Clicks over the side panels or the open card are left to those panels and neither pick
        // nor close.
        if (Input.GetMouseButtonDown(0) && !OverPanels(Input.mousePosition))
        {
            if (zone != null && zone.TryPickAgent(Input.mousePosition, out var pick))
            {
                _agentId = pick.Id; _speciesIndex = pick.Species;
                _energy = pick.Energy; _ageTenths = pick.AgeTenths;
                _worldX = pick.X; _worldY = pick.Y;
                _open = true; _lineage = "";
                // If the species is not cached yet, the lookup below finds nothing and _creatureId
                // becomes 0, so this pick gets no lineage; the reload only fills in the card text
                // once it lands.
                if (!_species.ContainsKey(_speciesIndex)) StartCoroutine(RefreshSpecies());
                _creatureId = _species.TryGetValue(_speciesIndex, out var v) ? v["creature"].AsInt(0) : 0;
                if (_creatureId > 0) StartCoroutine(FetchLineage(_creatureId));
                var panel = GetComponent<LineagePanel>();
                // The lineage panel, if one sits on this object, is told about the pick even when
                // the id is 0.
                if (panel != null) panel.Remember(_creatureId);
            }
            else
            {
                Close();
            }
        }
        UpdateMarker();
    }

    /// <summary>Клик по панелям (конструктор — по левому краю, HUD — по правому) не перехватываем.</summary>
    private bool OverPanels(Vector3 mouse)
    {
        // Input.mousePosition has its origin at the bottom left, so y > Screen.height - 680 means
        // the top 680 pixels. This box covers the left panel of width panelWidth, and the next one
        // covers the right 440 pixels of the top 560.
        if (mouse.x < panelWidth && mouse.y > Screen.height - 680f) return true;
        if (mouse.x > Screen.width - 440f && mouse.y > Screen.height - 560f) return true;
        // The open card itself, so its lineage button gets the click.
        if (_open && _cardRect.Contains(new Vector2(mouse.x, Screen.height - mouse.y))) return true;
        return false;
    }

    /// <summary>Плоский цветной диск над выбранным существом.</summary>
    private void UpdateMarker()
    {
        if (!_open)
        {
            if (_marker != null && _marker.activeSelf) _marker.SetActive(false);
            return;
        }
        // The marker is built once on first open and afterwards only hidden and shown; neither
        // Close nor this method destroys it.
        if (_marker == null)
        {
            _marker = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            _marker.name = "picked";
            var col = _marker.GetComponent<Collider>();
            // Its collider is removed, so the disc takes no part in physics queries.
            if (col != null) Destroy(col);
            var ren = _marker.GetComponent<Renderer>();
            // With a render pipeline asset set, the URP Lit shader is tried; Standard is the
            // fallback when that lookup returns null.
            Shader shader = GraphicsSettings.currentRenderPipeline != null
                ? Shader.Find("Universal Render Pipeline/Lit") : Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Standard");
            var mat = new Material(shader) { name = "picked" };
            // The colour is written under both _Color and _BaseColor, since the two shaders name
            // the property differently.
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(0.2f, 1f, 0.9f));
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", new Color(0.2f, 1f, 0.9f));
            if (ren != null) ren.sharedMaterial = mat;
        }
        float scale = zone != null ? zone.scale : 0.1f;
        float size = zone != null ? zone.agentSize : 1.4f;
        // World cells map to scene units by scale with a 100-unit shift: x 1000 at scale 0.1 gives
        // 1000 * 0.1 - 100 = 0. Height and diameter are 1.6 agent sizes, and a y scale of 0.04
        // flattens the cylinder into a disc.
        _marker.transform.position = new Vector3(_worldX * scale - 100f, size * 1.6f, _worldY * scale - 100f);
        _marker.transform.localScale = new Vector3(size * 1.6f, 0.04f, size * 1.6f);
        if (!_marker.activeSelf) _marker.SetActive(true);
    }

    private void Close()
    {
        // Only the flag and the marker change; the last pick's fields stay until the next pick
        // overwrites them.
        _open = false;
        if (_marker != null) _marker.SetActive(false);
    }

    /// <summary>Подтягивает справочник видов: имя, автор, характер — всё кешируется для карточки.</summary>
    private IEnumerator RefreshSpecies()
    {
        _busy = true;
        using (var req = UnityWebRequest.Get(baseUrl + "/world/species"))
        {
            req.timeout = 8;
            yield return req.SendWebRequest();
            // A failed request passes null to TryParse, and the cache is cleared only after an
            // object parses, so a failed reload keeps the old entries.
            var json = JsonValue.TryParse(req.result == UnityWebRequest.Result.Success ? req.downloadHandler.text : null);
            if (json != null && json.IsObject)
            {
                _species.Clear();
                foreach (var item in json["species"].Items)
                {
                    // Items with a negative index, or none (with -1 as the fallback), are skipped;
                    // a repeated index keeps the later item.
                    int index = item["index"].AsInt(-1);
                    if (index >= 0) _species[index] = item;
                }
            }
        }
        _busy = false;
    }

    /// <summary>Компактная родословная: поколение, предок и сколько потомков — одной строкой.</summary>
    private IEnumerator FetchLineage(int creatureId)
    {
        using (var req = UnityWebRequest.Get($"{baseUrl}/creature/lineage?id={creatureId}"))
        {
            req.timeout = 8;
            yield return req.SendWebRequest();
            // A reply for a creature picked before the current one is dropped.
            if (req.result != UnityWebRequest.Result.Success || creatureId != _creatureId) yield break;
            var json = JsonValue.TryParse(req.downloadHandler.text);
            if (json == null || !json["ok"].AsBool(false)) yield break;
            int gen = json["generation"].AsInt(0);
            int parent = json["parent"].AsInt(0);
            int kids = json["childrenCount"].AsInt(0);
            string line = $"поколение {gen}";
            if (parent > 0)
            {
                // The first ancestor is read as the parent's record. Its name falls back to "#"
                // plus the parent id, and the author is appended only when non-empty: generation
                // 3, parent 12 with no name and 2 children gives "поколение 3 · предок: #12 ·
                // потомков: 2".
                var p = json["ancestors"][0];
                string name = p["name"].AsString("#" + parent);
                string author = p["author"].AsString("");
                line += " · предок: " + name + (author.Length > 0 ? $" ({author})" : "");
            }
            else line += " · исходная линия";
            if (kids > 0) line += $" · потомков: {kids}";
            // The text is published only once complete, so OnGUI never shows a half-built line.
            _lineage = line;
        }
    }

    private void OnGUI()
    {
        if (!_open) return;
        // Styles are built lazily here because GUI.skin can only be read inside OnGUI.
        if (_label == null)
        {
            _label = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true };
            _label.normal.textColor = new Color(0.9f, 0.92f, 0.95f);
            _title = new GUIStyle(_label) { fontSize = 15, fontStyle = FontStyle.Bold };
            _title.normal.textColor = new Color(0.98f, 0.92f, 0.62f);
            _small = new GUIStyle(_label) { fontSize = 11 };
            _small.normal.textColor = new Color(0.72f, 0.76f, 0.8f);
        }

        // With no cached entry, sp stays null and every value below takes its placeholder: the
        // name becomes "существо #" plus the index and the counts are zero.
        _species.TryGetValue(_speciesIndex, out var sp);
        string spName = sp != null ? sp["name"].AsString("существо") : "существо #" + _speciesIndex;
        string spAuthor = sp != null ? sp["author"].AsString("мир") : "мир";
        double size = sp != null ? sp["s"].AsDouble(0d) : 0;
        double metab = sp != null ? sp["metabolism"].AsDouble(0d) : 0;
        string kind = sp != null ? sp["kind"].AsString("") : "";
        string niche = sp != null ? sp["niche"].AsString("") : "";
        long alive = sp != null ? sp["alive"].AsInt(0) : 0;
        var rules = sp != null ? sp["rules"] : null;
        int ruleCount = rules != null ? rules.Count : 0;

        // Height grows 18 pixels per rule, with one row reserved for the no-rules line: 3 rules
        // give 182 + 54 = 236, none give 200. The card sits 34 pixels above the bottom edge and 12
        // from the left.
        float height = 182 + Mathf.Max(1, ruleCount) * 18;
        float x = 12, y = Screen.height - height - 34;
        // Stored for OverPanels, so a click on the card's button is not taken as a pick.
        _cardRect = new Rect(x, y, 400, height);
        GUI.DrawTexture(_cardRect, _bg);
        GUILayout.BeginArea(new Rect(x + 10, y + 8, 380, height - 16));
        GUILayout.Label($"{spName} <size=11>· особь #{_agentId}</size>", _title);
        GUILayout.Label($"автор: {spAuthor} · вид №{_speciesIndex} · живых в мире: {alive}", _label);
        GUILayout.Label($"размер S {Fmt(size)} · метаболизм {Fmt(metab)}/сут · {KindRu(kind)}"
                        + (niche.Length > 0 ? " · ниша: " + niche : ""), _label);
        GUILayout.Label($"энергия {Fmt(_energy)} · возраст {Fmt(_ageTenths / 10f)} сут · клетка {Fmt(_worldX)}, {Fmt(_worldY)}", _label);
        if (_lineage.Length > 0) GUILayout.Label(_lineage, _label);
        var ch = sp != null ? sp["character"] : null;
        if (ch != null && ch.IsObject)
            GUILayout.Label($"характер: трусость {Fmt(ch["timidity"].AsDouble(0d))} · любопытство {Fmt(ch["curiosity"].AsDouble(0d))} · агрессия {Fmt(ch["aggression"].AsDouble(0d))} · социальность {Fmt(ch["sociability"].AsDouble(0d))}", _small);
        // Shown only when the species named a creature id; the button hands that id to the lineage
        // panel.
        if (_creatureId > 0 && GUILayout.Button("родословная", GUILayout.Width(120)))
        {
            var panel = GetComponent<LineagePanel>();
            if (panel != null) panel.Open(_creatureId);
        }
        if (ruleCount == 0)
            GUILayout.Label("правил нет — живёт по базовым инстинктам", _small);
        else
        {
            // At most the first 8 rules are listed; missing when/then parts show as "?", and the
            // unless clause is added only when non-empty.
            for (int i = 0; i < ruleCount && i < 8; i++)
            {
                var r = rules[i];
                string unless = r["unless"].AsString("");
                string line = $"{i + 1}. если {r["when"].AsString("?")} → {r["then"].AsString("?")}";
                if (unless.Length > 0) line += " (кроме: " + unless + ")";
                line += $" · приоритет {r["priority"].AsInt(0)}";
                GUILayout.Label(line, _label);
            }
        }
        GUILayout.Label("Esc или правый клик — закрыть", _small);
        GUILayout.EndArea();
    }

    private static string KindRu(string kind)
    {
        switch (kind)
        {
            case "universal": return "универсал";
            case "specialist": return "специалист";
            case "carnivore": return "хищник";
            case "herbivore": return "травоядный";
            // Unknown kinds pass through unchanged, and an empty kind shows as a dash.
            default: return kind.Length > 0 ? kind : "—";
        }
    }

    private static string Fmt(double v)
    {
        // At most one decimal, with a dot separator in every locale: 3.14 gives "3.1" and 2.0
        // gives "2".
        return v.ToString("0.#", CultureInfo.InvariantCulture);
    }

    private void OnDestroy()
    {
        // Both objects are created at runtime by this component, so it destroys them itself.
        if (_bg != null) Destroy(_bg);
        if (_marker != null) Destroy(_marker);
    }
}

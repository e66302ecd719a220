/*
 * Shows a creature's lineage in an immediate-mode window: a list of ancestors above a tree of
 * descendants, fetched from a web endpoint. Update reads the toggle, Escape and middle-mouse input
 * and calls Open, which sets the shown id and starts the Load coroutine unless one is already
 * running. Load requests the tree for the current id and depth, then either parses the JSON reply
 * into the ancestor lists and a Node tree built recursively by ReadNode, or stores an error text.
 * OnGUI draws whatever state Load left, and clicks on ancestors or tree rows call Open again, so
 * navigation loops back through the same fetch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Game7.Client;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Родословная творения: предки вверх и дерево потомков вниз.
/// Открывается на последнего выбранного в мире творения.
/// </summary>
public class LineagePanel : MonoBehaviour
{
    [Header("Сеть")]
    public string baseUrl = "https://lineage-server.example/api";
    /// <summary>
    /// Sent as a query parameter; the 2/3/5 buttons in OnGUI change it and then reload.
    /// </summary>
    public int depth = 3;
    public KeyCode toggleKey = KeyCode.L;

    [Header("Вид")]
    public bool visible = false;
    public ZoneView zone;

    /// <summary>
    /// Id currently shown; it is 0 until something is opened, and Update and Reload treat any value
    /// not above 0 as no target.
    /// </summary>
    int _id;
    Node _root;
    /// <summary>
    /// Load fills both lists in one step, so index i of the labels matches index i of the ids;
    /// OnGUI relies on this to open the clicked ancestor.
    /// </summary>
    readonly List<string> _ancestors = new List<string>();
    readonly List<int> _ancestorIds = new List<int>();
    string _error = "";
    /// <summary>
    /// True while a Load coroutine runs; Open and Reload check it so they don't start a second
    /// request.
    /// </summary>
    bool _busy;
    Vector2 _scroll;
    Texture2D _bg;
    GUIStyle _label, _title, _small;

    void Start()
    {
        if (zone == null) zone = FindObjectOfType<ZoneView>();
        // A 1×1 texture that GUI.DrawTexture stretches over the whole window as its translucent
        // backdrop; OnDestroy releases it.
        _bg = new Texture2D(1, 1);
        _bg.SetPixel(0, 0, new Color(0.05f, 0.07f, 0.09f, 0.90f));
        _bg.Apply();
    }

    void Update()
    {
        if (Input.GetKeyDown(toggleKey))
        {
            // Открыть на последнего выбранного в мире, иначе на своего
            int pick = _lastSelected > 0 ? _lastSelected : _id;
            // With nothing ever selected or opened, both values are 0, so L just keeps the panel
            // hidden.
            if (pick > 0) Open(pick); else visible = false;
        }
        if (Input.GetKeyDown(KeyCode.Escape) && visible) visible = false;
        if (visible && _id > 0 && Input.GetMouseButtonDown(2))
        {
            // средняя кнопка — к выбранному в мире существу без закрытия окна
            if (_lastSelected > 0 && _lastSelected != _id) Open(_lastSelected);
        }
    }

    /// <summary>Открывает дерево конкретного творения (клик в мире или средняя кнопка мыши).</summary>
    public void Open(int creatureId)
    {
        // Ids of 0 or below are ignored, so the 0 default of a missing JSON id can't open an empty
        // tree.
        if (creatureId <= 0) return;
        _id = creatureId;
        _lastSelected = creatureId;
        visible = true;
        // Clearing the root blanks the tree at once; the ancestor list stays until Load replaces
        // it.
        _root = null;
        _error = "";
        // Only one Load runs at a time. While a request is in flight, no second one is started:
        // that one loads the new id when its reply comes.
        if (!_busy) StartCoroutine(Load());
    }

    int _lastSelected;
    // Выбор когда панель закрыта — запоминается, чтобы L открывал именно его
    public void Remember(int creatureId) { if (creatureId > 0) _lastSelected = creatureId; }

    IEnumerator Load()
    {
        _busy = true;
        // The id is copied before the request so it can be compared with _id after the yield,
        // which detects an Open made while waiting.
        int id = _id;
        string url = $"{baseUrl}/creature/tree?id={id}&depth={depth}";
        using (var req = UnityWebRequest.Get(url))
        {
            // Timeout in seconds; a request that times out ends without success and falls into the
            // no-connection branch.
            req.timeout = 8;
            yield return req.SendWebRequest();
            // Open changed the id meanwhile: this reply is dropped and the new id is loaded.
            if (id != _id) { _busy = false; StartCoroutine(Load()); yield break; }
            // When no response arrives, the shown code is 0. A refusal still carries the server's
            // error in its body, so it is read below.
            if (req.result != UnityWebRequest.Result.Success && req.result != UnityWebRequest.Result.ProtocolError) _error = $"нет связи: {req.responseCode}";
            else
            {
                var j = JsonValue.TryParse(req.downloadHandler.text);
                // A reply counts as a failure when it doesn't parse or its ok flag is absent or
                // false; the server's error text is shown if present, with a fallback otherwise.
                if (j == null || !j["ok"].AsBool(false)) _error = j != null ? j["error"].AsString("не удалось прочитать дерево") : "пустой ответ";
                else
                {
                    _root = ReadNode(j["root"]);
                    // Both lists are cleared together so they stay in step; an ancestor with id
                    // 12, name Fox and generation 4 becomes the label "#12 Fox · пок. 4 · "
                    // followed by its author.
                    _ancestors.Clear();
                    _ancestorIds.Clear();
                    foreach (var a in j["ancestors"].Items)
                    {
                        _ancestorIds.Add(a["id"].AsInt(0));
                        _ancestors.Add($"#{a["id"].AsInt(0)} {a["name"].AsString("")} · пок. {a["generation"].AsInt(0)} · {a["author"].AsString("")}");
                    }
                }
            }
        }
        // Reached on every path that doesn't restart Load, errors included, so the loading label
        // disappears and new requests can start.
        _busy = false;
    }

    /// <summary>
    /// Builds a Node from one JSON object and recurses into its children array, so the tree mirrors
    /// the nesting of the reply; missing fields fall back to 0, empty strings or false.
    /// </summary>
    static Node ReadNode(JsonValue v)
    {
        var n = new Node
        {
            Id = v["id"].AsInt(0),
            Name = v["name"].AsString(""),
            Author = v["author"].AsString(""),
            Generation = v["generation"].AsInt(0),
            S = v["s"].AsDouble(0),
            Alive = v["alive"].AsInt(0),
            ChildrenCount = v["childrenCount"].AsInt(0),
            Truncated = v["truncated"].AsBool(false)
        };
        foreach (var c in v["children"].Items) n.Children.Add(ReadNode(c));
        return n;
    }

    void OnGUI()
    {
        if (!visible) return;
        // Styles need GUI.skin, which is usable only inside OnGUI, so they are built on the first
        // visible frame and reused afterwards.
        if (_label == null)
        {
            _label = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true };
            _label.normal.textColor = new Color(0.9f, 0.92f, 0.95f);
            _title = new GUIStyle(_label) { fontSize = 15, fontStyle = FontStyle.Bold };
            _title.normal.textColor = new Color(0.98f, 0.92f, 0.62f);
            _small = new GUIStyle(_label) { fontSize = 11 };
            _small.normal.textColor = new Color(0.72f, 0.76f, 0.80f);
        }
        float w = 560f, h = 520f;
        // Centred horizontally; vertically at 35% of the free space, never closer than 20 pixels
        // to the top. On 1920×1080: x = (1920−560)/2 = 680, y = max(20, 560×0.35) = 196.
        float x = (Screen.width - w) * 0.5f, y = Mathf.Max(20f, (Screen.height - h) * 0.35f);
        GUI.DrawTexture(new Rect(x, y, w, h), _bg);
        GUILayout.BeginArea(new Rect(x + 12, y + 10, w - 24, h - 20));

        GUILayout.BeginHorizontal();
        GUILayout.Label($"<b>Родословная</b> #{_id}", _title);
        GUILayout.FlexibleSpace();
        // While a request is running the button only stores the new depth, which the next Load
        // then uses.
        if (GUILayout.Button("2", GUILayout.Width(28))) { depth = 2; Reload(); }
        if (GUILayout.Button("3", GUILayout.Width(28))) { depth = 3; Reload(); }
        if (GUILayout.Button("5", GUILayout.Width(28))) { depth = 5; Reload(); }
        if (GUILayout.Button("×", GUILayout.Width(28))) visible = false;
        GUILayout.EndHorizontal();
        if (_busy) GUILayout.Label("загружаю…", _small);
        // GUI.color tints every control drawn after it, so it is reset to white right after the
        // error label.
        if (_error.Length > 0) { GUI.color = new Color(1f, 0.55f, 0.5f); GUILayout.Label(_error, _label); GUI.color = Color.white; }

        _scroll = GUILayout.BeginScrollView(_scroll);
        if (_ancestors.Count > 0)
        {
            GUILayout.Label("Предки", _title);
            for (int i = 0; i < _ancestors.Count; i++)
                if (GUILayout.Button(_ancestors[i], _label)) Open(_ancestorIds[i]);
            GUILayout.Space(8);
        }
        if (_root != null)
        {
            GUILayout.Label($"Дерево потомков · глубина {depth}", _title);
            DrawNode(_root, 0);
        }
        GUILayout.EndScrollView();
        GUILayout.Label("Нажми творение в мире и жми L · Esc — закрыть", _small);
        GUILayout.EndArea();
    }

    void Reload()
    {
        // Unlike Open, this leaves the shown tree in place while the new reply loads.
        if (_id > 0 && !_busy) StartCoroutine(Load());
    }

    void DrawNode(Node n, int level)
    {
        GUILayout.BeginHorizontal();
        // Each level indents by 18 pixels: a grandchild at level 2 starts 36 pixels in.
        GUILayout.Space(level * 18f);
        string mark = n.Children.Count > 0 ? "▾ " : "· ";
        if (GUILayout.Button($"{mark}#{n.Id} {n.Name}", _label, GUILayout.Width(240))) Open(n.Id);
        string stats = $"пок. {n.Generation} · {n.Author} · живых {n.Alive}";
        // ChildrenCount is the server's total; when it exceeds the children actually sent, say 7
        // against 3, the total is appended to the stats.
        if (n.ChildrenCount > n.Children.Count) stats += $" · детей {n.ChildrenCount}";
        GUILayout.Label(stats, _small);
        GUILayout.EndHorizontal();
        // Truncated comes straight from the reply's flag; the note is indented with level × 18
        // spaces.
        if (n.Truncated) GUILayout.Label($"{new string(' ', level * 18)}…ветви обрезаны глубиной", _small);
        // Children are drawn after their parent's row, depth-first, so the tree reads top-down
        // like an outline.
        foreach (var c in n.Children) DrawNode(c, level + 1);
    }

    void OnDestroy()
    {
        if (_bg != null) Destroy(_bg);
    }

    /// <summary>
    /// Data holder filled by ReadNode; Children is created empty and is read-only, so ReadNode adds
    /// to it directly.
    /// </summary>
    sealed class Node
    {
        public int Id, Generation;
        public double S;
        public int Alive, ChildrenCount;
        public bool Truncated;
        public string Name = "", Author = "";
        public readonly List<Node> Children = new List<Node>();
    }
}

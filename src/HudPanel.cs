/*
 * Draws a toggleable status box in the top-right corner for one player and keeps it filled from
 * the server. While the box is visible, Update starts RefreshAll every refreshSeconds, which
 * chains five GET requests through Get, one after another: player summary, zone summary, seven-day
 * digest, chronicle and auction history. Each callback copies its JSON into fields that OnGUI
 * reads. The digest and auction steps also compare against earlier replies and raise short
 * bottom-centre messages through Toast for extinct lines and the player's own sales and purchases.
 * Start resolves the player number that every per-player URL uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Game7.Client;
using UnityEngine;
using UnityEngine.Networking;

public class HudPanel : MonoBehaviour
{
    [Header("Сеть")]
    public string baseUrl = "https://world.example/api";
    [Tooltip("Номер демиурга; -1 — взять из ZoneView")]
    public int player = -1;
    [Header("Вид")]
    public float refreshSeconds = 5f;
    public float chronicleSeconds = 10f;
    public bool visible = true;
    public KeyCode toggleKey = KeyCode.F1;
    [Tooltip("Объект с ZoneView — для числа существ рядом")]
    public ZoneView zone;

    /// <summary>
    /// _timer counts toward the next refresh; _busy stays true for the whole request chain, so
    /// chains never overlap.
    /// </summary>
    private float _timer, _chronTimer;
    private bool _busy;
    private string _error = "";
    /// <summary>
    /// _limit starts at 150, and a summary reply falls back to 150 only while the current limit is
    /// 0.
    /// </summary>
    private int _balance, _limit = 150;
    private double _income;
    private int _biomass;
    private string _who = "демиург";
    // Сводка мира и дайджест личной хроники.
    private int _day;
    private string _season = "", _summary = "";
    private int _worldAgents;
    private double _grass, _roots;
    private int _born, _grow, _loss, _extinct, _ownAlive;
    private readonly List<string> _lines = new List<string>();
    private readonly List<Color> _colors = new List<Color>();
    private readonly List<string> _own = new List<string>();
    /// <summary>
    /// Last alive count per creature id from the digest, never cleared, so a line dropping to 0
    /// alive is noticed against its previous reply.
    /// </summary>
    private readonly Dictionary<int, int> _lastAlive = new Dictionary<int, int>();
    /// <summary>
    /// Parallel to _toastUntil: entry i expires when Time.time reaches _toastUntil[i], and both
    /// lists are added to and removed from together.
    /// </summary>
    private readonly List<string> _toasts = new List<string>();
    private readonly List<float> _toastUntil = new List<float>();
    /// <summary>
    /// Ids of the player's sold deals already seen; _dealsReady turns true after the first parsed
    /// history, so deals that existed before it never toast.
    /// </summary>
    private readonly HashSet<int> _seenDeals = new HashSet<int>();
    private bool _dealsReady;

    private GUIStyle _label, _title;
    private Texture2D _boxBg;

    private void Start()
    {
        if (zone == null) zone = FindObjectOfType<ZoneView>();
        if (player < 0)
        {
            player = 0;
            if (zone != null)
            {
                // The player number is read from a "player=" query in the ZoneView url:
                // "...?player=3" gives 3; with no match or no zone it stays 0.
                var m = System.Text.RegularExpressions.Regex.Match(zone.url ?? "", @"player=(\d+)");
                if (m.Success) player = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            }
        }
        _boxBg = new Texture2D(1, 1);
        _boxBg.SetPixel(0, 0, new Color(0.05f, 0.07f, 0.09f, 0.82f));
        _boxBg.Apply();
    }

    private void Update()
    {
        if (Input.GetKeyDown(toggleKey)) visible = !visible;
        // Expired toasts are dropped before the visibility check, so they also time out while the
        // box is hidden. Walking backwards keeps RemoveAt from shifting entries not yet checked.
        for (int i = _toasts.Count - 1; i >= 0; i--)
            if (Time.time >= _toastUntil[i]) { _toasts.RemoveAt(i); _toastUntil.RemoveAt(i); }
        if (!visible) return;
        // The refresh timer only advances while visible, so a hidden box sends no requests.
        _timer += Time.deltaTime;
        if (_timer >= refreshSeconds && !_busy)
        {
            _timer = 0f;
            StartCoroutine(RefreshAll());
        }
    }

    /// <summary>Не только баланс: сводка мира, хроника с дайджестом, свои линии — одним циклом раз в 5 с.</summary>
    private IEnumerator RefreshAll()
    {
        _busy = true;
        // Each step yields the whole Get, so the five requests run strictly in order, and a failed
        // one just skips its callback and moves on.
        yield return Get(string.Format(CultureInfo.InvariantCulture, "{0}/player/summary?player={1}", baseUrl, player), body =>
        {
            var json = JsonValue.TryParse(body);
            if (json == null) return;
            // Summary fields pass their current value as the fallback, so a reply missing a key
            // keeps the previous number.
            _balance = json["balance"].AsInt(_balance);
            _income = json["incomePerDay"].AsDouble(_income);
            _biomass = json["biomass"].AsInt(_biomass);
            _limit = json["biomassLimit"].AsInt(_limit == 0 ? 150 : _limit);
            string name = json["name"].AsString("");
            _who = name.Length > 0 ? $"демиург {player} · {name}" : $"демиург {player}";
        });
        yield return Get(baseUrl + "/zone/summary", body =>
        {
            var json = JsonValue.TryParse(body);
            if (json == null) return;
            _worldAgents = json["agents"].AsInt(_worldAgents);
            _grass = json["grass"].AsDouble(_grass);
            _roots = json["roots"].AsDouble(_roots);
            _season = json["season"].AsString(_season);
            _day = json["dayOfYear"].AsInt(_day);
        });
        yield return Get($"{baseUrl}/digest?player={player}&days=7", body =>
        {
            var json = JsonValue.TryParse(body);
            if (json == null) return;
            // Digest counters fall back to 0 instead, so a reply missing them resets the display.
            _born = json["born"].AsInt(0);
            _grow = json["grow"].AsInt(0);
            _loss = json["loss"].AsInt(0);
            _extinct = json["extinct"].AsInt(0);
            _ownAlive = json["alive"].AsInt(0);
            _summary = json["summary"].AsString("");
            _own.Clear();
            foreach (var c in json["creatures"].Items)
            {
                int id = c["id"].AsInt(-1);
                int alive = c["alive"].AsInt(0);
                // A toast fires only for an id seen before with alive above 0 and now at 0; a
                // first sighting only records the count.
                if (id >= 0 && _lastAlive.TryGetValue(id, out int prev) && prev > 0 && alive == 0)
                    Toast($"линия «{c["name"].AsString("без имени")}» вымерла");
                if (id >= 0) _lastAlive[id] = alive;
                // At most 5 living lines are listed; the rest are still tracked above.
                if (alive > 0 && _own.Count < 5)
                {
                    _own.Add(string.Format(CultureInfo.InvariantCulture, "{0} · {1} жив. · +{2}/сут",
                        c["name"].AsString("линия"), alive, Fmt(c["income"].AsDouble(0))));
                }
            }
        });
        yield return Get($"{baseUrl}/chronicle?player={player}&limit=7", body =>
        {
            var json = JsonValue.TryParse(body);
            // Only an array reply replaces the chronicle. Entries with empty text are skipped
            // before either list grows, so _lines and _colors keep matching indices for OnGUI.
            if (json == null || !json.IsArray) return;
            _lines.Clear();
            _colors.Clear();
            foreach (var item in json.Items)
            {
                string text = item["text"].AsString("");
                if (text.Length == 0) continue;
                _lines.Add($"сут. {item["day"].AsInt(0)} · {text}");
                // Colour by event kind: green for births, yellow-green for growth, orange for
                // losses, red for extinctions, grey otherwise.
                switch (item["kind"].AsString(""))
                {
                    case "born": _colors.Add(new Color(0.55f, 0.95f, 0.55f)); break;
                    case "grow": _colors.Add(new Color(0.75f, 0.95f, 0.45f)); break;
                    case "loss": _colors.Add(new Color(0.98f, 0.75f, 0.35f)); break;
                    case "extinct": _colors.Add(new Color(0.98f, 0.45f, 0.4f)); break;
                    default: _colors.Add(new Color(0.8f, 0.82f, 0.85f)); break;
                }
            }
        });
        _chronTimer = chronicleSeconds;
        // Сделки игрока: новая запись в истории = «продан/куплен» во всплывающей строке.
        yield return Get(baseUrl + "/auction/history?limit=10", body =>
        {
            var json = JsonValue.TryParse(body);
            if (json == null) return;
            foreach (var deal in json["deals"].Items)
            {
                // Only sold deals where the player is seller or buyer count; Add returns true only
                // for an id not seen before.
                if (deal["status"].AsString("") != "sold") continue;
                int id = deal["id"].AsInt(0);
                int seller = deal["seller"].AsInt(0);
                int buyer = deal["buyer"].AsInt(0);
                if (seller != player && buyer != player) continue;
                bool fresh = _seenDeals.Add(id);
                if (_dealsReady && fresh)
                {
                    string what = deal["name"].AsString("творение");
                    // The price is truncated toward zero: 12.9 shows as 12.
                    long price = (long)deal["price"].AsDouble(0);
                    Toast(seller == player
                        ? $"продан «{what}» за {price} э"
                        : $"куплено «{what}» за {price} э");
                }
            }
            // Set only when the history parsed, so after a failed first request the next success
            // still seeds the set silently.
            _dealsReady = true;
        });
        _busy = false;
    }

    private IEnumerator Get(string url, System.Action<string> onBody)
    {
        using (var req = UnityWebRequest.Get(url))
        {
            req.timeout = 8;
            yield return req.SendWebRequest();
            // On failure the shared _error gets the response code and message, and the callback is
            // skipped, leaving that step's fields unchanged. Any later success in the chain clears
            // it, so the box shows the state of the latest request.
            if (req.result != UnityWebRequest.Result.Success)
            {
                _error = $"нет связи: {req.responseCode} {req.error}";
                yield break;
            }
            _error = "";
            onBody(req.downloadHandler.text);
        }
    }

    private void OnGUI()
    {
        if (!visible) return;
        // Styles are built lazily because GUI.skin can only be read inside OnGUI.
        if (_label == null)
        {
            _label = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true };
            _label.normal.textColor = new Color(0.9f, 0.92f, 0.95f);
            _title = new GUIStyle(_label) { fontSize = 14, fontStyle = FontStyle.Bold };
            _title.normal.textColor = new Color(0.98f, 0.92f, 0.62f);
        }
        float x = Screen.width - 420 - 12, y = 10;
        // The height is 150, plus 18 per chronicle line and per own line, plus 20 for an error;
        // each list keeps at least one row for its placeholder label. For example, 7 lines, 2 own
        // and no error give 150 + 126 + 36 = 312.
        float height = 150 + Mathf.Max(1, _lines.Count) * 18 + Mathf.Max(1, _own.Count) * 18
            + (_error.Length > 0 ? 20 : 0);
        GUI.DrawTexture(new Rect(x, y, 420, height), _boxBg);
        GUILayout.BeginArea(new Rect(x + 10, y + 8, 400, height - 16));
        GUILayout.BeginHorizontal();
        GUILayout.Label(_who, _title);
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Выход", GUILayout.Width(76), GUILayout.Height(21))) Quit();
        GUILayout.EndHorizontal();
        GUILayout.Label($"<b>{_balance}</b> эссенции · доход <b>{Fmt(_income)}</b>/сут · биомасса {_biomass}/{_limit}", _label);
        string near = zone != null ? zone.NearCount.ToString(CultureInfo.InvariantCulture) : "—";
        GUILayout.Label($"мир: {_worldAgents} существ · рядом {near} · трава {Fmt(_grass)} · корни {Fmt(_roots)}", _label);
        GUILayout.Label($"день {_day} · {_season} · твои живые: {_ownAlive}", _label);
        GUILayout.Label($"за 7 сут.: потомство {_born} · рост {_grow} · потери {_loss} · вымирания {_extinct}", _label);
        GUILayout.Space(4);
        GUILayout.Label("Твои линии", _title);
        if (_own.Count == 0)
            GUILayout.Label("живых линий нет — создай и выпусти существ", _label);
        else
            for (int i = 0; i < _own.Count; i++) GUILayout.Label(_own[i], _label);
        GUILayout.Space(4);
        GUILayout.Label("Хроника", _title);
        for (int i = 0; i < _lines.Count; i++)
        {
            // GUI.color is set per line and restored, so one entry's kind colour does not tint the
            // rest.
            var prev = GUI.color;
            GUI.color = _colors[i];
            GUILayout.Label(_lines[i], _label);
            GUI.color = prev;
        }
        if (_lines.Count == 0) GUILayout.Label("событий пока нет", _label);
        if (_error.Length > 0)
        {
            GUI.color = new Color(1f, 0.55f, 0.5f);
            GUILayout.Label(_error, _label);
            GUI.color = Color.white;
        }
        GUILayout.EndArea();
        // The key hint sits 4 pixels below the box, outside the layout area.
        var hint = new GUIStyle(_label) { fontSize = 11 };
        hint.normal.textColor = new Color(0.75f, 0.78f, 0.82f);
        GUI.Label(new Rect(x, y + height + 4, 420, 18), $"{toggleKey} — скрыть · F2 — аукцион · L — родословная", hint);

        // Всплывающие строки: продажа/покупка, вымирание линии.
        if (_toasts.Count > 0)
        {
            var toast = new GUIStyle(_label) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
            for (int i = 0; i < _toasts.Count; i++)
            {
                // Toasts stack upward from 60 pixels above the bottom edge, 24 pixels apart: the
                // first at Screen.height - 60, the second at Screen.height - 84.
                float ty = Screen.height - 60 - i * 24;
                var rect = new Rect(Screen.width * 0.5f - 260, ty, 520, 22);
                GUI.DrawTexture(rect, _boxBg);
                GUI.color = new Color(1f, 0.62f, 0.55f);
                GUI.Label(rect, _toasts[i], toast);
                GUI.color = Color.white;
            }
        }
    }

    private static string Fmt(double v)
    {
        // At most one decimal with a dot separator: 3.14 gives "3.1".
        return v.ToString("0.#", CultureInfo.InvariantCulture);
    }

    private static void Quit()
    {
        // Application.Quit is ignored in the Unity editor and only closes a built player.
        Application.Quit();
    }

    private void Toast(string text)
    {
        _toasts.Add(text);
        _toastUntil.Add(Time.time + 10f);
        // Each toast lasts 10 seconds, and a fifth one pushes out the oldest, so at most 4 show.
        if (_toasts.Count > 4) { _toasts.RemoveAt(0); _toastUntil.RemoveAt(0); }
    }

    private void OnDestroy()
    {
        // The background texture is created in Start and destroyed here with the component.
        if (_boxBg != null) Destroy(_boxBg);
    }
}

/*
 * Runs an in-scene auction window that polls a web API for lots and the player's own creatures,
 * draws them with immediate-mode GUI, and posts bids, buyouts and new listings. Update toggles
 * visibility and, while the panel is shown, starts the Refresh coroutine every refreshSeconds
 * unless one is already running. Refresh fills _lots and _mine through Get. Bid, Buy and ListMine
 * send through Post, which reports failures in _status and then starts another Refresh. The auth
 * token comes from a CreatorPanel on the same object; without it only the lot list loads and the
 * bid and buy controls are hidden.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>Вкладка аукциона на сцене: список лотов, ставка, выкуп и выставление
/// своего творения. Нажми F2.</summary>
public class AuctionPanel : MonoBehaviour
{
    [Header("Сеть")]
    public string baseUrl = "https://server.example/api";
    [Tooltip("-1 — взять из ZoneView")]
    public int player = -1;

    [Header("Вид")]
    public bool visible;
    public KeyCode toggleKey = KeyCode.F2;
    /// <summary>
    /// Seconds between automatic refreshes, counted only while the panel is visible.
    /// </summary>
    public float refreshSeconds = 6f;
    public ZoneView zone;

    /// <summary>
    /// One auction row parsed from the lot list; money fields are JSON numbers cast to long, so any
    /// fractional part is dropped.
    /// </summary>
    sealed class Lot
    {
        public int Id, Generation, DaysLeft;
        public string Name = "", SellerName = "", Status = "open";
        public long Start, Buyout, Top, MinNext;
    }

    /// <summary>
    /// One of the player's creatures in the listing selector; only Id is sent to the server, the
    /// other fields are just displayed.
    /// </summary>
    sealed class Mine
    {
        public int Id, Alive;
        public double S;
        public string Name = "";
    }

    readonly List<Lot> _lots = new List<Lot>();
    readonly List<Mine> _mine = new List<Mine>();
    /// <summary>
    /// Bid box text per lot id. Entries are only ever added, so typed values survive refreshes.
    /// </summary>
    readonly Dictionary<int, string> _bidText = new Dictionary<int, string>();

    /// <summary>
    /// Form buffers are kept as strings because GUILayout.TextField edits strings; they are parsed
    /// only when a button is pressed.
    /// </summary>
    string _price = "5", _buyout = "15", _days = "5", _status = "", _day = "";
    /// <summary>
    /// Selected entry in _mine; reset by Refresh when the list shrinks and clamped again in OnGUI.
    /// </summary>
    int _mineIndex;
    float _timer;
    /// <summary>
    /// True while Refresh runs, so Update does not stack timed refreshes.
    /// </summary>
    bool _busy;

    Texture2D _bg;
    GUIStyle _label, _title, _small;

    CreatorPanel _creator;

    void Start()
    {
        if (zone == null)
            zone = FindObjectOfType<ZoneView>();
        _creator = GetComponent<CreatorPanel>();
        if (player < 0 && zone != null)
            player = zone.PlayerIndex;

        // A 1×1 translucent texture that is stretched as the panel background.
        _bg = new Texture2D(1, 1);
        _bg.SetPixel(0, 0, new Color(0.05f, 0.07f, 0.09f, 0.88f));
        _bg.Apply();
    }

    void Update()
    {
        if (Input.GetKeyDown(toggleKey))
            visible = !visible;
        if (!visible)
            return;

        // The timer starts at zero and pauses while hidden, so the first list appears
        // refreshSeconds after the panel first opens, e.g. six visible seconds with the default.
        _timer += Time.deltaTime;
        if (_timer >= refreshSeconds && !_busy)
        {
            _timer = 0f;
            StartCoroutine(Refresh());
        }
    }

    /// <summary>
    /// Empty when no CreatorPanel is attached; every action treats an empty token as not signed in.
    /// </summary>
    string Token => _creator != null ? _creator.Token : "";

    IEnumerator Refresh()
    {
        _busy = true;
        // Requests run in sequence: the lot list first, then the creature list only if a token
        // exists.
        yield return Get(baseUrl + "/auction/list?limit=8", body =>
        {
            var root = Game7.Client.JsonValue.TryParse(body);
            // An unparsable body leaves the previous day and lots on screen.
            if (root == null)
                return;
            _day = root["day"].AsInt().ToString(CultureInfo.InvariantCulture);
            // The list is rebuilt from scratch, so lots missing from the response disappear.
            _lots.Clear();
            foreach (var item in root["lots"].Items)
            {
                var lot = new Lot
                {
                    Id = item["id"].AsInt(),
                    Name = item["name"].AsString(""),
                    Generation = item["generation"].AsInt(),
                    SellerName = item["sellerName"].AsString(""),
                    Start = (long)item["start"].AsDouble(),
                    Buyout = (long)item["buyout"].AsDouble(),
                    Top = (long)item["topBid"].AsDouble(),
                    MinNext = (long)item["minNext"].AsDouble(),
                    DaysLeft = item["daysLeft"].AsInt(),
                    Status = item["status"].AsString("open"),
                };
                _lots.Add(lot);
                // Only a lot seen for the first time gets its box preset to MinNext, e.g. lot 7
                // with minNext 12 shows "12"; later refreshes keep whatever the player typed.
                if (!_bidText.ContainsKey(lot.Id))
                    _bidText[lot.Id] = lot.MinNext.ToString(CultureInfo.InvariantCulture);
            }
        });

        if (Token.Length > 0)
        {
            yield return Get($"{baseUrl}/creature/list?player={player}", body =>
            {
                var root = Game7.Client.JsonValue.TryParse(body);
                // A body that is not a JSON array is ignored and the old list is kept.
                if (root == null || !root.IsArray)
                    return;
                _mine.Clear();
                foreach (var item in root.Items)
                    _mine.Add(new Mine
                    {
                        Id = item["id"].AsInt(),
                        Name = item["name"].AsString(""),
                        S = item["s"].AsDouble(),
                        Alive = item["alive"].AsInt(),
                    });
                // If the list shrank past the selection, e.g. index 3 with only 2 creatures,
                // selection returns to the first.
                if (_mineIndex >= _mine.Count)
                    _mineIndex = 0;
            });
        }

        // Reached even when a request fails, because Get records the failure in _status instead of
        // throwing.
        _busy = false;
    }

    /// <summary>
    /// GET with an 8-second timeout. onBody runs only on success; otherwise the HTTP response code
    /// is written to _status and the callback is skipped.
    /// </summary>
    IEnumerator Get(string url, Action<string> onBody)
    {
        using (var req = UnityWebRequest.Get(url))
        {
            req.timeout = 8;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
                onBody(req.downloadHandler.text);
            else
                _status = $"нет связи: {req.responseCode}";
        }
    }

    /// <summary>
    /// Sends an empty form POST with the token header. The body is parsed before the result is
    /// checked so that a server error message can be shown; req.error is passed to AsString for
    /// when the field is absent.
    /// </summary>
    IEnumerator Post(string url, Action<string> onBody)
    {
        using (var req = UnityWebRequest.PostWwwForm(url, ""))
        {
            req.timeout = 8;
            if (Token.Length > 0)
                req.SetRequestHeader("X-Token", Token);
            yield return req.SendWebRequest();
            var body = req.downloadHandler != null ? req.downloadHandler.text : "";
            var root = Game7.Client.JsonValue.TryParse(body);
            if (req.result != UnityWebRequest.Result.Success)
                _status = root != null
                    ? "отказ: " + root["error"].AsString(req.error)
                    : "нет связи: " + req.responseCode;
            else
                onBody(body);
        }
        // A refresh is started after every post, successful or not, so the panel reflects the new
        // bid, sale or lot.
        StartCoroutine(Refresh());
    }

    void Bid(Lot lot)
    {
        if (Token.Length == 0) { _status = "сначала войди в конструкторе"; return; }
        // Integer style with invariant culture, so text like "12.5" or "1 000" is rejected.
        if (!long.TryParse(_bidText[lot.Id], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var amount))
        { _status = "ставка должна быть числом"; return; }
        StartCoroutine(Post($"{baseUrl}/auction/bid?player={player}&lot={lot.Id}&amount={amount}", body =>
        {
            var root = Game7.Client.JsonValue.TryParse(body);
            // The response's balance is read as an int and shown as free funds.
            _status = $"ставка {amount} принята · свободно {root["balance"].AsInt()}";
        }));
    }

    void Buy(Lot lot)
    {
        if (Token.Length == 0) { _status = "сначала войди в конструкторе"; return; }
        // A buyout sends no amount; the response names the creature id the player receives.
        StartCoroutine(Post($"{baseUrl}/auction/buy?player={player}&lot={lot.Id}", body =>
        {
            var root = Game7.Client.JsonValue.TryParse(body);
            _status = $"выкуплено — творение #{root["creature"].AsInt()}";
        }));
    }

    void ListMine()
    {
        if (Token.Length == 0) { _status = "сначала войди в конструкторе"; return; }
        if (_mine.Count == 0) { _status = "нет творений для торгов"; return; }
        // Checks run in order: token, at least one creature, then a start price of 1 or more.
        if (!long.TryParse(_price, NumberStyles.Integer, CultureInfo.InvariantCulture, out var price)
            || price < 1)
        { _status = "цена должна быть больше нуля"; return; }
        // The parse result is ignored; text that does not parse leaves buyout at 0, and that 0 is
        // sent.
        long.TryParse(_buyout, NumberStyles.Integer, CultureInfo.InvariantCulture, out var buyout);
        int.TryParse(_days, NumberStyles.Integer, CultureInfo.InvariantCulture, out var days);
        // Days that fail to parse or are below 1 become 5, e.g. "0" or "abc" lists for five days.
        if (days < 1)
            days = 5;
        var creatureId = _mine[_mineIndex].Id;
        StartCoroutine(Post(
            $"{baseUrl}/auction/lot?player={player}&creature={creatureId}&price={price}&days={days}&buyout={buyout}",
            body =>
            {
                var root = Game7.Client.JsonValue.TryParse(body);
                _status = $"лот #{root["id"].AsInt()} до дня {root["endsDay"].AsInt()}";
            }));
    }

    void OnGUI()
    {
        if (!visible)
            return;
        // Styles are built on the first visible frame because GUI.skin can only be used inside
        // OnGUI.
        if (_label == null)
        {
            _label = new GUIStyle(GUI.skin.label) { fontSize = 12, richText = true };
            _label.normal.textColor = new Color(0.90f, 0.92f, 0.95f);
            _title = new GUIStyle(_label) { fontSize = 14, fontStyle = FontStyle.Bold };
            _title.normal.textColor = new Color(0.98f, 0.92f, 0.62f);
            _small = new GUIStyle(_label) { fontSize = 11 };
            _small.normal.textColor = new Color(0.72f, 0.76f, 0.80f);
        }

        var maxLots = 8;
        // Height grows 22 px per shown lot, with one row minimum for the empty message; e.g. 3
        // lots give 250 + 66 = 316 px.
        var height = 250f + Mathf.Max(1, Mathf.Min(_lots.Count, maxLots)) * 22f;
        // Anchors the 560 px panel to the bottom-right with 12 px right and 40 px bottom margins.
        var x = Screen.width - 560f - 12f;
        var y = Screen.height - height - 40f;
        GUI.DrawTexture(new Rect(x, y, 560f, height), _bg);
        GUILayout.BeginArea(new Rect(x + 10f, y + 8f, 540f, height - 16f));
        GUILayout.Label($"<b>Аукцион геномов</b> · день {_day} · игрок {player}", _title);

        if (_lots.Count == 0)
            GUILayout.Label("лотов нет — выставь своё творение", _small);

        for (var i = 0; i < _lots.Count && i < maxLots; i++)
        {
            var lot = _lots[i];
            var open = lot.Status == "open";
            // Shows the top bid once any bid exists, otherwise the start price.
            var bidText = lot.Top > 0 ? $"ставка {lot.Top}" : $"от {lot.Start}";
            // Any status other than "open" or "sold" is shown as closed.
            var state = open ? $"{lot.DaysLeft} сут." : lot.Status == "sold" ? "продан" : "закрыт";
            GUILayout.BeginHorizontal();
            GUILayout.Label($"#{lot.Id} {lot.Name} · пок. {lot.Generation} · {lot.SellerName} · {bidText} · выкуп {(lot.Buyout > 0 ? lot.Buyout.ToString(CultureInfo.InvariantCulture) : "—")} · {state}", _label);
            // Bid and buy controls appear only for open lots and a signed-in player; the buy
            // button also needs a positive buyout.
            if (open && Token.Length > 0)
            {
                // Writing the returned text back each frame is how GUILayout keeps the edit.
                _bidText[lot.Id] = GUILayout.TextField(_bidText[lot.Id], GUILayout.Width(56f));
                if (GUILayout.Button("ставка", GUILayout.Width(64f)))
                    Bid(lot);
                if (lot.Buyout > 0 && GUILayout.Button("выкупить", GUILayout.Width(72f)))
                    Buy(lot);
            }
            GUILayout.EndHorizontal();
        }

        GUILayout.Space(6f);
        GUILayout.Label("Выставить своё творение", _title);
        if (_mine.Count == 0)
            GUILayout.Label("нет творений (или не выполнен вход)", _small);
        else
        {
            // Guards against the list shrinking between frames before indexing.
            _mineIndex = Mathf.Clamp(_mineIndex, 0, _mine.Count - 1);
            var creature = _mine[_mineIndex];
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("◀", GUILayout.Width(28f)))
                _mineIndex = (_mineIndex + _mine.Count - 1) % _mine.Count;
            GUILayout.Label($"#{creature.Id} {creature.Name} · S {creature.S.ToString("0.#", CultureInfo.InvariantCulture)} · живых {creature.Alive}", _label);
            if (GUILayout.Button("▶", GUILayout.Width(28f)))
                _mineIndex = (_mineIndex + 1) % _mine.Count;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("старт", _small, GUILayout.Width(44f));
            _price = GUILayout.TextField(_price, GUILayout.Width(56f));
            GUILayout.Label("выкуп", _small, GUILayout.Width(48f));
            _buyout = GUILayout.TextField(_buyout, GUILayout.Width(56f));
            GUILayout.Label("суток", _small, GUILayout.Width(44f));
            _days = GUILayout.TextField(_days, GUILayout.Width(40f));
            if (GUILayout.Button("На торги", GUILayout.Width(90f)))
                ListMine();
            GUILayout.EndHorizontal();
        }

        if (_status.Length > 0)
            GUILayout.Label(_status, _small);
        GUILayout.Label($"{toggleKey} — закрыть · данные обновляются раз в {refreshSeconds:0} с", _small);
        GUILayout.EndArea();
    }

    void OnDestroy()
    {
        // Textures created in code are not freed with the component, so the background is
        // destroyed here.
        if (_bg != null)
            Destroy(_bg);
    }
}

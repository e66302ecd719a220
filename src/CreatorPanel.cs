/*
 * Builds a creature design from on-screen choices and exchanges it with a game server over HTTP.
 * OnGUI redraws the editor every frame and starts coroutines in response to clicks.
 * CreateAndRelease logs in if no token is held, posts the JSON from BuildGenome, reads the new id
 * from the reply, and then runs Release, which ends by refreshing the balance. Every request goes
 * through StartRequest, so a send that throws becomes a status message. Replies are read with
 * string searches and regular expressions, and all coroutines share the status text and the _busy
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

/// Конструктор игрока. Человек выбирает набор блоков, характер и правила поведения;
/// панель собирает из выбора геном, отправляет его на сервер и выпускает особей в зону.
public class CreatorPanel : MonoBehaviour {
    [Header("Сеть")]
    public string baseUrl = "https://game.example/api";
    /// <summary>
    /// Zero means unknown, and Start then tries to read the number from ZoneView's url. The value
    /// goes into the query string of every request.
    /// </summary>
    public int player;

    [Header("Состояние")]
    public string status = "готов";
    /// <summary>
    /// Holds the id from the last successful create reply. The extra-release button is drawn only
    /// while this is above zero.
    /// </summary>
    public int lastCreatureId;

    [Header("Вход")]
    [Tooltip("PIN: первый вход задаёт его для игрока, дальше проверяется")]
    public string pin = "";
    /// <summary>
    /// Filled by Login. Empty means not logged in, and the create flow checks for that before
    /// sending. It is sent as the X-Token header on create and release.
    /// </summary>
    string _token = "";
    ZoneView _zone;
    /// <summary>
    /// Set while a create, release, ping or login coroutine runs, so OnGUI greys out the action
    /// buttons.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Stays -1 until a balance fetch succeeds, and the header shows an ellipsis meanwhile.
    /// </summary>
    int _balance = -1;

    /// <summary>
    /// Rules store indices into these two arrays, and the element text is written verbatim into the
    /// genome. Reordering them changes what the default rules below mean.
    /// </summary>
    static readonly string[] Conditions = { "голоден", "сыт", "хищник_рядом", "ночь", "зима", "осень", "сородич_рядом" };
    static readonly string[] Actions = { "есть", "бежать", "затаиться", "бродить", "мигрировать", "собираться" };

    // Готовые наборы: название с примерной оценкой и состав блоков.
    static readonly (string Name, string Blocks)[] Presets = {
        ("Жук-новичок · S≈3 · 5 э",
         "{\"id\":\"bone_light\",\"count\":1},{\"id\":\"muscle\",\"count\":2},{\"id\":\"stomach_herb\",\"count\":1},{\"id\":\"eyes_simple\",\"count\":1},{\"id\":\"brain\",\"count\":1,\"level\":2}"),
        ("Степняк · S≈6.5 · 8 э",
         "{\"id\":\"bone_light\",\"count\":2},{\"id\":\"muscle\",\"count\":4},{\"id\":\"stomach_herb\",\"count\":1},{\"id\":\"eyes_complex\",\"count\":1},{\"id\":\"brain\",\"count\":1,\"level\":2},{\"id\":\"legs\",\"count\":4},{\"id\":\"lungs\",\"count\":1}"),
        ("Крадущийся · S≈6.9 · 8 э",
         "{\"id\":\"bone_heavy\",\"count\":1},{\"id\":\"muscle\",\"count\":5},{\"id\":\"stomach_carn\",\"count\":1},{\"id\":\"eyes_night\",\"count\":1},{\"id\":\"brain\",\"count\":1,\"level\":2},{\"id\":\"legs\",\"count\":4},{\"id\":\"gland_venom\",\"count\":1},{\"id\":\"chitin\",\"count\":1}"),
        ("Корнеед · S≈4.1 · 6 э",
         "{\"id\":\"bone_light\",\"count\":1},{\"id\":\"muscle\",\"count\":3},{\"id\":\"stomach_spec\",\"count\":1},{\"id\":\"eyes_simple\",\"count\":1},{\"id\":\"brain\",\"count\":1,\"level\":2},{\"id\":\"paws_dig\",\"count\":2}"),
    };

    /// <summary>
    /// Index into Presets. It starts at 0, the first preset.
    /// </summary>
    int _preset;
    /// <summary>
    /// There are at most six rules, a limit enforced by OnGUI. The When and Then numbers index
    /// Conditions and Actions.
    /// </summary>
    readonly List<RuleState> _rules = new List<RuleState>{
        new RuleState{ When = 2, Then = 1, Priority = 5 }, // хищник рядом → бежать
        new RuleState{ When = 0, Then = 0, Priority = 4 }, // голоден → есть
        new RuleState{ When = 1, Then = 3, Priority = 1 }, // сыт → бродить
    };
    /// <summary>
    /// Each value stays in 0..1 because it is only changed by Slider.
    /// </summary>
    float _timidity = 0.5f, _curiosity = 0.5f, _aggression = 0.3f, _sociality = 0.5f;

    public string Token => _token;

    void Start() {
        _zone = FindObjectOfType<ZoneView>();
        // Узнаём, кто я, из той же ссылки, которой подключён ZoneView.
        if (_zone != null && player == 0) {
            // For a url ending in "?player=42&x=1" the group captures "42". A null url is searched
            // as an empty string.
            var m = Regex.Match(_zone.url ?? "", @"player=(\d+)");
            if (m.Success) player = int.Parse(m.Groups[1].Value);
        }
        // The balance query carries no token, so it can run before login.
        StartCoroutine(FetchBalance());
    }

    void OnGUI() {
        GUILayout.BeginArea(new Rect(10, 10, 440, 660), GUI.skin.box);
        GUILayout.Label($"<b>Конструктор</b> · игрок {player} · эссенция {(_balance < 0 ? "…" : _balance.ToString())}", Rich());

        GUILayout.Space(4);
        // Toggles drawn as buttons act like radio buttons. Clicking the selected one keeps it
        // selected, and clicking another sets _preset to that index.
        for (int i = 0; i < Presets.Length; i++)
            if (GUILayout.Toggle(_preset == i, " " + Presets[i].Name, GUI.skin.button))
                _preset = i;

        GUILayout.Space(6);
        GUILayout.Label($"Правила ({_rules.Count}/6):", Rich());
        for (int i = 0; i < _rules.Count; i++) {
            var r = _rules[i];
            GUILayout.BeginHorizontal();
            // A click cycles the condition. With seven conditions, When 6 becomes (6+1)%7 = 0 and
            // wraps back to the first one.
            if (GUILayout.Button(Conditions[r.When], GUILayout.Width(122))) r.When = (r.When + 1) % Conditions.Length;
            if (GUILayout.Button("→ " + Actions[r.Then], GUILayout.Width(112))) r.Then = (r.Then + 1) % Actions.Length;
            // Priority is clamped to 0..10 by the minus and plus buttons. New rules start at 3
            // from RuleState's default.
            if (GUILayout.Button("−", GUILayout.Width(24))) r.Priority = Mathf.Max(0, r.Priority - 1);
            GUILayout.Label($"{r.Priority}", GUILayout.Width(20));
            if (GUILayout.Button("+", GUILayout.Width(24))) r.Priority = Mathf.Min(10, r.Priority + 1);
            // Removing a rule shifts later rows down, so the loop stops for this frame. The
            // horizontal group is closed first to keep Begin/End calls balanced, and the remaining
            // rows are drawn on the next frame.
            if (GUILayout.Button("×", GUILayout.Width(24))) { _rules.RemoveAt(i); GUILayout.EndHorizontal(); break; }
            GUILayout.EndHorizontal();
        }
        if (_rules.Count < 6 && GUILayout.Button("Добавить правило"))
            _rules.Add(new RuleState());

        GUILayout.Space(6);
        _timidity = Slider("трусость", _timidity);
        _curiosity = Slider("любопытство", _curiosity);
        _aggression = Slider("агрессия", _aggression);
        _sociality = Slider("социальность", _sociality);

        GUILayout.Space(6);
        GUILayout.BeginHorizontal();
        GUILayout.Label("PIN", GUILayout.Width(36));
        // The PIN text is limited to 12 characters.
        pin = GUILayout.TextField(pin, 12, GUILayout.Width(90));
        // The click starts Login only while no token is held. After login the button just shows
        // its label.
        if (GUILayout.Button(_token.Length > 0 ? "вход есть" : "Войти", GUILayout.Width(100)) && _token.Length == 0)
            StartCoroutine(Login());
        GUILayout.EndHorizontal();

        GUILayout.Space(8);
        // Every control drawn until the reset below is disabled while _busy is true. The PIN row
        // above stays usable.
        GUI.enabled = !_busy;
        if (GUILayout.Button("Создать и выпустить 3", GUILayout.Height(30))) StartCoroutine(CreateAndRelease(3));
        if (lastCreatureId > 0 && GUILayout.Button($"Выпустить ещё 3 (#{lastCreatureId})")) StartCoroutine(Release(lastCreatureId, 3));
        if (GUILayout.Button("Проверить связь", GUILayout.Height(22))) StartCoroutine(Ping());
        GUI.enabled = true;

        GUILayout.Space(4);
        GUILayout.Label(status, Rich());
        GUILayout.EndArea();
    }

    static float Slider(string label, float value) {
        GUILayout.Label($"{label} {value:0.0}", Rich());
        return GUILayout.HorizontalSlider(value, 0f, 1f);
    }

    /// Из текста ответа оставляет только текст ошибки, если он есть.
    static string Short(string body) {
        if (string.IsNullOrEmpty(body)) return "(пустой ответ сервера)";
        // For {"ok":false,"error":"no funds"} the key is found, keyAt moves past it, and the next
        // quote ends the slice, giving "no funds".
        int keyAt = body.IndexOf("\"error\":\"", StringComparison.Ordinal);
        if (keyAt < 0) return body;
        keyAt += "\"error\":\"".Length;
        int end = body.IndexOf('"', keyAt);
        // An empty message, where end equals keyAt, or a missing closing quote returns the whole
        // body.
        return end > keyAt ? body.Substring(keyAt, end - keyAt) : body;
    }

    /// Доли пишем с точкой независимо от языка системы.
    static string Inv(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rich creates a new style on every call, with rich text and wrapping on.
    /// </summary>
    static GUIStyle Rich() => new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true };

    /// <summary>
    /// The selected preset's block list is inserted between the brackets unchanged. The result has
    /// the form {"name":…,"blocks":[…],"character":{four
    /// traits},"rules":[{"when":…,"then":…,"priority":n},…]}.
    /// </summary>
    string BuildGenome() {
        var sb = new StringBuilder();
        sb.Append("{\"name\":\"существо\",\"blocks\":[").Append(Presets[_preset].Blocks).Append("],");
        sb.Append("\"character\":{");
        sb.Append("\"трусость\":" + Inv(_timidity) + ",\"любопытство\":" + Inv(_curiosity) + ",");
        sb.Append("\"агрессия\":" + Inv(_aggression) + ",\"социальность\":" + Inv(_sociality));
        sb.Append("},\"rules\":[");
        for (int i = 0; i < _rules.Count; i++) {
            if (i > 0) sb.Append(',');
            // Doubled braces inside the interpolated string produce literal braces in the JSON.
            sb.Append($"{{\"when\":\"{Conditions[_rules[i].When]}\",\"then\":\"{Actions[_rules[i].Then]}\",\"priority\":{_rules[i].Priority}}}");
        }
        sb.Append("]}");
        return sb.ToString();
    }

    /// Создаёт существо по геному и сразу выпускает count особей.
    System.Collections.IEnumerator CreateAndRelease(int count) {
        // Without a token, the coroutine runs Login inline and waits for it. If login still yields
        // no token, creation stops.
        if (_token.Length == 0) yield return Login();
        if (_token.Length == 0) yield break;
        _busy = true;
        status = "создаю…";
        using (var req = new UnityWebRequest($"{baseUrl}/creature/create?player={player}", "POST")) {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(BuildGenome()));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
            req.SetRequestHeader("X-Token", _token);
            var op = StartRequest(req, out string error);
            if (op == null) { status = "запрос не отправлен: " + error + Hint(error); _busy = false; yield break; }
            yield return op;
            string body = req.downloadHandler?.text ?? "";
            // A failed transport or HTTP status shows the response code and, when present, only
            // the server's error text.
            if (req.result != UnityWebRequest.Result.Success) { status = $"ошибка {req.responseCode}: {Short(body)}{Hint(req.error)}"; _busy = false; yield break; }
            // Success requires the exact text "ok":true with no spaces; anything else is shown raw
            // as a refusal.
            if (!body.Contains("\"ok\":true")) { status = "отказ: " + body; _busy = false; yield break; }
            lastCreatureId = ExtractInt(body, "id");
            status = $"создано #{lastCreatureId}: S={ExtractNum(body, "s")}, " +
                     $"правил {ExtractInt(body, "rules")} из {ExtractInt(body, "slots")}";
        }
        // Release is reached only after a successful create, with the request already disposed.
        yield return Release(lastCreatureId, count);
        _busy = false;
    }

    /// <summary>
    /// Sends an empty form with id and count in the query. The status reports the spawned count, or
    /// -1 if that key is missing. The balance is refreshed afterwards whether or not the release
    /// worked.
    /// </summary>
    System.Collections.IEnumerator Release(int id, int count) {
        _busy = true;
        using (var req = UnityWebRequest.PostWwwForm(
                   $"{baseUrl}/creature/release?player={player}&id={id}&count={count}", "")) {
            req.SetRequestHeader("X-Token", _token);
            var op = StartRequest(req, out string error);
            if (op == null) { status = "выпуск не отправлен: " + error + Hint(error); _busy = false; yield break; }
            yield return op;
            string body = req.downloadHandler?.text ?? "";
            status = req.result == UnityWebRequest.Result.Success && body.Contains("\"ok\":true")
                ? $"выпущено {ExtractInt(body, "spawned")} особей #{id}"
                : $"выпуск не удался ({req.responseCode}): {Short(body)}";
        }
        yield return FetchBalance();
        _busy = false;
    }

    System.Collections.IEnumerator Ping() {
        _busy = true;
        status = "проверяю связь…";
        // The health check sends no token and shows the raw reply text.
        using (var req = UnityWebRequest.Get(baseUrl + "/health")) {
            var op = StartRequest(req, out string error);
            if (op == null) { status = "нет связи: " + error + Hint(error); _busy = false; yield break; }
            yield return op;
            status = req.result == UnityWebRequest.Result.Success
                ? "связь есть: " + req.downloadHandler.text
                : "нет связи: " + req.error + Hint(req.error);
        }
        _busy = false;
    }

    /// <summary>
    /// The PIN is URL-escaped before it goes into the query. A token is accepted only as lowercase
    /// hex digits. On success the player number is passed to ZoneView when one was found.
    /// </summary>
    System.Collections.IEnumerator Login() {
        _busy = true;
        status = "вхожу…";
        using (var req = UnityWebRequest.PostWwwForm(
                   $"{baseUrl}/session/login?player={player}&pin={UnityWebRequest.EscapeURL(pin)}", "")) {
            var op = StartRequest(req, out string error);
            if (op == null) { status = "вход не отправлен: " + error + Hint(error); _busy = false; yield break; }
            yield return op;
            string body = req.downloadHandler?.text ?? "";
            if (req.result == UnityWebRequest.Result.Success && body.Contains("\"ok\":true")) {
                var m = Regex.Match(body, "\"token\":\"([0-9a-f]+)\"");
                _token = m.Success ? m.Groups[1].Value : "";
                status = _token.Length > 0 ? "вход выполнен" : "токен не получен: " + body;
                if (_zone != null) _zone.SetPlayer(player);
            } else status = "вход не удался: " + body + " " + req.error;
        }
        _busy = false;
    }

    /// <summary>
    /// Runs silently: any failure, or a missing or negative balance, leaves the previous value in
    /// place.
    /// </summary>
    System.Collections.IEnumerator FetchBalance() {
        using (var req = UnityWebRequest.Get($"{baseUrl}/market/balance?player={player}")) {
            var op = StartRequest(req, out string error);
            if (op == null) yield break;
            yield return op;
            if (req.result == UnityWebRequest.Result.Success) {
                int v = ExtractInt(req.downloadHandler.text, "balance");
                if (v >= 0) _balance = v;
            }
        }
    }

    /// SendWebRequest может не стартовать и бросить исключение (например, при запрете HTTP) —
    /// тогда кнопки молчат. Здесь ошибка возвращается, чтобы попасть в статус на экран.
    static UnityWebRequestAsyncOperation StartRequest(UnityWebRequest req, out string error) {
        // Every request gets an 8-second timeout here. The caller gets either a running operation
        // or null plus the exception message.
        req.timeout = 8;
        try { error = null; return req.SendWebRequest(); }
        catch (Exception ex) { error = ex.Message; return null; }
    }

    /// <summary>
    /// Adds a settings tip only when the message contains "Insecure", matched case-sensitively,
    /// which Unity uses when plain HTTP is blocked. Otherwise it returns nothing.
    /// </summary>
    static string Hint(string text) {
        if (string.IsNullOrEmpty(text)) return "";
        return text.Contains("Insecure")
            ? "\n→ Project Settings → Player → Other Settings → Allow downloads over HTTP = Always allowed"
            : "";
    }

    static int ExtractInt(string json, string key) {
        // Takes the first match anywhere in the text. For {"ok":true,"id":17} and key "id" it
        // returns 17, and it returns -1 when the key is absent.
        var m = Regex.Match(json, "\"" + key + "\":(-?\\d+)");
        return m.Success ? int.Parse(m.Groups[1].Value) : -1;
    }

    static string ExtractNum(string json, string key) {
        // Returns the matched text rather than a number, for example "6.5" for "s":6.5. It gives
        // "?" when the key is absent.
        var m = Regex.Match(json, "\"" + key + "\":(-?[0-9.]+)");
        return m.Success ? m.Groups[1].Value : "?";
    }

    /// <summary>
    /// RuleState is a class, so the rule rows in OnGUI edit the stored object through their local
    /// reference. New rules default to the first condition, the first action and priority 3.
    /// </summary>
    class RuleState {
        public int When;
        public int Then;
        public int Priority = 3;
    }
}

/*
 * Plays each job as a player would. Every fact builds a Game and drives the client with Do
 * commands: click a label, set a numbered field, mouse at screen pixels, press a key or wait some
 * seconds. It then checks the text the client draws, through See and Player.Shown. Where a job
 * needs another player or a given server state, game.Call speaks to the server API directly, with
 * the token the creator panel holds. Agents() gives each agent's id and screen point for the card
 * and lineage tests to click, and SpinUntil advances the same frame loop through Player.Frame.
 */
using System;
using System.IO;
using System.Linq;
using Game7.Client;
using UnityEngine;
using Xunit;
using static Game;

/// One test a job of shared/jobs.md, played as a player would.
public class JobTests
{
    [Fact]
    public void Start_shows_the_constructor_and_the_HUD_and_released_agents()
    {
        using var game = new Game();
        // The constructor opens with 100 essence for player 1, which is the base the spending
        // checks in later tests count from.
        See("Конструктор · игрок 1 · эссенция 100");
        Assert.Contains("F1 — скрыть · F2 — аукцион", Player.Shown);
        SignInAndRelease();
        See("world: agent ");
    }

    [Fact]
    public void Sign_in_sets_the_PIN_first_and_refuses_a_wrong_one_later()
    {
        using var game = new Game();
        // The PIN field starts empty, so no known PIN is set for a first sign-in.
        Do("click Войти");
        See("вход не удался");
        Do("set 5 4321", "click Войти");
        See("вход выполнен");
        // Reset and a second Boot.Scene give a fresh client on the same server, so the PIN 4321
        // set above still holds there and 1234 is refused.
        Player.Reset();
        Boot.Scene(game.Api, 1);
        Do("set 5 1234", "click Войти");
        See("вход не удался");
    }

    [Fact]
    public void The_designed_genome_is_created_and_released()
    {
        using var game = new Game();
        // × drops the first rule; the next one's condition, action and priority are stepped.
        Do("click Степняк", "click ×", "click голоден", "click → есть", "click +",
           "click Добавить правило", "click Добавить правило", "click Добавить правило", "click Добавить правило", "click Добавить правило");
        // The list stops at six rules, and once it is full the add button is no longer drawn.
        See("Правила (6/6)");
        Assert.DoesNotContain("Добавить правило", Player.Shown);
        // Field 1 takes the timidity that the server record later shows as 0.9, and field 5 takes
        // the PIN.
        Do("set 1 0.9", "set 5 1234", "click Войти");
        See("вход выполнен");
        Do("click Создать и выпустить");
        See("создано #1: S=7, правил 4 из 4");
        See("выпущено 3 особей #1");
        // Creating and releasing this design leaves 90 of the starting 100 essence.
        See("эссенция 90");
        // The server's own species record is read back, so the order, conditions, actions and
        // priorities are checked as stored, not as drawn.
        var species = game.Call("GET", "/world/species")["species"][0];
        Assert.Equal("сыт бежать 5", $"{species["rules"][0]["when"].AsString("")} {species["rules"][0]["then"].AsString("")} {species["rules"][0]["priority"].AsInt()}");
        Assert.Equal("сыт бродить 1", $"{species["rules"][1]["when"].AsString("")} {species["rules"][1]["then"].AsString("")} {species["rules"][1]["priority"].AsInt()}");
        Assert.Equal("голоден есть 3", $"{species["rules"][2]["when"].AsString("")} {species["rules"][2]["then"].AsString("")} {species["rules"][2]["priority"].AsInt()}");
        Assert.Equal(0.9, species["character"]["timidity"].AsDouble());
    }

    [Fact]
    public void Release_again_adds_three_more()
    {
        using var game = new Game();
        SignInAndRelease();
        // A second release costs 3 here: 92 before and 89 after, while the agent count doubles
        // from 3 to 6.
        See("эссенция 92");
        Do("click Выпустить ещё 3 (#1)");
        See("эссенция 89");
        Assert.True(SpinUntil(() => Agents().Length == 6), Player.Shown);
    }

    [Fact]
    public void Check_the_link_answers_with_the_server_day()
    {
        using var game = new Game();
        Do("click Проверить связь");
        // A fresh world answers with day 0.
        See("связь есть: {\"ok\":true,\"day\":0}");
    }

    [Fact]
    public void Zone_keeps_one_object_an_agent_near_the_player_until_they_die()
    {
        // Days of 0.4 seconds are short enough for the three agents to be gone within SpinUntil's
        // ten seconds.
        using var game = new Game(daySeconds: 0.4);
        SignInAndRelease();
        Assert.True(SpinUntil(() => Agents().Length == 3), Player.Shown);
        var zone = UnityEngine.Object.FindObjectOfType<ZoneView>();
        Assert.True(zone.HasPlayer);
        // The player's home lies at world x 10, z 0.
        Assert.Equal(10f, zone.PlayerWorld.x, 3);
        Assert.Equal(0f, zone.PlayerWorld.z, 3);
        Assert.Equal(3, zone.NearCount);
        Assert.True(SpinUntil(() => Agents().Length == 0 && zone.NearCount == 0), Player.Shown);
    }

    [Fact]
    public void Camera_settles_above_and_behind_the_player_home()
    {
        using var game = new Game();
        var zone = UnityEngine.Object.FindObjectOfType<ZoneView>();
        Assert.True(SpinUntil(() => zone.HasPlayer));
        // After two seconds the camera has settled: home projects to the centre (960, 540) of the
        // stub's 1920×1080 screen, and the camera stands 55 units up.
        Do("wait 2");
        var home = Camera.main.WorldToScreenPoint(zone.PlayerWorld);
        Assert.Equal(960f, home.x, 0);
        Assert.Equal(540f, home.y, 0);
        Assert.Equal(55f, Camera.main.transform.position.y, 0);
    }

    [Fact]
    public void Creature_card_opens_on_a_picked_agent_and_closes()
    {
        using var game = new Game();
        SignInAndRelease();
        Assert.True(SpinUntil(() => Agents().Length == 3), Player.Shown);
        Do("wait 2");
        var (id, x, y) = Agents()[0];
        // One click on the agent's screen point shows its title; the author, body, character and
        // rule lines are checked after a second click one second later.
        Do($"mouse {x} {y}");
        See($"особь #{id}");
        Do("wait 1", $"mouse {x} {y}");
        See("автор: игрок 1 · вид №1 · живых в мире: 3");
        Assert.Contains("размер S 3 · метаболизм 1/сут · травоядный · ниша: трава", Player.Shown);
        Assert.Contains("энергия 10 · возраст 0 сут · клетка", Player.Shown);
        Assert.Contains("характер: трусость 0.5 · любопытство 0.5 · агрессия 0.3 · социальность 0.5", Player.Shown);
        Assert.Contains("1. если хищник_рядом → бежать · приоритет 5", Player.Shown);
        See("поколение 1 · исходная линия");
        Assert.Contains("picked @ ", Player.Shown);
        // Clicks over the constructor and over the card itself keep the card.
        Do("mouse 100 900", "mouse 100 100");
        Assert.Contains($"особь #{id}", Player.Shown);
        Do("key Escape");
        Assert.DoesNotContain("особь #", Player.Shown);
        Assert.DoesNotContain("picked", Player.Shown);
        // After a click on the agent, a second click away from it, first with button 1 and then at
        // the top centre, leaves no card shown.
        Do($"mouse {x} {y}", "mouse 960 300 1");
        Assert.DoesNotContain("особь #", Player.Shown);
        Do($"mouse {x} {y}", "mouse 960 100");
        Assert.DoesNotContain("особь #", Player.Shown);
    }

    [Fact]
    public void Lineage_shows_ancestors_and_descendants_and_opens_them()
    {
        using var game = new Game();
        SignInAndRelease();
        string token = UnityEngine.Object.FindObjectOfType<CreatorPanel>().Token;
        // Player 1 lists creature 1 with a buyout of 9, and player 2, signed in over the API, buys
        // it out; the buy answers with a new creature id, which the card then counts as the one
        // descendant of #1.
        int lot = game.Call("POST", "/auction/lot?player=1&creature=1&price=5&days=3&buyout=9", token)["id"].AsInt();
        string buyer = game.Call("POST", "/session/login?player=2&pin=1")["token"].AsString("");
        int child = game.Call("POST", $"/auction/buy?player=2&lot={lot}", buyer)["creature"].AsInt();
        Assert.True(SpinUntil(() => Agents().Length == 3), Player.Shown);
        Do("wait 2");
        var (_, x, y) = Agents()[0];
        Do($"mouse {x} {y}", "wait 1", $"mouse {x} {y}");
        See("поколение 1 · исходная линия · потомков: 1");
        Do("click родословная");
        See($"· #{child} существо");
        Assert.Contains("Родословная #1", Player.Shown);
        Assert.Contains("Дерево потомков · глубина 3", Player.Shown);
        // Clicking 5 raises the tree depth from the default of 3 to 5.
        Do("click 5");
        See("Дерево потомков · глубина 5");
        // The panel starts no second load while one runs.
        Assert.True(SpinUntil(() => !Player.Shown.Contains("загружаю…")), Player.Shown);
        // Clicking the child's entry opens its lineage with #1 as its ancestor, and clicking #1
        // there leads back.
        Do($"click #{child} существо");
        See("#1 существо · пок. 1 · игрок 1");
        Assert.Contains($"Родословная #{child}", Player.Shown);
        Do("click #1 существо · пок. 1");
        See("Дерево потомков");
        Assert.Contains("Родословная #1", Player.Shown);
        // Escape closes the panel, and L opens it again on #1.
        Do("key Escape");
        Assert.DoesNotContain("Родословная", Player.Shown);
        Do("key L");
        See("Родословная #1");
        var panel = UnityEngine.Object.FindObjectOfType<LineagePanel>();
        // An id with no creature gives a not-found line instead of a tree.
        panel.Open(999);
        See("творение #999 не найдено");
        // A second creature opened while the first one loads is the one shown.
        panel.Open(child);
        panel.Open(1);
        See("Дерево потомков");
        Assert.Contains("▾ #1 существо", Player.Shown);
    }

    [Fact]
    public void HUD_shows_the_player_and_world_and_raises_toasts()
    {
        // Half-second days and a 0.2 s HUD refresh bring the day-driven lines and toasts onto the
        // screen quickly.
        using var game = new Game(daySeconds: 0.5);
        UnityEngine.Object.FindObjectOfType<HudPanel>().refreshSeconds = 0.2f;
        SignInAndRelease();
        See("· весна · твои живые: 3");
        See("демиург 1 · игрок 1");
        See("за 7 сут.: потомство 1");
        See("существо · 3 жив. · +3/сут");
        See("выпущено 3 «существо» #");
        See("мир: 3 существ · рядом 3");
        // Player 1 holds the top bid when another player's lot closes: a purchase.
        var (_, lot, _) = game.Seller(2, 0);
        string token = UnityEngine.Object.FindObjectOfType<CreatorPanel>().Token;
        // A bid of 7 from player 1 is the top bid, so when the lot closes the HUD reports a
        // purchase for 7.
        game.Call("POST", $"/auction/bid?player=1&lot={lot}&amount=7", token);
        See("куплено «чужак» за 7 э");
        See("линия «существо» вымерла");
        // F1 hides the chronicle, and a second F1 shows it again.
        Do("key F1");
        Assert.DoesNotContain("Хроника", Player.Shown);
        Do("key F1");
        Assert.Contains("Хроника", Player.Shown);
        var output = new StringWriter();
        // Run reads one command per line; exactly one block after a ---- separator comes back,
        // which the test takes as the run ending at the Выход click.
        Player.Run(new StringReader("click Выход\nkey F1\n"), output);
        Assert.Single(output.ToString().Split("----").Skip(1));
    }

    [Fact]
    public void Auction_bids_buys_and_lists_own_creatures()
    {
        using var game = new Game();
        // A 0.3 s refresh keeps the lot list current between steps.
        UnityEngine.Object.FindObjectOfType<AuctionPanel>().refreshSeconds = 0.3f;
        // The second argument is the buyout: 12 here shows as выкуп 12, with a start of 5 and 3
        // days.
        var (_, lot, _) = game.Seller(2, 12);
        Do("key F2");
        See($"#{lot} чужак · пок. 1 · игрок 2 · от 5 · выкуп 12 · 3 сут.");
        // Before sign-in there is no bid button and no list of the player's own creations.
        Assert.DoesNotContain("[ставка]", Player.Shown);
        Assert.Contains("нет творений (или не выполнен вход)", Player.Shown);
        SignInAndRelease();
        See("#2 существо · S 3 · живых 3");
        // Field gives the number of the input field on the row that carries the label, here the
        // lot's row ending in 3 days.
        int bid = Field("· 3 сут.");
        Do($"set {bid} пять", "click ставка");
        // A word instead of digits is refused before any bid is sent.
        See("ставка должна быть числом");
        Do($"set {bid} 6", "click ставка");
        // 92 essence after the release, less the bid of 6, leaves 86 free.
        See("ставка 6 принята · свободно 86");
        See($"#{lot} чужак · пок. 1 · игрок 2 · ставка 6");
        Do("click выкупить");
        See("выкуплено — творение #");
        See("продан");
        // A start price of 0 is refused; 4 is accepted and the lot runs until day 5.
        Do($"set {Field("старт")} 0", "click На торги");
        See("цена должна быть больше нуля");
        Do($"set {Field("старт")} 4", "click На торги");
        See("до дня 5");
        See("#2 существо · пок. 1 · игрок 1 · от 4 · выкуп 15 · 5 сут.");
    }

    [Fact]
    public void Json_reading_gives_values_and_fallbacks()
    {
        var json = JsonValue.TryParse("{\"a\":[1,2.7,{\"b\":\"x\"}],\"ok\":true,\"n\":null}");
        Assert.True(json.IsObject);
        Assert.Equal(3, json["a"].Count);
        // 2.7 read as an int gives 2, so the fraction is dropped.
        Assert.Equal(2, json["a"][1].AsInt());
        Assert.Equal(2.7, json["a"][1].AsDouble());
        Assert.Equal("x", json["a"][2]["b"].AsString("-"));
        Assert.True(json["ok"].AsBool(false));
        Assert.Equal(new[] { 1, 2 }, json["a"].Items.Take(2).Select(v => v.AsInt()));
        // Missing keys, indexes out of range and values of another kind give the fallbacks.
        Assert.Equal("-", json["a"][5]["b"].AsString("-"));
        Assert.Equal(-1, json["ok"].AsInt(-1));
        Assert.Equal(7, json["n"].AsInt(7));
        Assert.False(json["a"].IsObject);
        Assert.Empty(json["missing"].Items);
        Assert.Equal(0, json["missing"].Count);
        // Chaining through keys on an array never throws and ends at the fallback.
        Assert.True(json["a"]["b"]["c"].AsBool(true));
        // Malformed, empty and null text give null.
        Assert.Null(JsonValue.TryParse("{\"a\":"));
        Assert.Null(JsonValue.TryParse(""));
        Assert.Null(JsonValue.TryParse(null));
    }

    /// Runs frames until the condition holds, for at most ten seconds.
    static bool SpinUntil(Func<bool> condition)
    {
        // The limit is wall-clock time, not a number of frames.
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < end) Player.Frame();
        // The condition is checked once more, so a timeout gives false and a success in the last
        // frame gives true.
        return condition();
    }
}

using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Game7.Client;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// The server stand-in on a free loopback port and the client's scene from Boot, played through
/// the Player frame loop; other players act by plain HTTP.
public sealed class Game : IDisposable
{
    public readonly string Api;
    readonly WebApplication _server;
    static readonly HttpClient Http = new HttpClient();

    public Game(double daySeconds = 1000, bool boot = true)
    {
        _server = ServerApp.Start(new[] { "--urls", "http://127.0.0.1:0", "--day-seconds", daySeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        Api = _server.Urls.First();
        Player.Reset();
        if (boot) Boot.Scene(Api, 1);
    }

    public void Dispose()
    {
        Player.Reset();
        _server.StopAsync().Wait();
    }

    public static void Do(params string[] commands)
    {
        foreach (var c in commands) Assert.True(Player.Do(c), c + "\n" + Player.Shown);
    }

    public static void See(string text, float seconds = 10f) => Assert.True(Player.Until(text, seconds), text + "\n" + Player.Shown);

    /// Signs player 1 in through the constructor and creates and releases the first preset.
    public static void SignInAndRelease()
    {
        Do("set 5 1234", "click Войти");
        See("вход выполнен");
        Do("click Создать и выпустить");
        See("выпущено 3 особей #");
    }

    /// The screen positions of the agents in the world: line.
    public static (int Id, int X, int Y)[] Agents() =>
        Regex.Matches(Player.Shown, @"agent (\d+) @ (-?\d+),(-?\d+)")
            .Select(m => (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value))).ToArray();

    /// The number of the text field that follows the given text on the screen.
    public static int Field(string before) => int.Parse(Regex.Match(Player.Shown, Regex.Escape(before) + @" ?\{(\d+):").Groups[1].Value);

    public JsonValue Call(string method, string path, string token = null, string body = "")
    {
        var req = new HttpRequestMessage(new HttpMethod(method), Api + path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (token != null) req.Headers.Add("X-Token", token);
        return JsonValue.TryParse(Http.Send(req).Content.ReadAsStringAsync().Result);
    }

    /// Another player signs in, creates a creature and puts it up for auction; returns its token and the lot.
    public (string Token, int Lot, int Creature) Seller(int player, long buyout)
    {
        string token = Call("POST", $"/session/login?player={player}&pin=1")["token"].AsString("");
        int creature = Call("POST", $"/creature/create?player={player}", token,
            "{\"name\":\"чужак\",\"blocks\":[{\"id\":\"brain\",\"count\":1,\"level\":1}],\"rules\":[]}")["id"].AsInt();
        int lot = Call("POST", $"/auction/lot?player={player}&creature={creature}&price=5&days=3&buyout={buyout}", token)["id"].AsInt();
        return (token, lot, creature);
    }
}

/*
 * Boots the client against an address with no server and checks that the link check, the HUD and
 * sign-in all report failure.
 */
using UnityEngine;
using Xunit;
using static Game;

/// The error paths that the jobs rest on.
public class ErrorTests
{
    [Fact]
    public void Without_a_server_the_link_check_and_the_HUD_say_there_is_no_link()
    {
        using var game = new Game(boot: false);
        Boot.Scene("http://127.0.0.1:9", 1);
        // A short HUD refresh makes its failure line appear quickly.
        UnityEngine.Object.FindObjectOfType<HudPanel>().refreshSeconds = 0.2f;
        Do("click Проверить связь");
        See("нет связи: Cannot connect");
        See("нет связи: 0 Cannot connect to destination host");
        Do("set 5 1234", "click Войти");
        See("вход не удался");
    }
}

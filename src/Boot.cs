using UnityEngine;

/// <summary>
/// The start: builds in code the scene that a Unity scene file would hold, with every script
/// pointed at the server's api.
/// </summary>
public static class Boot
{
    public static void Scene(string api, int player)
    {
        new GameObject("Zone").AddComponent<ZoneView>().url = api + "/zone/agents?player=" + player;

        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<CameraRig>();

        // AuctionPanel and CreatureCard look their neighbours up on this same object.
        var panels = new GameObject("Panels");
        panels.AddComponent<CreatorPanel>().baseUrl = api;
        panels.AddComponent<HudPanel>().baseUrl = api;
        panels.AddComponent<AuctionPanel>().baseUrl = api;
        panels.AddComponent<LineagePanel>().baseUrl = api;
        panels.AddComponent<CreatureCard>().baseUrl = api;
    }
}

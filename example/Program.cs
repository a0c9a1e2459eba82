// Plays the host's part: BepInEx loads the plugin, the game builds a player and runs frames, a key is pressed.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

Paths.GameRootPath = Directory.CreateTempSubdirectory("headlamp-example-").FullName;
Chainloader.Load(typeof(Jotunn.Main));
Chainloader.Load(typeof(HeadLamp.HeadLamp));

var body = new GameObject("Player");
var head = new GameObject("Head");
head.transform.SetParent(body.transform);
body.AddComponent<Animator>().SetBone(HumanBodyBones.Head, head.transform);
body.AddComponent<ZNetView>();
Player.m_localPlayer = body.AddComponent<Player>();

for (int press = 0; press < 2; press++)
{
    Input.Press(KeyCode.BackQuote);
    Engine.RunFrame();
    Input.Release(KeyCode.BackQuote);
    Engine.RunFrame();
    Light light = HeadLamp.HeadLamp.fxHeadLampInstance?.GetComponent<Light>();
    Console.WriteLine(HeadLamp.HeadLamp.HeadLampSwitchedOn && light != null
        ? $"HeadLamp on: {light.type} light on {light.transform.parent.name}, intensity {light.intensity}, range {light.range}, spot angle {light.spotAngle}"
        : $"HeadLamp off: lamp object {(head.transform.Find("vfx_headlamp(Clone)") == null ? "gone" : "still there")}");
}

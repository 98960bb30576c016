// The example host: builds a small spectating scene over the stand-ins, loads the plug-in the way
// the mod loader does and runs it at 60 frames a second. Key names on the command line (e.g. A F)
// are pressed in order, one a second.
using System;
using System.IO;
using AutoCameraSpectator;
using BepInEx;
using UnityEngine;

BaseUnityPlugin.ConfigFolder = Path.Combine(AppContext.BaseDirectory, "config");

GameObject cameraObject = new GameObject("Main Camera");
Camera camera = cameraObject.AddComponent<Camera>();
cameraObject.AddComponent<MainCameraMovement>();
new GameObject("Transitions").AddComponent<Transitions>();

Character local = AddCharacter("You", new Vector3(0f, 0f, 0f));
local.data.dead = local.data.fullyPassedOut = true;
local.data.canBeSpectated = false;
Character.localCharacter = local;

Character talker = AddCharacter("Ada", new Vector3(2f, 0f, 10f));
talker.refs.voice = talker.gameObject.AddComponent<CharacterVoiceHandler>();
float[] speech = { 0.3f, -0.25f, 0.2f, -0.3f };

Character climber = AddCharacter("Bram", new Vector3(25f, 6f, 4f));
climber.data.isClimbing = true;
climber.data.isGrounded = false;
climber.data.currentStamina = 0.1f;
climber.data.lookDirection = Vector3.right;

Character threatened = AddCharacter("Cleo", new Vector3(-14f, 0f, 30f));
Character zombie = AddCharacter("Zombie", new Vector3(-12f, 0f, 31f));
zombie.isBot = zombie.isZombie = true;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();

int seconds = Math.Max(6, args.Length + 3);
for (int frame = 1; frame <= seconds * 60; frame++)
{
    if (frame % 60 == 0 && frame / 60 <= args.Length) Input.Press(Enum.Parse<KeyCode>(args[frame / 60 - 1], true));
    talker.refs.voice.OnAudioFilterRead(speech, 2);
    Engine.RunFrame(1f / 60f);
    if (frame % 60 != 0) continue;
    Console.WriteLine($"t={frame / 60}s watching {MainCameraMovement.specCharacter?.name ?? "nobody"}: camera at {cameraObject.transform.position}, " +
        $"forward {cameraObject.transform.forward}, fov {camera.fieldOfView:0.0}; overlay: {(GUI.Labels.Count > 0 ? string.Join(" / ", GUI.Labels) : "-")}");
}

static Character AddCharacter(string name, Vector3 position)
{
    GameObject body = new GameObject(name);
    body.transform.position = position;
    Character character = body.AddComponent<Character>();
    character.characterName = name;
    return character;
}

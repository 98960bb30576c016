using System;
using System.Collections.Generic;
using System.IO;
using AutoCameraSpectator;
using BepInEx;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in keeps static state, so every test runs in one collection, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoCameraSpectator.Tests;

/// <summary>
/// Does the host's part for one test: a spectating scene with a dead local player, the plug-in
/// loaded the way the mod loader loads it, frames at 60 a second and the console log captured.
/// Dispose unloads the plug-in and clears the scene.
/// </summary>
internal sealed class Host : IDisposable
{
    internal const float Frame = 1f / 60f;
    private readonly List<GameObject> objects = new List<GameObject>();
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    private GameObject manager;

    internal Host(string config = null)
    {
        Folder = Directory.CreateTempSubdirectory("auto-camera-spectator").FullName;
        BaseUnityPlugin.ConfigFolder = Folder;
        if (config != null) File.WriteAllText(ConfigPath, config);
        Console.SetOut(log);
        GameObject cameraObject = Add("Main Camera", Vector3.zero);
        Camera = cameraObject.AddComponent<Camera>();
        Movement = cameraObject.AddComponent<MainCameraMovement>();
        Local = AddCharacter("You", Vector3.zero);
        Local.data.dead = Local.data.fullyPassedOut = true;
        Local.data.canBeSpectated = false;
        Character.localCharacter = Local;
    }

    internal string Folder { get; }
    internal string ConfigPath => Path.Combine(Folder, Plugin.PluginGuid + ".cfg");
    internal string ConfigText => File.ReadAllText(ConfigPath);
    internal string Log => log.ToString();
    internal string Overlay => string.Join(" | ", GUI.Labels);
    internal Camera Camera { get; }
    internal MainCameraMovement Movement { get; }
    internal Character Local { get; }
    internal Vector3 CameraPosition => Movement.transform.position;
    internal Vector3 CameraForward => Movement.transform.forward;

    internal Plugin Load()
    {
        manager = new GameObject("BepInEx_Manager");
        return manager.AddComponent<Plugin>();
    }

    /// <summary>Loads the plug-in and runs 0.1 s, so the game is spectating before keys are pressed.</summary>
    internal Plugin Start()
    {
        Plugin plugin = Load();
        Run(0.1f);
        return plugin;
    }

    internal void Unload()
    {
        Object.Destroy(manager);
        manager = null;
    }

    internal GameObject Add(string name, Vector3 position)
    {
        GameObject gameObject = new GameObject(name);
        gameObject.transform.position = position;
        objects.Add(gameObject);
        return gameObject;
    }

    internal Character AddCharacter(string name, Vector3 position)
    {
        Character character = Add(name, position).AddComponent<Character>();
        character.characterName = name;
        return character;
    }

    internal SphereCollider AddRock(Vector3 position, float radius)
    {
        SphereCollider rock = Add("Rock", position).AddComponent<SphereCollider>();
        rock.radius = radius;
        return rock;
    }

    internal void Run(float seconds, Action eachFrame = null)
    {
        for (int frame = (int)MathF.Round(seconds / Frame); frame > 0; frame--)
        {
            eachFrame?.Invoke();
            Engine.RunFrame(Frame);
        }
    }

    internal void Press(KeyCode key)
    {
        Input.Press(key);
        Engine.RunFrame(Frame);
    }

    public void Dispose()
    {
        if (manager != null) Unload();
        foreach (GameObject gameObject in objects) Object.Destroy(gameObject);
        Console.SetOut(console);
        Directory.Delete(Folder, true);
    }
}

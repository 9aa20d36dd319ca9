// The host's part, which BepInEx and the game do in a real install: sets the game folder, adds the
// plugin to a manager object, builds a scene with the game's "Music" and a bigEnabler, and starts
// matches by running frames.
using System;
using BepInEx;
using CharacterThemeSelector;
using UnityEngine;

public sealed class Host
{
    public readonly GameObject Manager = new GameObject("BepInEx_Manager");
    public readonly AudioSource Music;
    public readonly bigEnabler Enabler;

    public Host(string gameFolder)
    {
        Paths.SetGameFolder(gameFolder);
        Manager.AddComponent<Plugin>();
        Music = new GameObject("Music").AddComponent<AudioSource>();
        Music.clip = new AudioClip { name = "Game music" };
        Music.loop = true;
        Music.Play();
        Enabler = new GameObject("bigEnabler").AddComponent<bigEnabler>();
    }

    public static void Main(string[] args)
    {
        var host = new Host(args[0]);
        for (int i = 1; i + 1 < args.Length; i += 2)
            Console.WriteLine(args[i] + " vs " + args[i + 1] + ": Music plays " + host.Match(Fighter(args[i]), Fighter(args[i + 1])));
        UnityEngine.Object.Destroy(host.Manager);
    }

    /// <summary>
    /// A fighter's prefab, named after its id and holding a PlayerInfo with it.
    /// </summary>
    public static GameObject Fighter(string id)
    {
        var prefab = new GameObject(id);
        prefab.AddComponent<PlayerInfo>().characterID = id;
        return prefab;
    }

    /// <summary>
    /// Re-arms the bigEnabler and runs enough frames for the match to start and the themes to load.
    /// </summary>
    public string Match(GameObject p1, GameObject p2)
    {
        Enabler.doEnable = true;
        Enabler.timer = 0;
        Enabler.p1asset = p1;
        Enabler.p2asset = p2;
        for (int frame = 0; frame < 20; frame++)
            Engine.RunFrame();
        return Music.clip.name;
    }
}

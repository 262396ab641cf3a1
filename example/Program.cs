/*
 * Does the loader's and the game's part, on the stand-ins in stubs/: loads the plugin for the
 * BepInEx root folder given as the argument, lets a Nutcracker aim a few times, unloads the
 * plugin and aims once more, printing what each AudioSource on the enemy played.
 */
using System;
using System.Linq;
using BepInEx;
using GerNutLoudShotgunFixes;
using UnityEngine;

if (args.Length != 1)
{
    Console.WriteLine("Usage: dotnet run --project example -- <BepInEx root folder>");
    return 1;
}
Paths.BepInExRootPath = args[0];

var plugin = new GameObject("BepInEx_Manager").AddComponent<GermanNutFix>();
while (MonoBehaviour.Frame(0.02f)) { }

var enemyObject = new GameObject("Nutcracker");
var enemy = enemyObject.AddComponent<NutcrackerEnemyAI>();
enemy.creatureSource = enemyObject.AddComponent<AudioSource>();
enemy.creatureSource.spatialBlend = 1;
enemy.alertClip = AudioClip.Create("alert", 22050, 1, 44100, false);

void Aim(string label, float secondsAfter)
{
    enemy.StartCoroutine(enemy.AimGun());
    var sources = enemyObject.GetComponents<AudioSource>();
    Console.WriteLine(label + ": " + string.Join("; ", sources.Select((source, index) =>
        "source " + index + " played " +
        (source.playedClips.Count == 0 ? "nothing" : string.Join(", ", source.playedClips.Select(clip => clip.name))))));
    foreach (var source in sources)
        source.playedClips.Clear();
    MonoBehaviour.Frame(secondsAfter);
}

Aim("Aim 1", 2);
Aim("Aim 2", 2);
Aim("Aim 3", 0.1f);
Aim("Aim 4 (0.1 s later)", 2);
Aim("Aim 5", 2);

UnityEngine.Object.Destroy(plugin);
Aim("Aim after unload", 2);
return 0;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

// The plugin keeps static state and patches one shared method, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GerNutLoudShotgunFixes.Tests
{
    /// <summary>
    /// Runs the plugin as the loader and the game join it, on a BepInEx root in a temp folder;
    /// the log is read from the console.
    /// </summary>
    public class PluginTests : IDisposable
    {
        private static readonly string PluginFolder =
            Path.GetDirectoryName(typeof(GermanNutFix).Assembly.Location);

        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private readonly List<string> filesBesidePlugin = new List<string>();
        private GermanNutFix plugin;

        public PluginTests()
        {
            Paths.BepInExRootPath = root;
            Console.SetOut(log);
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(plugin);
            Console.SetOut(console);
            filesBesidePlugin.ForEach(File.Delete);
            Directory.Delete(root, true);
        }

        private static string Originals => Path.Combine(
            Paths.PluginPath, "BrabeNia-German_Nutcracker_with_loud_shotgun", "CustomSounds");

        private static string ConfigFile => Path.Combine(Paths.ConfigPath, "quanotix.gernutfix.cfg");

        private static MethodBase AimGunMoveNext =>
            AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(NutcrackerEnemyAI), "AimGun"));

        private static void AddOriginals(params string[] files)
        {
            Directory.CreateDirectory(Originals);
            foreach (string file in files)
                File.Copy(Path.Combine(PluginFolder, "scream1.ogg"), Path.Combine(Originals, file));
        }

        private void AddBesidePlugin(string file, byte[] content = null)
        {
            string path = Path.Combine(PluginFolder, file);
            if (content == null)
                File.Copy(Path.Combine(PluginFolder, "scream2.ogg"), path);
            else
                File.WriteAllBytes(path, content);
            filesBesidePlugin.Add(path);
        }

        private static void WriteConfig(bool extraScreams, bool originals)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigFile,
                "[Sounds]\nEnableExtraScreams = " + extraScreams +
                "\nEnableOriginalGermanSounds = " + originals + "\n");
        }

        private void Load(bool finish = true)
        {
            plugin = new GameObject("BepInEx_Manager").AddComponent<GermanNutFix>();
            while (finish && MonoBehaviour.Frame(0.02f)) { }
        }

        private static NutcrackerEnemyAI Enemy()
        {
            var gameObject = new GameObject("Nutcracker");
            var enemy = gameObject.AddComponent<NutcrackerEnemyAI>();
            enemy.creatureSource = gameObject.AddComponent<AudioSource>();
            enemy.creatureSource.spatialBlend = 1;
            enemy.creatureSource.rolloffMode = AudioRolloffMode.Linear;
            enemy.creatureSource.maxDistance = 40;
            enemy.creatureSource.outputAudioMixerGroup = new AudioMixerGroup();
            enemy.alertClip = AudioClip.Create("alert", 4000, 1, 8000, false);
            return enemy;
        }

        /// <summary>Makes the enemy aim and gives the AudioSources on it afterwards.</summary>
        private static AudioSource[] Aim(NutcrackerEnemyAI enemy)
        {
            enemy.StartCoroutine(enemy.AimGun());
            return enemy.gameObject.GetComponents<AudioSource>();
        }

        private static void WaitForScreamToEnd() => MonoBehaviour.Frame(2);

        [Fact]
        public void Load_WritesDefaultConfigAndPatchesAimGun()
        {
            Load();

            string config = File.ReadAllText(ConfigFile);
            Assert.Contains("EnableExtraScreams = True", config);
            Assert.Contains("EnableOriginalGermanSounds = True", config);
            Assert.Equal("quanotix.gernutfix",
                Assert.Single(Harmony.GetPatchInfo(AimGunMoveNext).Transpilers).owner);
        }

        [Fact]
        public void SoundPools_MergeFoundOriginalsAndFilesBesideThePlugin()
        {
            AddOriginals("AlertedSFX-31.ogg", "AlertedSFX-36.ogg");
            int custom = Directory.GetFiles(PluginFolder, "*.ogg").Length;

            Load();

            Assert.Contains("Sound file not found: " + Path.Combine(Originals, "AlertedSFX-33.ogg"), log.ToString());
            Assert.Contains(
                "Sound loading finished. Original: 2, custom: " + custom + ", total: " + (2 + custom),
                log.ToString());
        }

        [Fact]
        public void LayeredAlert_PlaysALoadedClipOnASecondSourceWithTheSame3DSettings()
        {
            Load(finish: false);
            var enemy = Enemy();
            Assert.Single(Aim(enemy));
            while (MonoBehaviour.Frame(0.02f)) { }

            AudioSource[] sources = Aim(enemy);

            Assert.Equal(2, sources.Length);
            Assert.Equal(new[] { enemy.alertClip, enemy.alertClip }, sources[0].playedClips);
            AudioSource scream = sources[1];
            Assert.StartsWith("scream", Assert.Single(scream.playedClips).name);
            Assert.Equal(1, scream.spatialBlend);
            Assert.Equal(AudioRolloffMode.Linear, scream.rolloffMode);
            Assert.Equal(40, scream.maxDistance);
            Assert.Same(enemy.creatureSource.outputAudioMixerGroup, scream.outputAudioMixerGroup);
        }

        [Fact]
        public void Unload_UnpatchesAndDestroysClipsAndAddedSources()
        {
            Load();
            var enemy = Enemy();
            AudioSource scream = Aim(enemy)[1];
            AudioClip clip = scream.playedClips[0];

            UnityEngine.Object.Destroy(plugin);
            WaitForScreamToEnd();

            Assert.False(Harmony.HasAnyPatches("quanotix.gernutfix"));
            Assert.True(scream == null);
            Assert.True(clip == null);
            Assert.Equal(new[] { enemy.alertClip, enemy.alertClip }, Assert.Single(Aim(enemy)).playedClips);
        }
    }
}

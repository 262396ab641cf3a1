/*
 * Runs the GermanNutFix plugin on the stub engine and loader, one xUnit instance per test. Each
 * instance points the static Paths root at a fresh temp folder and redirects the console into a
 * buffer, which the tests then search as the plugin's log. A test loads the plugin by adding it to
 * a GameObject, steps frames with MonoBehaviour.Frame, builds a Nutcracker with Enemy, and
 * triggers AimGun with Aim. It then inspects what each AudioSource recorded in playedClips.
 * Dispose destroys the plugin, restores the console and deletes every file the test wrote.
 */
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
        /// <summary>
        /// Folder of the plugin assembly. The tests read scream1.ogg and scream2.ogg from it, and
        /// the pool-count test expects every .ogg in it to count as a custom sound.
        /// </summary>
        private static readonly string PluginFolder =
            Path.GetDirectoryName(typeof(GermanNutFix).Assembly.Location);

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty root, with no
        /// config file and no originals unless the test writes them.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Kept so that Dispose can put the real console back after the constructor redirects it
        /// into log.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        /// <summary>
        /// These files lie outside root, so the recursive delete would miss them. If they were not
        /// removed here, later tests would load them and their custom counts would change.
        /// </summary>
        private readonly List<string> filesBesidePlugin = new List<string>();
        private GermanNutFix plugin;

        public PluginTests()
        {
            // Set before any plugin is created, because the BaseUnityPlugin constructor reads
            // Paths.ConfigPath to place the config file.
            Paths.BepInExRootPath = root;
            Console.SetOut(log);
        }

        public void Dispose()
        {
            // Destroying the plugin is how it is unloaded; the Unload test expects this to remove
            // its Harmony patch. The stub Destroy returns at once for a null plugin.
            UnityEngine.Object.Destroy(plugin);
            Console.SetOut(console);
            filesBesidePlugin.ForEach(File.Delete);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Folder where the plugin is expected to look for the other mod's sounds by file name.
        /// With only AlertedSFX-31 and -36 present, the pool test expects a "Sound file not found"
        /// line for AlertedSFX-33.
        /// </summary>
        private static string Originals => Path.Combine(
            Paths.PluginPath, "BrabeNia-German_Nutcracker_with_loud_shotgun", "CustomSounds");

        /// <summary>
        /// The stub loader names the file after the plugin GUID plus ".cfg", and the Load test
        /// expects the transpiler owner to be the same id.
        /// </summary>
        private static string ConfigFile => Path.Combine(Paths.ConfigPath, "quanotix.gernutfix.cfg");

        /// <summary>
        /// AimGun is an iterator method, so the code the plugin rewrites runs in its enumerator's
        /// MoveNext, which EnumeratorMoveNext resolves.
        /// </summary>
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
            // Without content, a decodable copy of scream2.ogg is written; given bytes are written
            // as they are, as for the undecodable bad.ogg.
            if (content == null)
                File.Copy(Path.Combine(PluginFolder, "scream2.ogg"), path);
            else
                File.WriteAllBytes(path, content);
            filesBesidePlugin.Add(path);
        }

        private static void WriteConfig(bool extraScreams, bool originals)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            // The bools are written as "True" or "False". Because the file exists before Load, the
            // stub Bind finds both keys and converts the stored text instead of writing the
            // defaults.
            File.WriteAllText(ConfigFile,
                "[Sounds]\nEnableExtraScreams = " + extraScreams +
                "\nEnableOriginalGermanSounds = " + originals + "\n");
        }

        private void Load(bool finish = true)
        {
            plugin = new GameObject("BepInEx_Manager").AddComponent<GermanNutFix>();
            // With finish false this returns before any frame, so any coroutine the plugin started
            // is still waiting. Otherwise it steps 0.02 s frames until no coroutine waits.
            while (finish && MonoBehaviour.Frame(0.02f)) { }
        }

        private static NutcrackerEnemyAI Enemy()
        {
            var gameObject = new GameObject("Nutcracker");
            var enemy = gameObject.AddComponent<NutcrackerEnemyAI>();
            enemy.creatureSource = gameObject.AddComponent<AudioSource>();
            enemy.creatureSource.spatialBlend = 1;
            // These settings differ from the AudioSource defaults (Logarithmic rolloff,
            // maxDistance 500, no mixer group), so the layered-alert test can tell whether the
            // added source copied them.
            enemy.creatureSource.rolloffMode = AudioRolloffMode.Linear;
            enemy.creatureSource.maxDistance = 40;
            enemy.creatureSource.outputAudioMixerGroup = new AudioMixerGroup();
            // 4000 samples at 8000 Hz give the alert a length of 0.5 s.
            enemy.alertClip = AudioClip.Create("alert", 4000, 1, 8000, false);
            return enemy;
        }

        /// <summary>Makes the enemy aim and gives the AudioSources on it afterwards.</summary>
        private static AudioSource[] Aim(NutcrackerEnemyAI enemy)
        {
            // StartCoroutine runs AimGun up to its first yield inside this call, so the alert and
            // anything the patch plays have already been recorded when the sources are read.
            enemy.StartCoroutine(enemy.AimGun());
            return enemy.gameObject.GetComponents<AudioSource>();
        }

        /// <summary>
        /// One 2-second frame. The tests rely on it to move Time.time past the end of the scream,
        /// so the added source no longer reports isPlaying.
        /// </summary>
        private static void WaitForScreamToEnd() => MonoBehaviour.Frame(2);

        [Fact]
        public void Load_WritesDefaultConfigAndPatchesAimGun()
        {
            Load();

            // No config file exists before Load, so both defaults must have been written by Bind.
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
            // Counted before Load, so files added by other tests are not included, since Dispose
            // deleted them.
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
            // The aim comes before loading has finished, so no second source may appear yet.
            Assert.Single(Aim(enemy));
            while (MonoBehaviour.Frame(0.02f)) { }

            AudioSource[] sources = Aim(enemy);

            Assert.Equal(2, sources.Length);
            // playedClips is never cleared, so the first source shows the alert from both aims;
            // the alert is still played alongside the scream.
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
            // Both are compared with the engine's null rule: a destroyed object equals null even
            // though the test still holds the reference.
            Assert.True(scream == null);
            Assert.True(clip == null);
            // Two entries, because the earlier alert was never cleared and this aim adds one more.
            Assert.Equal(new[] { enemy.alertClip, enemy.alertClip }, Assert.Single(Aim(enemy)).playedClips);
        }

        [Fact]
        public void Config_StoredFalseLeavesBothPoolsOutAndAlertsPlayAlone()
        {
            WriteConfig(extraScreams: false, originals: false);
            AddOriginals("AlertedSFX-31.ogg");

            Load();

            Assert.Contains("Original German Nutcracker sounds are disabled.", log.ToString());
            Assert.Contains("Custom screams are disabled in the configuration.", log.ToString());
            Assert.Contains("Original: 0, custom: 0, total: 0", log.ToString());
            Assert.Single(Aim(Enemy()));
        }

        [Fact]
        public void Loading_SkipsUndecodableFilesAndLoadsCustomFilesInNameOrderIgnoringCase()
        {
            // Mixed case checks ordering that ignores case. An ordinal sort would put "B.ogg"
            // first, since 'B' is 66 and 'a' is 97.
            AddBesidePlugin("B.ogg");
            AddBesidePlugin("a.ogg");
            AddBesidePlugin("bad.ogg", new byte[] { 1, 2, 3 });

            Load();

            Assert.Contains("Failed to load bad.ogg: ", log.ToString());
            string[] loaded = log.ToString().Split('\n')
                .Where(line => line.Contains("Loaded sound: "))
                .Select(line => line.Substring(line.IndexOf("Loaded sound: ") + 14).Trim())
                .ToArray();
            // No originals exist here, and "a" and "B" sort ahead of the scream files when case is
            // ignored, so these two must be the first clips loaded.
            Assert.Equal(new[] { "a.ogg", "B.ogg" }, loaded.Take(2));
            Assert.DoesNotContain("bad.ogg", loaded);
        }

        [Fact]
        public void ScreamChoice_NeverRepeatsTheLastOfSeveralClips()
        {
            Load();
            var enemy = Enemy();

            AudioSource scream = null;
            // Waiting after each aim lets the same added source play again, so all 12 screams end
            // up in one playedClips list.
            for (int aim = 0; aim < 12; aim++)
            {
                scream = Aim(enemy)[1];
                WaitForScreamToEnd();
            }

            Assert.Equal(12, scream.playedClips.Count);
            for (int i = 1; i < scream.playedClips.Count; i++)
                Assert.NotSame(scream.playedClips[i - 1], scream.playedClips[i]);
        }

        [Fact]
        public void ScreamChoice_RepeatsASingleClip()
        {
            // Extra screams are off and only one original exists, so the pool holds a single clip
            // and repeating it is the only choice.
            WriteConfig(extraScreams: false, originals: true);
            AddOriginals("AlertedSFX-31.ogg");
            Load();
            var enemy = Enemy();

            AudioSource scream = Aim(enemy)[1];
            WaitForScreamToEnd();
            Aim(enemy);

            Assert.Equal(2, scream.playedClips.Count);
            Assert.Same(scream.playedClips[0], scream.playedClips[1]);
        }

        [Fact]
        public void CompanionSource_IsReusedSkippedWhilePlayingAndRebuiltOnceDestroyed()
        {
            Load();
            var enemy = Enemy();
            AudioSource scream = Aim(enemy)[1];

            // This aim comes while the first scream still plays. The test expects no new source,
            // the alert to play anyway, and the scream source to be left untouched.
            AudioSource[] sources = Aim(enemy);
            Assert.Equal(2, sources.Length);
            Assert.Equal(2, sources[0].playedClips.Count);
            Assert.Single(scream.playedClips);

            WaitForScreamToEnd();
            Assert.Same(scream, Aim(enemy)[1]);
            Assert.Equal(2, scream.playedClips.Count);

            // The stub removes the destroyed source from the GameObject at once, so the next aim
            // must build a new one.
            UnityEngine.Object.Destroy(scream);
            WaitForScreamToEnd();
            sources = Aim(enemy);
            Assert.Equal(2, sources.Length);
            Assert.NotSame(scream, sources[1]);
            Assert.Single(sources[1].playedClips);
        }

        [Fact]
        public void Transpiler_ReturnsAimGunUnpatchedUnlessItHoldsExactlyOneSoundCall()
        {
            Load();
            MethodInfo transpiler = typeof(GermanNutFix)
                .GetNestedType("NutcrackerAimGunPatch", BindingFlags.NonPublic)
                .GetMethod("Transpiler", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo playOneShot =
                AccessTools.Method(typeof(AudioSource), "PlayOneShot", new[] { typeof(AudioClip) });

            foreach (int calls in new[] { 0, 2 })
            {
                // Builds a method body with zero or two PlayOneShot calls followed by ret.
                var instructions = Enumerable.Range(0, calls)
                    .Select(_ => new CodeInstruction(OpCodes.Callvirt, playOneShot))
                    .Append(new CodeInstruction(OpCodes.Ret))
                    .ToList();

                // Called directly by reflection rather than through Harmony; the instruction list
                // is its only argument.
                var result = (IEnumerable<CodeInstruction>)transpiler.Invoke(null, new object[] { instructions });

                Assert.Contains("AimGun patch expected 1 sound call but found " + calls, log.ToString());
                // The expected PlayOneShot calls must come back unchanged in both cases.
                Assert.All(result.Take(calls), instruction =>
                {
                    Assert.Equal(OpCodes.Callvirt, instruction.opcode);
                    Assert.Same(playOneShot, instruction.operand);
                });
            }
        }
    }
}

/*
 * Adds a layered scream to the enemy's gun-aim alert. At startup a coroutine loads .ogg clips from
 * disk into two pools, each switched on or off by config, and merges them into one list of
 * playable clips. A Harmony transpiler rewrites the single PlayOneShot(AudioClip) call inside
 * AimGun so that it calls the static PlayLayeredSounds instead. That method still plays the alert
 * on the game's source, then picks a clip other than the last one and plays it on a second
 * AudioSource kept for each original source. The static Instance links the patched game code to
 * the plugin's clip lists, and OnDestroy undoes the patch and frees the clips and added sources.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace GerNutLoudShotgunFixes
{
    [BepInPlugin("quanotix.gernutfix", "German Nutcracker Loud Shotgun Fixes", "1.2.0")]
    public class GermanNutFix : BaseUnityPlugin
    {
        /// <summary>
        /// Static because PlayLayeredSounds and the transpiler are static and are reached from
        /// patched game code that holds no reference to the plugin; null means PlayLayeredSounds
        /// plays only the original alert.
        /// </summary>
        private static GermanNutFix Instance;

        private Harmony harmony;

        private readonly List<AudioClip> originalClips = new List<AudioClip>();
        private readonly List<AudioClip> customClips = new List<AudioClip>();
        /// <summary>
        /// Filled only once, at the end of LoadAlertedSounds, with originals first and then custom
        /// clips, so it stays empty while loading runs and no scream is layered during that time.
        /// </summary>
        private readonly List<AudioClip> availableClips = new List<AudioClip>();

        /// <summary>
        /// Maps each game AudioSource to the companion source created for it, so repeated alerts
        /// from one enemy reuse a single scream source.
        /// </summary>
        private readonly Dictionary<AudioSource, AudioSource> screamSources =
            new Dictionary<AudioSource, AudioSource>();

        /// <summary>
        /// Shared by every enemy, not kept per source, so two enemies alerting in turn also avoid
        /// repeating each other's last scream.
        /// </summary>
        private AudioClip lastPlayedClip = null;

        private ConfigEntry<bool> enableCustomScreams;
        private ConfigEntry<bool> enableOriginalGermanSounds;

        private void Awake()
        {
            // Set before PatchAll because the transpiler logs through Instance while patching.
            Instance = this;

            // Bind returns the value stored in the config file, or writes the default true when
            // none exists; both switches are read once, when LoadAlertedSounds runs.
            enableCustomScreams = Config.Bind(
                "Sounds",
                "EnableExtraScreams",
                true,
                "Load my own german screaming audio to increase variety. Loaded directly from the mod folder, right next to .dll, if you want to add your own sounds or even DARE replace mine, do it there."
            );

            enableOriginalGermanSounds = Config.Bind(
                "Sounds",
                "EnableOriginalGermanSounds",
                true,
                "Include the original German Nutcracker sounds in the sound pool."
            );

            harmony = new Harmony("quanotix.gernutfix");
            harmony.PatchAll();

            Logger.LogInfo("German Nutcracker Loud Shotgun Fixes loaded!");
            // Started after patching, so alerts that fire before loading finishes still play their
            // original sound, just without a scream.
            StartCoroutine(LoadAlertedSounds());
        }

        private IEnumerator LoadAlertedSounds()
        {
            if (enableOriginalGermanSounds.Value)
            {
                string originalFolder = Path.Combine(
                    Paths.PluginPath,
                    "BrabeNia-German_Nutcracker_with_loud_shotgun",
                    "CustomSounds"
                );

                string[] originalFiles =
                {
                    "AlertedSFX-31.ogg",
                    "AlertedSFX-33.ogg",
                    "AlertedSFX-36.ogg"
                };

                // Yielding a nested IEnumerator makes Unity run it to completion before this
                // coroutine continues, so the two pools load one after the other.
                yield return LoadClips(
                    originalFolder,
                    originalFiles,
                    originalClips
                );
            }
            else
            {
                Logger.LogInfo("Original German Nutcracker sounds are disabled.");
            }

            if (enableCustomScreams.Value)
            {
                /*
                 * Loads all .ogg files from the plugin folder itself.
                 *
                 * Example:
                 * BepInEx/plugins/GerNutLoudShotgunFixes/scream1.ogg
                 */
                string pluginFolder = Path.GetDirectoryName(Info.Location);

                yield return LoadCustomClips(pluginFolder);
            }
            else
            {
                Logger.LogInfo("Custom screams are disabled in the configuration.");
            }

            // Merging happens after both pools finish, so a disabled pool just contributes zero
            // clips.
            availableClips.AddRange(originalClips);
            availableClips.AddRange(customClips);

            Logger.LogInfo(
                "Sound loading finished. Original: " +
                originalClips.Count +
                ", custom: " +
                customClips.Count +
                ", total: " +
                availableClips.Count
            );
        }

        private IEnumerator LoadCustomClips(string folder)
        {
            // The folder is the one holding the plugin assembly; if it is missing it is created,
            // so GetFiles then returns an empty array instead of throwing.
            if (!Directory.Exists(folder))
            {
                Logger.LogInfo(
                    "CustomSounds folder not found. Creating it: " + folder
                );

                Directory.CreateDirectory(folder);
            }

            string[] files =
                Directory.GetFiles(folder, "*.ogg");

            // GetFiles gives no guaranteed order, so sorting fixes the load order; with
            // OrdinalIgnoreCase, "a.ogg" comes before "B.ogg".
            Array.Sort(
                files,
                StringComparer.OrdinalIgnoreCase
            );

            foreach (string fullPath in files)
            {
                string file = Path.GetFileName(fullPath);

                yield return LoadSingleClip(
                    fullPath,
                    file,
                    customClips
                );
            }
        }

        private IEnumerator LoadClips(
            string folder,
            string[] files,
            List<AudioClip> destination)
        {
            foreach (string file in files)
            {
                string fullPath = Path.Combine(folder, file);

                // A missing file is logged and skipped, so the rest of the list still loads.
                if (!File.Exists(fullPath))
                {
                    Logger.LogError("Sound file not found: " + fullPath);
                    continue;
                }

                yield return LoadSingleClip(
                    fullPath,
                    file,
                    destination
                );
            }
        }

        private IEnumerator LoadSingleClip(
            string fullPath,
            string file,
            List<AudioClip> destination)
        {
            // UnityWebRequest needs a URI, so the local path is turned into a file URI.
            string uri = new Uri(fullPath).AbsoluteUri;

            using (var request =
                UnityEngine.Networking.UnityWebRequestMultimedia
                    .GetAudioClip(
                        uri,
                        AudioType.OGGVORBIS
                    ))
            {
                // The request reads and decodes the file as Ogg Vorbis without blocking the frame.
                yield return request.SendWebRequest();

                if (request.result !=
                    UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    Logger.LogError(
                        "Failed to load " +
                        file +
                        ": " +
                        request.error
                    );

                    // On failure nothing is added to destination and loading moves on to the next
                    // file.
                    yield break;
                }

                AudioClip clip =
                    UnityEngine.Networking.DownloadHandlerAudioClip
                        .GetContent(request);

                if (clip != null)
                {
                    destination.Add(clip);

                    Logger.LogInfo(
                        "Loaded sound: " + file
                    );
                }
            }
        }

        /// <summary>
        /// Asks for the overload taking exactly one AudioClip, so calls such as PlayOneShot(clip,
        /// volume) are not matched by the transpiler.
        /// </summary>
        private static MethodInfo GetPlayOneShotMethod()
        {
            return AccessTools.Method(
                typeof(AudioSource),
                "PlayOneShot",
                new Type[] { typeof(AudioClip) }
            );
        }

        private AudioSource GetScreamAudioSource(
            AudioSource originalSource)
        {
            // The null test uses Unity's object comparison, so a companion source that has been
            // destroyed counts as missing and is rebuilt, overwriting the stale dictionary entry.
            if (screamSources.TryGetValue(
                originalSource,
                out AudioSource scream) &&
                scream != null)
            {
                return scream;
            }
            /*
             * Create a second AudioSource on the same GameObject.
             *
             * Why?
             * Because the original source is used for both the original
             * German Nutcracker sound and the FOLLOWING scream sound.
             *
             * If both use the same source, the second PlayOneShot() call
             * ruins the first sound.
             *
             * With two sources, both sounds can be played and joined
             * naturally in the original order: original sound, then scream.
             */
            AudioSource screamSource =
                originalSource.gameObject.AddComponent<AudioSource>();

            // PlayOneShot is the only way this source plays, so it must not start on its own or
            // repeat.
            screamSource.playOnAwake = false;
            screamSource.loop = false;

            /*
             * Copy the important spatial-audio settings from the original
             * German Nutcracker AudioSource, so our screams sound as if they
             * are really coming from the same 3D location instead of playing
             * like a flat 2D UI/background sound.
             */
            screamSource.spatialBlend = originalSource.spatialBlend;
            // These values are copied once, when the source is created; later changes to the
            // original source do not reach the companion.
            screamSource.volume = originalSource.volume;
            screamSource.pitch = originalSource.pitch;
            screamSource.priority = originalSource.priority;
            screamSource.dopplerLevel = originalSource.dopplerLevel;

            screamSource.rolloffMode = originalSource.rolloffMode;
            screamSource.minDistance = originalSource.minDistance;
            screamSource.maxDistance = originalSource.maxDistance;
            screamSource.spread = originalSource.spread;

            screamSource.outputAudioMixerGroup =
                originalSource.outputAudioMixerGroup;

            screamSources[originalSource] = screamSource;
            return screamSource;
        }

        /// <summary>
        /// Plays the ORIGINAL German Nutcracker / engine sound first,
        /// then creates a SEPARATE AudioSource with the same 3D settings
        /// and plays our custom scream on it.
        ///
        /// This is intentionally non-interruptive, so we do NOT need any
        /// preview logic or source.isPlaying checks in the transpiler.
        /// </summary>
        public static void PlayLayeredSounds(
            AudioSource originalSource,
            AudioClip originalClip)
        {
            // With no source there is nowhere to play, so neither sound is played.
            if (originalSource == null)
                return;

            // Keep the original German sound.
            if (originalClip != null)
                originalSource.PlayOneShot(originalClip);

            if (Instance == null)
                return;

            // When no clips are loaded, whether still loading or both pools are off, only the
            // original alert plays.
            if (Instance.availableClips.Count == 0)
                return;

            AudioSource screamSource =
                Instance.GetScreamAudioSource(originalSource);

            // A scream still sounding on this enemy is not cut off or stacked; the alert above has
            // already played, and lastPlayedClip keeps its value.
            if (screamSource.isPlaying)
                return;

            // Exclude the last played scream if another option exists.
            List<AudioClip> candidates =
                new List<AudioClip>();

            // Example: with clips [A, B, C] and lastPlayedClip B, candidates become [A, C].
            foreach (AudioClip clip in Instance.availableClips)
            {
                if (clip != null &&
                    clip != Instance.lastPlayedClip)
                {
                    candidates.Add(clip);
                }
            }

            // Happens when the only loaded clip is the last one played; with [A] and last A, this
            // pass refills candidates with [A], so a single clip can still repeat.
            if (candidates.Count == 0)
            {
                foreach (AudioClip clip in Instance.availableClips)
                {
                    if (clip != null)
                        candidates.Add(clip);
                }
            }

            if (candidates.Count == 0)
                return;

            // Random.Range with int arguments excludes the upper bound, so for two candidates the
            // index is 0 or 1.
            AudioClip selected =
                candidates[UnityEngine.Random.Range(
                    0,
                    candidates.Count
                )];

            Instance.lastPlayedClip = selected;

            screamSource.PlayOneShot(selected);
        }

        private void OnDestroy()
        {
            // Unpatching first stops AimGun from calling into this plugin while its clips and
            // sources are being destroyed.
            harmony?.UnpatchSelf();

            foreach (AudioClip clip in originalClips)
            {
                if (clip != null)
                    Destroy(clip);
            }

            foreach (AudioClip clip in customClips)
            {
                if (clip != null)
                    Destroy(clip);
            }

            // Only the companion sources this plugin added are destroyed; the game's own sources
            // are left in place.
            foreach (AudioSource source in screamSources.Values)
            {
                if (source != null)
                    Destroy(source);
            }

            screamSources.Clear();
            // Cleared last so any remaining call to PlayLayeredSounds falls back to the original
            // alert alone.
            Instance = null;
        }

        [HarmonyPatch]
        private static class NutcrackerAimGunPatch
        {
            /// <summary>
            /// AimGun is an iterator, so its body runs in the MoveNext of the enumerator it
            /// returns; EnumeratorMoveNext resolves that method so the patch reaches the code that
            /// plays the sound.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                var method =
                    AccessTools.Method(
                        typeof(NutcrackerEnemyAI),
                        "AimGun"
                    );

                return AccessTools.EnumeratorMoveNext(method);
            }

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                // The list holds full copies, labels included, of the incoming instructions, so
                // edits made to its items leave the incoming sequence as it came for the error path.
                var code = new List<CodeInstruction>(instructions).ConvertAll(
                    instruction => new CodeInstruction(instruction));

                var vanilla =
                    GetPlayOneShotMethod();

                /*
                 * Replace the ORIGINAL German Nutcracker / engine sound call
                 * with PlayLayeredSounds.
                 *
                 * PlayLayeredSounds itself decides what to do:
                 * - always play the original sound;
                 * - layer a scream on a second AudioSource, unless that
                 *   source is already playing a scream.
                 */
                var layered =
                    AccessTools.Method(
                        typeof(GermanNutFix),
                        "PlayLayeredSounds"
                    );

                int replaced = 0;

                foreach (var instruction in code)
                {
                    // Calls matches by MethodInfo, so only the one-argument PlayOneShot chosen by
                    // GetPlayOneShotMethod is replaced.
                    if (instruction.Calls(vanilla))
                    {
                        // The instance call leaves the source and then the clip on the stack; the
                        // static method takes them as its two parameters in that order, so the
                        // swap needs no extra instructions, only a plain call instead of a virtual
                        // one.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = layered;
                        replaced++;
                    }
                }

                // Exactly one matching call is expected; zero or several means AimGun is not
                // shaped as expected, so an error is logged and the incoming instructions are
                // returned.
                if (replaced != 1)
                {
                    Instance.Logger.LogError(
                        "AimGun patch expected 1 sound call but found " +
                        replaced
                    );

                    return instructions;
                }

                Instance.Logger.LogInfo(
                    "GERNUTFIX: AimGun sound patched."
                );

                return code;
            }
        }
    }
}

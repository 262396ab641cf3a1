/*
 * Stand-in for the game's enemy class: its alert source and clip, and an AimGun that plays the
 * alert once, by the single PlayOneShot(AudioClip) call that the plugin's transpiler rewrites.
 */
using System.Collections;
using UnityEngine;

public class NutcrackerEnemyAI : MonoBehaviour
{
    public AudioSource creatureSource;
    public AudioClip alertClip;

    public IEnumerator AimGun()
    {
        creatureSource.PlayOneShot(alertClip);
        yield return null;
    }
}

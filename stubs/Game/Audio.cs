// Plain stand-in for the game's audio manager, written from this project's calls: it holds the
// master mixer whose groups the plug-in's sounds play through.
using UnityEngine;
using UnityEngine.Audio;

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;

    public void Awake() => instance = this;
}

// Stand-in for the Unity engine (UnityEngine.AudioSource, AudioClip, AudioListener): headless,
// written from the scripts' calls. Every clip is silent, so a source is never left playing.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length => 0f;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool isPlaying => false;
        // The clip started last by Play, PlayDelayed or PlayOneShot.
        public AudioClip lastPlayed { get; private set; }

        public void Play() => lastPlayed = clip;
        public void PlayDelayed(float delay) => lastPlayed = clip;
        public void Pause() { }
        public void Stop() { }
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => lastPlayed = clip;
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}

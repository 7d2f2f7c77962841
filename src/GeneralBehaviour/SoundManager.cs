/*
 * Plays sound effects through a singleton derived from GeneralWindow. Start takes the first two
 * AudioSource components on the object, the first as mainSource and the second as effectSource, so
 * at least two must be present. Every play method sets effectSource.clip and calls Play, which
 * cuts off whatever that source was playing.
 */
using UnityEngine;

namespace GeneralBehaviour
{
    public class SoundManager : GeneralWindow
    {
        public static SoundManager Instance;

        AudioSource mainSource;
        AudioSource effectSource;


        public float interactiveSoundReadyRepeatTime = 8;

        public AudioClip[] interactiveSounds;
        public AudioClip sucessSound;
        public AudioClip failSound;

        public AudioClip victorySound;
        public AudioClip failed;

        protected override void Awake()
        {
            base.Awake();
            Instance = this;
        }

        protected override void Start()
        {
            base.Start();


            AudioSource[] audioSources = transform.GetComponents<AudioSource>();

            mainSource = audioSources[0];
            effectSource = audioSources[1];
        }
        public void PlayInteractiveAudioClip(float _pitch = 1)
        {
            if (interactiveSounds != null)
            {
                if (interactiveSounds.Length >= 1)
                {
                    // With int arguments, Random.Range excludes the maximum, so the index falls in
                    // 0..Length-1.
                    effectSource.clip = interactiveSounds[Random.Range(0, interactiveSounds.Length)];
                    // The pitch stays set on effectSource, so later PlaySucess, PlayFail and
                    // PlayAudioClip calls use it too.
                    effectSource.pitch = _pitch;
                    effectSource.Play();

                }

            }
        }

        public void PlaySucess()
        {
            effectSource.clip = sucessSound;
            effectSource.Play();
        }
        public void PlayFail()
        {

            effectSource.clip = failSound;
            effectSource.Play();
        }


        public void PlayAudioClip(AudioClip clip)
        {
            effectSource.clip = clip;
            effectSource.Play();
        }




    }
}

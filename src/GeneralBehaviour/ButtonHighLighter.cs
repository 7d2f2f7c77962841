/*
 * Pulses a Button's tint brightness for a limited time by driving its ColorBlock.colorMultiplier
 * from a coroutine, then sets the multiplier back to 1. FlashOn starts the pulse and keeps its
 * handle so that FlashOff can stop it early and reset the multiplier.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GeneralBehaviour
{
    public class ButtonHighLighter : MonoBehaviour
    {
        Button myButton;
        /// <summary>
        /// Length of one pulse cycle in milliseconds. The divisor in StartFlash is a fixed 500, so
        /// the multiplier runs from 1 to about 5 only while this value stays 500.
        /// </summary>
        int freq = 500;
        Coroutine flashOnCoroutine;
        private void Awake()
        {
            myButton = GetComponent<Button>();

        }
        public void FlashOn(float duration = 5.0f)
        {
            flashOnCoroutine = StartCoroutine(StartFlash(duration));
        }
        IEnumerator StartFlash(float duration = 5.0f)
        {
            // Waits one frame before the start time is taken.
            yield return 0;
            float startTime = Time.time;
            // ColorBlock is a struct, so this copy is edited and then assigned back to
            // myButton.colors for the change to show.
            ColorBlock colorsBlock = myButton.colors;
            while (Time.time - startTime < duration)
            {
                // Elapsed milliseconds modulo the cycle, scaled to 0..1. For example, at 0.75 s
                // elapsed, 750 % 500 = 250 and 250 / 500 = 0.5, which the next line turns into 0.5
                // * 4 + 1 = 3.
                float timeIndex = Mathf.RoundToInt((Time.time - startTime) * 1000) % freq / 500f;
                timeIndex = timeIndex * 4f + 1f;
                colorsBlock.colorMultiplier = timeIndex;
                myButton.colors = colorsBlock;
                yield return 0;
            }
            colorsBlock.colorMultiplier = 1;
            myButton.colors = colorsBlock;
        }

        public void FlashOff()
        {
            if (flashOnCoroutine == null) return;
            StopCoroutine(flashOnCoroutine);
            ColorBlock colorsBlock = myButton.colors;
            colorsBlock.colorMultiplier = 1;
            myButton.colors = colorsBlock;
        }

    }
}

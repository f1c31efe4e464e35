/*
 * Keeps two option toggles in PlayerPrefs as 0/1 ints and derives the game speed from fast mode.
 */
using UnityEngine;

namespace LeastCount.View
{
    public static class Settings
    {
        private const string FastKey = "fast_mode";
        private const string DoubleClickKey = "double_click_jokers";
        /// <summary>
        /// Fast mode doubles this, so the speed is 0.7 normally and 1.4 when fast.
        /// </summary>
        public const float NormalSpeed = 0.7f;

        public static bool FastMode
        {
            get => PlayerPrefs.GetInt(FastKey, 0) == 1;
            // Saves at once and reapplies the speed.
            set { PlayerPrefs.SetInt(FastKey, value ? 1 : 0); PlayerPrefs.Save(); Apply(); }
        }

        public static bool DoubleClickJokers
        {
            get => PlayerPrefs.GetInt(DoubleClickKey, 0) == 1;
            set { PlayerPrefs.SetInt(DoubleClickKey, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// Must run at startup to apply a saved fast mode.
        /// </summary>
        public static void Apply() => GameSpeed.Value = NormalSpeed * (FastMode ? 2f : 1f);
    }
}

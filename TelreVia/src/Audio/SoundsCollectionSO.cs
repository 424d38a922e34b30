/*
 * Groups sound assets by the game event that plays them: the engine arrays are chosen by ship
 * type, and the other arrays by warp, teleport and black-hole events. `AudioManager` plays one
 * random entry of an array, and the UI fields are single assets.
 */
using UnityEngine;

namespace TelreVia.Audio
{
    [CreateAssetMenu(fileName = "SoundsCollectionSO", menuName = "TelreVia/SoundsCollectionSO")]
    public class SoundsCollectionSO : ScriptableObject
    {
        [Header("Music")]
        
        #region SFX
        [Header("SFX")]
        public SoundSO[] FlagshipEngine;
        public SoundSO[] WarpEngine;
        public SoundSO[] DestroyerEngine;
        public SoundSO[] CruiserEngine;
        public SoundSO[] BomberEngine;
        public SoundSO[] MotherEngine;
        /// <summary>
        /// `AudioManager` falls back to these sounds for any ship type not listed.
        /// </summary>
        public SoundSO[] DroneEngine;
        
        public SoundSO[] HyperSpaceIn;
        public SoundSO[] HyperSpaceOut;
        public SoundSO[] BlackHole;
        #endregion
        
        #region UI
        [Header("UI")]
        public SoundSO HoverButton;
        public SoundSO ClickButton;
        #endregion
    }
}

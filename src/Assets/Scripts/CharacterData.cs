/*
 * Serializable settings for one character: the constructor sets only the id, display name and
 * model path, while scale, animation clip names and frame timing keep their defaults unless
 * assigned afterwards.
 */
using System;

namespace NorsaVia.Character
{
    [Serializable]
    public class CharacterData
    {
        public string id;
        public string displayName;
        public string modelPath;
        public float modelScale = 1.0f;
        public string idleAnimation = "Idle_Breathing";
        public string walkAnimation = "Walk_Forward";
        public string sitAnimation = "Sit";
        public int framesPerAnimation = 8;
        public float animationDuration = 1.0f;

        public CharacterData(string id, string displayName, string modelPath)
        {
            this.id = id;
            this.displayName = displayName;
            this.modelPath = modelPath;
        }

        /// <summary>
        /// Has no initializer, so it is zero until set, and customization stays null until
        /// assigned.
        /// </summary>
        public float modelRotationOffset;
        public CharacterCustomization customization;
    }
}

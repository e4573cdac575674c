using UnityEngine;

namespace NorsaVia.Room
{
    /// <summary>
    /// The scene's lighting object: it brings up <see cref="RoomLighting"/>, which
    /// keeps the room's ambient tone, its key light and the lamps' real lights.
    /// </summary>
    public class AmbientLighting : MonoBehaviour
    {
        void Awake()
        {
            RoomLighting.Ensure();
        }
    }
}

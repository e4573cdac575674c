using System;

namespace NorsaVia.Room
{
    /// <summary>
    /// What the lobby thinks a room is, shaped so JsonUtility can
    /// deserialise it straight into this.
    /// </summary>
    [Serializable]
    public class RoomData
    {
        public string  id;
        public string  slug;
        public string  name;
        public string  owner_id;
        public string  owner_name;
        public string  layout_id;
        public string  description;
        public string[] tags;
        public bool    is_public;
        public int     player_count;
        public int     max_players;
        public string  music_id;
        public string  thumbnail_url;
        public int     visit_count;
        public int     likes;
        public string  created_at;
        public float   score;
        public int     present_now;
        public bool    host_is_in;
        // What the lights are doing in this room (null = ordinary).
        public string  light_mood;
        // What colour the walls are (null = ordinary).
        public string  wall_colour;
        // What the floor is made of (null = ordinary).
        public string  floor_style;
        public string  backdrop;
        public string  access;
        public bool    has_password;
        public bool    no_access;
        public bool    needs_password;
        public string EffectiveAccess =>
            string.IsNullOrEmpty(access) ? (is_public ? "public" : "link") : access;

        public RoomData()
        {
            layout_id    = "square_medium";
            is_public    = true;
            max_players  = 20;
            darkness     = -1;
            music_id     = "none";
        }

        // Lighting level (-1 = ordinary).
        public int     darkness = -1;
    }

    /// <summary>List wrapper because JsonUtility can't return a bare array.</summary>
    [Serializable]
    public class RoomDataList
    {
        public RoomData[] items;
    }
}

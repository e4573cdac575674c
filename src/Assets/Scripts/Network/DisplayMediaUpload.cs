using System;
using System.IO;
using NorsaVia.Platform;
using UnityEngine;

namespace NorsaVia.Network
{
    /// <summary>
    /// Picks the picture or video for a display through the desktop file picker and holds
    /// it until the display's editor saves (uploads) or drops it. Pictures are PNG, JPG or
    /// GIF up to 5 MB; videos are MP4 up to 12 MB.
    /// </summary>
    public static class DisplayMediaUpload
    {
        private const int MaxPictureBytes = 5 * 1024 * 1024;
        private const int MaxVideoBytes = 12 * 1024 * 1024;

        private static bool picking;

        /// <summary>A picked file, its bytes and its type as read from the bytes themselves.</summary>
        public class PickedFile
        {
            public byte[] Data;
            public string Ext;
            public bool IsVideo => Ext == "mp4";
        }

        /// <summary>The file picked and not yet taken.</summary>
        public static PickedFile Pending { get; private set; }

        /// <summary>Why the last picked file was turned away, or null.</summary>
        public static string LastRejection { get; private set; }

        public static bool PickerAvailable => DesktopFilePicker.Available;

        /// <summary>Hands over the picked file and forgets it.</summary>
        public static PickedFile TakePending()
        {
            PickedFile file = Pending;
            Pending = null;
            return file;
        }

        /// <summary>Opens the picker; <paramref name="onPicked"/> gets the file, or null when the
        /// player cancelled or the file was turned away (see <see cref="LastRejection"/>).</summary>
        public static void Pick(Action<PickedFile> onPicked)
        {
            if (picking) return;
            picking = true;
            LastRejection = null;
            DesktopFilePicker.Pick("Picture or video", new[] { "png", "jpg", "jpeg", "gif", "mp4" }, path =>
            {
                picking = false;
                PickedFile file = null;
                if (path != null)
                {
                    try
                    {
                        file = Check(File.ReadAllBytes(path));
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("[DisplayMediaUpload] " + e.Message);
                        LastRejection = "That file could not be read.";
                    }
                }
                Pending = file;
                onPicked?.Invoke(file);
            });
        }

        /// <summary>The file when its type and size are allowed; otherwise null with the reason set.</summary>
        private static PickedFile Check(byte[] data)
        {
            string ext = ExtOf(data);
            if (ext == null)
            {
                LastRejection = "Choose a PNG, JPG or GIF picture, or an MP4 video.";
                return null;
            }
            bool video = ext == "mp4";
            if (data.Length > (video ? MaxVideoBytes : MaxPictureBytes))
            {
                LastRejection = video ? "Videos can be up to 12 MB." : "Pictures can be up to 5 MB.";
                return null;
            }
            return new PickedFile { Data = data, Ext = ext };
        }

        private static string ExtOf(byte[] d)
        {
            if (d == null || d.Length < 12) return null;
            if (d[0] == 137 && d[1] == 80 && d[2] == 78 && d[3] == 71) return "png";
            if (d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF) return "jpg";
            if (d[0] == 71 && d[1] == 73 && d[2] == 70) return "gif";
            if (d[4] == (byte)'f' && d[5] == (byte)'t' && d[6] == (byte)'y' && d[7] == (byte)'p') return "mp4";
            return null;
        }
    }
}

// Imported by the furniture object; hold nothing of their own.
namespace NorsaVia.Furniture.Editor { }
namespace NorsaVia.Grid { }

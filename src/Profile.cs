/*
 * A profile as deserialized from portal replies, with fields that can hold its avatar image and
 * raw bytes.
 */
using System.Windows.Media.Imaging;

namespace NortaTo
{
    public class Profile
    {
        public string profile_id;
        public string title;
        public string avatar;
        public int parent;
        public int admin;
        public BitmapImage bitmap;
        public byte[] bitmapBytes;
    }
}

/*
 * Two plain data holders with public fields and no behaviour of their own. ClientUserObject
 * carries a client's flags, addresses, ports, file count, speed and avatar bitmap. WinAmpSong
 * carries a song's name, sample rate, bitrate, playlist position and size, length and current
 * position.
 */
using System;
using System.Net;

namespace Ares.CommonObjects
{
    public class ClientUserObject
    {
        public bool admin;
        public bool host;
        public bool browse;
        public string avatar_uploading = string.Empty;
        public string winamptext = string.Empty;
        public IPAddress externalIp;
        public UInt16 files;
        public IPAddress localIp;
        public string name;
        public IPAddress nodeIp;
        public UInt16 nodePort;
        public UInt16 dcPort;
        public UInt32 speed;
        public System.Drawing.Bitmap avatar;

        public bool isMe;

        public ClientUserObject()
        {

        }
    }

    /// <summary>
    /// Declared without an access modifier, so this class is internal and visible only inside this
    /// assembly.
    /// </summary>
    class WinAmpSong
    {
        public string songname;
        public ushort samplerate;
        public ushort bitrate;
        public ushort listposition;
        public ushort listsize;
        public int songlength;
        public int songpos;

        /// <summary>
        /// Every field is set explicitly; numbers would default to zero anyway, but songname would
        /// otherwise be null rather than empty.
        /// </summary>
        public WinAmpSong()
        {
            songname = string.Empty;
            samplerate = 0;
            bitrate = 0;
            listposition = 0;
            listsize = 0;
            songlength = 0;
            songpos = 0;
        }

        public WinAmpSong(string songname, ushort samplerate, ushort bitrate, ushort listposition, ushort listsize, int songlength, int songpos)
        {
            this.songname = songname;
            this.samplerate = samplerate;
            this.bitrate = bitrate;
            this.listposition = listposition;
            this.listsize = listsize;
            this.songlength = songlength;
            this.songpos = songpos;
        }
    }
}

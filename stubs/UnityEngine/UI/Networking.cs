// Stand-in for Unity's UnityEngine.Networking web requests: a file:// URL is read from disk at once;
// any other URL completes with an error (no network here).
using System;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { MPEG = 13 }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string _url;

        internal UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            _url = url;
            this.downloadHandler = downloadHandler;
        }

        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                Uri uri = new Uri(_url);
                if (!uri.IsFile) throw new IOException("Cannot connect to destination host");
                downloadHandler.data = File.ReadAllBytes(uri.LocalPath);
                downloadHandler.name = Path.GetFileNameWithoutExtension(uri.LocalPath);
                result = Result.Success;
            }
            catch (Exception e) when (e is IOException || e is UriFormatException || e is UnauthorizedAccessException)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
            return new UnityWebRequestAsyncOperation();
        }

        /// <summary>
        /// There is nothing to release here, while Unity's Dispose frees the request's native
        /// resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() => isDone = true;
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// audioType is ignored here, while Unity uses it to choose the decoder for the download.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, new DownloadHandlerAudioClip());
    }

    public abstract class DownloadHandler
    {
        internal byte[] data;
        internal string name;
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        /// <summary>
        /// This is stored but never read here, so GetContent passes the same arguments whatever its
        /// value, while in Unity it decides whether the clip streams.
        /// </summary>
        public bool streamAudio { get; set; }

        private static readonly int[] Mpeg1Kbps = { 128, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 128 };
        private static readonly int[] Mpeg2Kbps = { 128, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 128 };

        // The bytes are kept, not decoded: the clip's length is the size over the bit rate of the first
        // MP3 (Layer III) frame header (128 kbit/s without one), as 44.1 kHz stereo.
        public static AudioClip GetContent(UnityWebRequest www)
        {
            byte[] bytes = www.downloadHandler.data;
            if (bytes == null) return null;
            int kbps = 128;
            if (bytes.Length > 2 && bytes[0] == 0xFF && (bytes[1] & 0xE6) == 0xE2)
                kbps = ((bytes[1] & 0x18) == 0x18 ? Mpeg1Kbps : Mpeg2Kbps)[bytes[2] >> 4];
            int frames = (int)Math.Max(1L, bytes.LongLength * 8L * 44100L / (kbps * 1000L));
            return AudioClip.Create(www.downloadHandler.name, frames, 2, 44100, true);
        }
    }
}

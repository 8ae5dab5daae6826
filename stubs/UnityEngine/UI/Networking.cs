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

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() => isDone = true;
    }

    public static class UnityWebRequestMultimedia
    {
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
        public bool streamAudio { get; set; }

        // The bytes are kept, not decoded: the clip's length is taken as that of a 128 kbit/s stereo
        // MP3 at 44.1 kHz.
        public static AudioClip GetContent(UnityWebRequest www)
        {
            byte[] bytes = www.downloadHandler.data;
            if (bytes == null) return null;
            int frames = (int)Math.Max(1L, bytes.LongLength * 44100L / 16000L);
            return AudioClip.Create(www.downloadHandler.name, frames, 2, 44100, true);
        }
    }
}

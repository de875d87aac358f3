// Stand-in for Unity's web requests (UnityEngine.UnityWebRequestModule and its audio downloads): there is
// no network and no compressed-audio decoder here, so a request completes at once with an error result
// (a missing file or any remote address: ConnectionError; an audio file that exists: DataProcessingError).
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>Yielded from a coroutine, it resumes it on the next frame.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress => isDone ? 1f : 0f;
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class DownloadHandler : IDisposable
    {
        public bool isDone { get; internal set; }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public DownloadHandlerAudioClip(string url, AudioType audioType) { this.audioType = audioType; }

        internal readonly AudioType audioType;

        /// <summary>Nothing is ever decoded here.</summary>
        public AudioClip audioClip => null;

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null) throw new ArgumentNullException(nameof(www));
            if (!(www.downloadHandler is DownloadHandlerAudioClip h))
                throw new InvalidOperationException("Cannot get content from an unsupported DownloadHandler");
            return h.audioClip;
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        bool sent;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;

        /// <summary>Completes at once with an error; see the file comment.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            sent = true;
            string path = FilePath(url);
            if (path == null || !File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else
            {
                result = Result.DataProcessingError;
                error = "Audio decoding is not available in this stand-in";
            }
            if (downloadHandler != null) downloadHandler.isDone = true;
            return new UnityWebRequestAsyncOperation { isDone = true, webRequest = this };
        }

        public void Dispose() => downloadHandler?.Dispose();

        /// <summary>The local path of a file:// address ("file:///C:/a" and "file:////tmp/a" alike), else null.</summary>
        static string FilePath(string url)
        {
            if (url == null || !url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) return null;
            string p = Uri.UnescapeDataString(url.Substring(7));
            if (p.Length >= 3 && p[0] == '/' && p[2] == ':') p = p.Substring(1);
            while (p.StartsWith("//")) p = p.Substring(1);
            return p;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}

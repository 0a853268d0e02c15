// Stand-in for UnityEngine.Networking's audio download: UnityWebRequestMultimedia.GetAudioClip
// reads a local file and decodes it (OGG through NVorbis, MP3 through NLayer, WAV through
// NAudio.Core), so the clip's length is the file's; a file that does not decode ends with an
// error result and its text.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly AudioType _type;

        internal UnityWebRequest(string uri, AudioType type)
        {
            url = uri;
            _type = type;
        }

        public string url { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        internal AudioClip clip;

        // The file is read and decoded on the next frame.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            PlayerLoop.NextFrame(() => { Complete(); op.isDone = true; });
            return op;
        }

        private void Complete()
        {
            string path = url.StartsWith("file://") ? url.Substring(7) : url;
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
                return;
            }
            try
            {
                // Only the length comes from the decoder, and no samples are put into the clip,
                // unlike Unity, which fills the clip with the decoded audio.
                double seconds = Decode(path, _type);
                if (seconds <= 0) throw new InvalidDataException("no audio frames");
                clip = new AudioClip(Path.GetFileNameWithoutExtension(path), (float)seconds, loaded: true);
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.DataProcessingError;
                error = "Error: Cannot create FMOD::Sound instance for clip \"" + path + "\" (" + e.Message + ")";
            }
        }

        private static double Decode(string path, AudioType type)
        {
            switch (type)
            {
                case AudioType.OGGVORBIS:
                    using (var reader = new NVorbis.VorbisReader(path))
                        return reader.TotalTime.TotalSeconds;
                case AudioType.MPEG:
                    using (var mp3 = new NLayer.MpegFile(path))
                        return mp3.Duration.TotalSeconds;
                case AudioType.WAV:
                    using (var wav = new NAudio.Wave.WaveFileReader(path))
                        return wav.TotalTime.TotalSeconds;
                default:
                    throw new NotSupportedException("unsupported audio type " + type);
            }
        }

        /// <summary>
        /// Dispose does nothing here; Unity's releases the request's native memory and its
        /// handlers.
        /// </summary>
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest request) =>
            request.result == UnityWebRequest.Result.Success ? request.clip : throw new InvalidOperationException(request.error);
    }
}

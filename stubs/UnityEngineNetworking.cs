/*
 * Stand-in for the engine's UnityEngine.Networking audio download: the file behind a file URI is
 * read and decoded as Ogg Vorbis by NVorbis when the request is sent.
 */
using System;
using System.IO;
using NVorbis;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri);
    }

    public class UnityWebRequestAsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string uri;
        internal AudioClip clip;

        internal UnityWebRequest(string uri) { this.uri = uri; }

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = new Uri(uri).LocalPath;
            // The file is read and decoded within this call, so result is final on return. Unity's
            // SendWebRequest returns while the request is still in progress.
            try
            {
                using (var reader = new VorbisReader(path))
                {
                    var buffer = new float[4096];
                    long samples = 0;
                    int read;
                    while ((read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
                        samples += read;
                    clip = AudioClip.Create(
                        Path.GetFileNameWithoutExtension(path),
                        (int)(samples / reader.Channels),
                        reader.Channels,
                        reader.SampleRate,
                        false);
                }
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = e is IOException ? Result.ConnectionError : Result.DataProcessingError;
                error = e.Message;
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest request) => request.clip;
    }
}

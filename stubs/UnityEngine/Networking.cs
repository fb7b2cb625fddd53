// Stand-in for the Unity engine: UnityWebRequest over real HTTP, with form posts and PNG textures.
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation
    {
        internal readonly Task task;

        internal AsyncOperation(Task task)
        {
            this.task = task;
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly HttpRequestMessage request;

        private UnityWebRequest(HttpMethod method, string uri, HttpContent content = null)
        {
            request = new HttpRequestMessage(method, uri) { Content = content };
        }

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        /// <summary>
        /// True when no answer came.
        /// </summary>
        public bool isNetworkError { get; private set; }

        /// <summary>
        /// True when the answer's status is 400 or above.
        /// </summary>
        public bool isHttpError { get; private set; }

        public string error { get; private set; }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(HttpMethod.Get, uri);
        }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            return new UnityWebRequest(HttpMethod.Post, uri, new FormUrlEncodedContent(formData.fields));
        }

        public static string UnEscapeURL(string s)
        {
            return WebUtility.UrlDecode(s);
        }

        public AsyncOperation SendWebRequest()
        {
            return new AsyncOperation(Task.Run(Send));
        }

        private async Task Send()
        {
            try
            {
                using HttpResponseMessage response = await client.SendAsync(request);
                downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                isHttpError = (int)response.StatusCode >= 400;
                error = isHttpError ? "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase : null;
            }
            catch (HttpRequestException e)
            {
                isNetworkError = true;
                error = e.Message;
            }
        }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }

        public string text => Encoding.UTF8.GetString(data);
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            // A plain GET; Unity's texture request attaches a texture download handler, while here
            // the texture is built later from the raw bytes by GetContent.
            return UnityWebRequest.Get(uri);
        }
    }

    public static class DownloadHandlerTexture
    {
        /// <summary>
        /// The texture received, sized from the header of its PNG.
        /// </summary>
        public static Texture2D GetContent(UnityWebRequest www)
        {
            byte[] png = www.downloadHandler.data;
            // Only the width and height are read, as big-endian integers at bytes 16 and 20 of the
            // PNG header; no pixels are decoded, unlike Unity, which loads the image.
            return new Texture2D(BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
        }
    }
}

// Stand-in for Unity's UnityEngine.Networking, not Unity's code: only the members that the launcher
// scripts call. The GET is real, over HttpClient, and runs while the frame loop goes on.
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Unity's UnityWebRequest.Result also has DataProcessingError; this stub's enum stops at
    /// ProtocolError, so no request here ever ends with that value.
    /// </summary>
    public class UnityWebRequest
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient client = new();
        readonly string url;
        long received, length;
        Task task;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; }
        public bool isDone => task?.IsCompleted == true;
        public float downloadProgress => length > 0 ? (float)received / length : 0;

        /// <summary>
        /// The method argument is ignored in this stub, and SendWebRequest always does a GET;
        /// Unity's UnityWebRequest sends the request with the method it was given.
        /// </summary>
        public UnityWebRequest(string url, string method) => this.url = url;

        public static UnityWebRequest Get(string uri) => new(uri, "GET") { downloadHandler = new DownloadHandler() };

        public AsyncOperation SendWebRequest()
        {
            task = Task.Run(async () =>
            {
                using var stream = downloadHandler.stream;
                try
                {
                    using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    length = response.Content.Headers.ContentLength ?? 0;
                    using var body = await response.Content.ReadAsStreamAsync();
                    var buffer = new byte[65536];
                    for (int n; (n = await body.ReadAsync(buffer)) > 0; received += n) stream.Write(buffer, 0, n);
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                }
                catch (Exception) { result = Result.ConnectionError; }
            });
            return new AsyncOperation { keepWaiting = () => !isDone };
        }
    }

    public class DownloadHandler
    {
        internal Stream stream = new MemoryStream();
        public string text => Encoding.UTF8.GetString(((MemoryStream)stream).ToArray());
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        public DownloadHandlerFile(string path) => stream = File.Create(path);
    }
}

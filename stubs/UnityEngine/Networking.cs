// Unity 網路模組的替身（非 Unity 本身）：以 HttpClient 在背景做真正的 HTTP GET。
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's Result also has DataProcessingError, which this stub lacks and never reports.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient client = new HttpClient();
        private string url;
        private Task task;
        private long received, length;

        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone => task != null && task.IsCompleted;
        public float downloadProgress => length > 0 ? (float)received / length : 0f;

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest { url = url };
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            task = Task.Run(Send);
            return new UnityWebRequestAsyncOperation(this);
        }

        private async Task Send()
        {
            try
            {
                using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                length = response.Content.Headers.ContentLength ?? 0;
                using (Stream body = await response.Content.ReadAsStreamAsync())
                using (Stream target = downloadHandler.Open())
                {
                    byte[] buffer = new byte[81920];
                    for (int n; (n = await body.ReadAsync(buffer)) > 0; received += n)
                    {
                        await target.WriteAsync(buffer, 0, n);
                    }
                }
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                error = response.IsSuccessStatusCode ? null : $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
            }
            catch (HttpRequestException ex)
            {
                result = Result.ConnectionError;
                error = ex.Message;
            }
        }

        /// <summary>
        /// Empty in this stub, unlike Unity, where Dispose releases the request's native resources
        /// and by default its download handler.
        /// </summary>
        public void Dispose() { }
    }

    // 協程 yield 它時，等到請求完成
    public class UnityWebRequestAsyncOperation : CustomYieldInstruction
    {
        private readonly UnityWebRequest request;
        public UnityWebRequestAsyncOperation(UnityWebRequest request) { this.request = request; }
        public override bool keepWaiting => !request.isDone;
    }

    // 預設：內容留在記憶體，供 text 讀取
    public class DownloadHandler
    {
        private MemoryStream memory;
        internal virtual Stream Open() => memory = new MemoryStream();
        public string text => Encoding.UTF8.GetString(memory.ToArray());
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        private readonly string path;
        public DownloadHandlerFile(string path) { this.path = path; }
        internal override Stream Open() => File.Create(path);
    }
}

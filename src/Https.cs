/*
 * Sends the body as UTF-8 JSON in a POST and deserializes the response text into T with
 * Newtonsoft.Json. Any failure is logged and returns default(T).
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine.Networking;

public static class Https
{
    public static async UniTask<T> POST<T>(string url, string body, Action<string> onRequestError = null)
    {
        // The empty form only creates the request; its handlers are replaced below, and
        // disposeUploadHandlerOnDispose lets the using declaration dispose the raw upload handler
        // with the request.
        using var uwr = UnityWebRequest.PostWwwForm(url, string.Empty);

        uwr.disposeUploadHandlerOnDispose = true;
        uwr.downloadHandler = new DownloadHandlerBuffer();
        AppRuntimes.Log("request url:" + url + "  body:" + body + "  ");
        uwr.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
        uwr.SetRequestHeader("Content-Type", "application/json");

        try
        {
            var requestAsyncOperation = await uwr.SendWebRequest();

            // A non-success result passes the request's error text to the callback.
            if (requestAsyncOperation.result != UnityWebRequest.Result.Success)
            {
                var description = $"POST request failed. url:{url} error:{requestAsyncOperation.error} " +
                                  $"responseCode:{requestAsyncOperation.responseCode}";
                UnityEngine.Debug.LogError(description);

                onRequestError?.Invoke(requestAsyncOperation.error);

                return default;
            }

            var value = JsonConvert.DeserializeObject<T>(requestAsyncOperation.downloadHandler.text);
            AppRuntimes.Log("request url:" + url + "  response:" + requestAsyncOperation.downloadHandler.text);

            return value;
        }
        catch (Exception e)
        {
            // Only this exact exception type reaches the callback, with a fixed message;
            // deserialization or other exceptions are only logged.
            if (e.GetType() == typeof (UnityWebRequestException))
            {
                onRequestError?.Invoke("request error!");
            }
            UnityEngine.Debug.LogError(e);
            return default;
        }
    }
}

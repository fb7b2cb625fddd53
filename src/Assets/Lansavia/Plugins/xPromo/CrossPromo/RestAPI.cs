/*
 * Wraps a cross-promotion REST service as Unity coroutines that must be started with
 * StartCoroutine. Each request method builds a URL from the base address, a path constant and the
 * access token, then sends a GET or a form POST through UnityWebRequest. The JSON reply is parsed
 * with JsonUtility into a RestApiResponse of the expected payload type and passed to a callback.
 * The four constructor values are shared by every request: the token always rides in the query
 * string, and the game and player ids go into query or form fields. GetBanner chains into
 * GetImage, so its callback receives both the campaign data and the downloaded banner texture.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Lansavia.Unity.CrossPromo
{
    public class RestAPI
    {
        /// <summary>
        /// Paths are appended to apiUrl with no separator, so apiUrl must end with a slash; for
        /// example "base/" + "banner" gives "base/banner". TOKEN_QUERY_PARAM opens the query
        /// string, so any later parameters are joined with "&amp;".
        /// </summary>
        public static readonly string BANNER_PATH = "banner";
        public static readonly string RECORD_PATH = "promotion";
        public static readonly string GET_CAMPAIGN_INFO_PATH = "campaign-info";
        public static readonly string STORE_CAMPAIGN_INFO_PATH = "campaign-info/create";
        /// <summary>
        /// With the trailing slash, the built URL takes the form "base/task/confirm/?token=...".
        /// </summary>
        public static readonly string TASK_CONFIRM_PATH = "task/confirm/";
        public static readonly string TASK_ACHIEVE_PATH = "task/achieve/";
        public static readonly string TOKEN_QUERY_PARAM = "?token=";

        /// <summary>
        /// Set once by the constructor and read by every request; nothing here checks them for null
        /// or empty values.
        /// </summary>
        private string apiUrl;
        private string token;
        private string gameId;
        private string playerId;

        public RestAPI(string apiUrl, string token, string gameId, string playerId)
        {
            this.apiUrl = apiUrl;
            this.token = token;
            this.gameId = gameId;
            this.playerId = playerId;
        }

        /// <summary>
        /// Posts a promotion record for the given campaign and click token and parses the reply as
        /// a RestApiResponse of Tasks; the callback is optional.
        /// </summary>
        public IEnumerator Record(string campaignId, string clickToken, Action<RestApiResponse<Tasks>> callback)
        {
            string url = apiUrl + RECORD_PATH + TOKEN_QUERY_PARAM + token;

            // The log line leaves out the query string, so the token is not written to the log.
            Debug.Log("CrossPromo Record: " + apiUrl + RECORD_PATH);

            WWWForm form = new WWWForm();
            form.AddField("login_game_id", this.gameId);
            form.AddField("player_id", this.playerId);
            form.AddField("campaign_id", campaignId);
            form.AddField("click_token", clickToken);

            var www = UnityWebRequest.Post(url, form);
            yield return www.SendWebRequest();
            // Only transport failures stop here. Any HTTP reply, whatever its status code, goes on
            // to JSON parsing, and the caller reads the outcome from response.status.
            if (www.isNetworkError)
            {
                Debug.Log(www.error);
            }
            else
            {
                RestApiResponse<Tasks> response = JsonUtility.FromJson<RestApiResponse<Tasks>>(www.downloadHandler.text);

                Debug.Log("CrossPromo Record Response status: " + response.status);

                if (callback != null)
                {
                    callback(response);
                }
            }
        }

        /// <summary>
        /// Confirms a task by key for this game and player; the reply payload is parsed as a plain
        /// string.
        /// </summary>
        public IEnumerator ConfirmTask(string taskKey, Action<RestApiResponse<string>> callback)
        {
            string url = apiUrl + TASK_CONFIRM_PATH + TOKEN_QUERY_PARAM + token;

            Debug.Log("CrossPromo ConfirmTask: " + apiUrl + TASK_CONFIRM_PATH);

            WWWForm form = new WWWForm();
            form.AddField("login_game_id", this.gameId);
            form.AddField("player_id", playerId);
            form.AddField("key", taskKey);

            var www = UnityWebRequest.Post(url, form);
            yield return www.SendWebRequest();
            if (www.isNetworkError)
            {
                Debug.Log(www.error);
            }
            else
            {
                RestApiResponse<string> response = JsonUtility.FromJson<RestApiResponse<string>>(www.downloadHandler.text);

                Debug.Log("CrossPromo TaskConfirm Response status: " + response.status);

                if(callback != null)
                {
                    callback(response);
                }
            }
        }

        /// <summary>
        /// Fetches the banner campaign with a GET request. The image is loaded only when the parsed
        /// status is 200, and the callback runs only after that image succeeds; on any other status
        /// it is never called.
        /// </summary>
        public IEnumerator GetBanner(Action<RestApiResponse<CampaignInfo>, Texture2D> callback)
        {
            string url = apiUrl + BANNER_PATH + TOKEN_QUERY_PARAM + token + "&playerId=" + playerId + "&gameId=" + gameId;

            Debug.Log("CrossPromo GetBanner: " + apiUrl + BANNER_PATH);

            var www = UnityWebRequest.Get(url);
            yield return www.SendWebRequest();
            if (www.isNetworkError)
            {
                Debug.Log(www.error);
            }
            else
            {
                var response = JsonUtility.FromJson<RestApiResponse<CampaignInfo>>(www.downloadHandler.text);

                Debug.Log("CrossPromo GetBanner Response status: " + response.status + "\nText: " + www.downloadHandler.text);

                if (response.status == 200)
                {
                    // Yielding the nested IEnumerator runs GetImage inside this coroutine, so
                    // GetBanner finishes only after the image request does.
                    yield return GetImage(response.data.banner_url, (Texture2D texture) =>
                    {
                        callback(response, texture);
                    });
                }
            }
        }

        /// <summary>
        /// Downloads a texture from the given URL. Unlike the JSON calls, HTTP error codes also
        /// count as failure here; yield break then ends the coroutine without calling the callback.
        /// </summary>
        public IEnumerator GetImage(string banner_url, Action<Texture2D> callback) {
            UnityWebRequest imageRequest = UnityWebRequestTexture.GetTexture(banner_url);
            yield return imageRequest.SendWebRequest();
            if (imageRequest.isNetworkError || imageRequest.isHttpError)
            {
                Debug.Log(imageRequest.error);
                yield break;
            }

            callback(DownloadHandlerTexture.GetContent(imageRequest));
        }

        /// <summary>
        /// Marks a task as achieved by key and parses the reply as a RestApiResponse of a single
        /// Task; the callback is optional.
        /// </summary>
        public IEnumerator AchieveTask(string taskKey, Action<RestApiResponse<Task>> callback)
        {
            string url = apiUrl + TASK_ACHIEVE_PATH + TOKEN_QUERY_PARAM + token;

            WWWForm form = new WWWForm();
            form.AddField("login_game_id", this.gameId);
            form.AddField("player_id", playerId);
            form.AddField("key", taskKey);

            var www = UnityWebRequest.Post(url, form);
            yield return www.SendWebRequest();
            if (www.isNetworkError)
            {
                Debug.Log(www.error);
            }
            else
            {
                RestApiResponse<Task> response = JsonUtility.FromJson<RestApiResponse<Task>>(www.downloadHandler.text);

                Debug.Log("CrossPromo TaskAchieve Response status: " + response.status);

                if (callback != null)
                {
                    callback(response);
                }
            }
        }

        /// <summary>
        /// The callback runs for every parsed reply, whatever its status, so the caller has to
        /// check response.status itself.
        /// </summary>
        public IEnumerator GetCampaignInfo(Action<RestApiResponse<CampaignInfo>> callback)
        {
            string url = apiUrl + GET_CAMPAIGN_INFO_PATH + TOKEN_QUERY_PARAM + token + "&playerId=" + playerId + "&gameId=" + gameId;

            Debug.Log("CrossPromo GetCampaignInfo: " + apiUrl + GET_CAMPAIGN_INFO_PATH);

            var www = UnityWebRequest.Get(url);
            yield return www.SendWebRequest();
            if (www.isNetworkError)
            {
                Debug.Log(www.error);
            }
            else
            {
                var response = JsonUtility.FromJson<RestApiResponse<CampaignInfo>>(www.downloadHandler.text);

                Debug.Log("CrossPromo GetCampaignInfo Response status: " + response.status + "\nText: " + www.downloadHandler.text);

                callback(response);
            }
        }

        /// <summary>
        /// Posts the fields of a CampaignInfo to the create endpoint. The callback defaults to null
        /// and runs only when the status is 200.
        /// </summary>
        public IEnumerator StoreCampaignInfo(CampaignInfo campaignInfo, Action<RestApiResponse<CampaignInfo>> callback = null)
        {
            string url = apiUrl + STORE_CAMPAIGN_INFO_PATH + TOKEN_QUERY_PARAM + token;

            Debug.Log("CrossPromo StoreCampaignInfo: " + apiUrl + STORE_CAMPAIGN_INFO_PATH);

            WWWForm form = new WWWForm();
            // Appending "" turns the numeric ids into strings for AddField. Note that game_id
            // comes from the campaign's destination_game_id, not from the constructor's gameId.
            form.AddField("game_id", campaignInfo.destination_game_id + "");
            form.AddField("player_id", playerId);
            form.AddField("campaign_id", campaignInfo.campaign_id + "");
            form.AddField("token", campaignInfo.token);

            form.AddField("source_game_url", campaignInfo.source_game_url);
            form.AddField("source_mobile_url", campaignInfo.source_mobile_url);
            form.AddField("source_mobile_bundle", campaignInfo.source_mobile_bundle);
            
            var www = UnityWebRequest.Post(url, form);
            yield return www.SendWebRequest();
            if (www.isNetworkError)
            {
                Debug.Log(www.error);
            }
            else
            {
                RestApiResponse<CampaignInfo> response = JsonUtility.FromJson<RestApiResponse<CampaignInfo>>(www.downloadHandler.text);

                Debug.Log("CrossPromo StoreCampaignInfo Response status: " + response.status + "\nText: " + www.downloadHandler.text);

                // Replies with any status other than 200 are logged above but otherwise dropped.
                if (response.status == 200 && callback != null)
                {
                    callback(response);
                }
            }
        }
    }
}

/*
 * Declares the serializable shapes of the cross-promo REST data: campaign info, tasks with
 * rewards, and reminders, each wrapped in a generic status/code/message/data envelope. It also
 * reads query parameters from the URL the app was loaded from. GetPlayerIdFromURL uses that parser
 * to pick out one key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Lansavia.Unity.CrossPromo
{
    [Serializable]
    public class CampaignInfo
    {
        public int campaign_id;
        public string token;        
        public string banner_url;
        public string campaign_name;

        public int destination_game_id;

        public string target;

        public string game_url;
        public string mobile_url;
        public string mobile_bundle;

        public string source_game_url;
        public string source_mobile_url;
        public string source_mobile_bundle;
    }    

    /// <summary>
    /// CrossPromo treats status 200 as a successful request and code 1 as a launchable banner
    /// campaign.
    /// </summary>
    [Serializable]
    public class RestApiResponse<T>
    {
        public int status;
        public int code;              // response code
        public string message;        // response message
        public T data;          // requested data
    }

    [Serializable]
    public class Tasks
    {
        public Task[] tasks;
        public Remind[] remind;
    }

    [Serializable]
    public class Task
    {
        public int campaign_id;
        public string task_key;
        public int status;
        public int reward_received;
        public string date;
        public string banner_url;
        public int task_id;
        public int migration_task;
        public Reward[] rewards;
    }

    [Serializable]
    public class Reward
    {
        public int id;
        public int game_id;
        public int task_id;
        public string name;
        public int reward_id;
        public int amount;
        public string type; // "currency", "vipPoint", "item"
    }

    [Serializable]
    public class Remind
    {
        /// <summary>
        /// The end_date value is read with DateTime.Parse, marked as UTC, and then shown in local
        /// time.
        /// </summary>
        public string name;
        public string end_date;
    }

    public static class URLHelper
    {
        public static Dictionary<string, string> GetURLParametes()
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            string absoluteUri = Application.absoluteURL;

            string queryString = string.Empty;

            // Only the text after the first '?' is kept. For example, "a?x=1?y=2" yields "x=1".
            int pos = absoluteUri.IndexOf("?");
            if (pos != -1)
            {
                queryString = absoluteUri.Split('?')[1];
            }

            string[] pairs = queryString.Split(new char[]
              {
                '?',
                '&'
              }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < pairs.Length; ++index)
            {
                // With several '=' only the first value part is kept, so "k=a=b" gives k→"a". A
                // bare key maps to an empty string, and a repeated key makes Add throw.
                string[] pair = pairs[index].Split('=');
                if (pair.Length >= 2)
                    parameters.Add(UnityWebRequest.UnEscapeURL(pair[0]), UnityWebRequest.UnEscapeURL(pair[1]));
                else if (pair.Length == 1)
                    parameters.Add(UnityWebRequest.UnEscapeURL(pair[0]), string.Empty);
            }
            return parameters;
        }

        public static string GetPlayerIdFromURL()
        {
            string ownerId = string.Empty;
            // If "owner" is absent, TryGetValue sets ownerId to null, so null is returned.
            GetURLParametes().TryGetValue("owner", out ownerId);
            return ownerId;
        }
    }
}

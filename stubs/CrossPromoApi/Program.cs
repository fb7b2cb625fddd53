// Stand-in for the CrossPromo API server, which cannot be had here: an in-memory store that answers the
// requests of RestAPI.cs for the campaigns in campaigns.json, over HTTP on 127.0.0.1 at the port it is given.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Web;

namespace CrossPromoApi
{
    public class ApiServer
    {
        private static readonly JsonSerializerOptions json = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// campaigns.json: the API token and the campaigns.
        /// </summary>
        private readonly Config config = JsonSerializer.Deserialize<Config>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "campaigns.json")), json);

        /// <summary>
        /// The click stored for a player and the promoted game: its campaign and click token.
        /// </summary>
        private readonly Dictionary<(string player, int game), (Campaign campaign, string token)> clicks = new Dictionary<(string, int), (Campaign, string)>();
        /// <summary>
        /// The campaign that brought a player to a game.
        /// </summary>
        private readonly Dictionary<(string player, int game), Campaign> brought = new Dictionary<(string, int), Campaign>();
        /// <summary>
        /// The tasks a player achieved, with their reward_received.
        /// </summary>
        private readonly Dictionary<(string player, int campaign, string key), int> achieved = new Dictionary<(string, int, string), int>();
        private string url;

        public static void Main(string[] args)
        {
            Console.WriteLine("CrossPromo API stand-in serving " + new ApiServer().Start(int.Parse(args[0])));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Serves on 127.0.0.1 at that port, in the background; returns the API url.
        /// </summary>
        public string Start(int port)
        {
            url = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Serve(listener.GetContext());
                }
            }) { IsBackground = true }.Start();
            return url;
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.Trim('/');
            byte[] body;
            if (path == "banner.png")
            {
                context.Response.ContentType = "image/png";
                body = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "banner.png"));
            }
            else
            {
                NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                (int status, object data) = Answer(path, request.QueryString, form);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                string message = status == 200 ? "OK" : status == 401 ? "Invalid token" : "Not found";
                body = JsonSerializer.SerializeToUtf8Bytes(new { status, code = status == 200 ? 1 : 0, message, data });
            }
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }

        private (int status, object data) Answer(string path, NameValueCollection query, NameValueCollection form)
        {
            if (query["token"] != config.token)
            {
                return (401, null);
            }
            string player = form["player_id"] ?? query["playerId"];
            int game = Number(form["login_game_id"] ?? form["game_id"] ?? query["gameId"]);
            string key = form["key"];
            Campaign campaign;
            switch (path)
            {
                case "banner":
                    campaign = config.campaigns.FirstOrDefault(c => c.source.id == game);
                    return campaign == null ? (404, null) : (200, Info(campaign, campaign.click_token, url + "banner.png"));
                case "campaign-info/create":
                    campaign = config.campaigns.FirstOrDefault(c => c.id == Number(form["campaign_id"]) && c.destination.id == game);
                    if (campaign == null)
                    {
                        return (404, null);
                    }
                    clicks[(player, game)] = (campaign, form["token"]);
                    return (200, Info(campaign, form["token"], null));
                case "campaign-info":
                    return clicks.TryGetValue((player, game), out var click) ? (200, Info(click.campaign, click.token, null)) : (404, null);
                case "promotion":
                    campaign = config.campaigns.FirstOrDefault(c => c.id == Number(form["campaign_id"]) && c.click_token == form["click_token"] && c.destination.id == game);
                    if (campaign != null)
                    {
                        brought[(player, game)] = campaign;
                    }
                    return (200, new
                    {
                        tasks = config.campaigns.Where(c => c.source.id == game)
                            .SelectMany(c => c.tasks.Where(t => achieved.ContainsKey((player, c.id, t.key))).Select(t => TaskData(player, c, t))).ToArray(),
                        remind = config.campaigns.Where(c => c.destination.id == game && brought.GetValueOrDefault((player, game)) == c)
                            .SelectMany(c => c.tasks.Where(t => !achieved.ContainsKey((player, c.id, t.key))).Select(t => new { t.name, t.end_date })).ToArray()
                    });
                case "task/achieve":
                    TaskInfo task = brought.TryGetValue((player, game), out campaign) ? campaign.tasks.FirstOrDefault(t => t.key == key) : null;
                    if (task == null)
                    {
                        return (404, null);
                    }
                    achieved.TryAdd((player, campaign.id, key), 0);
                    return (200, TaskData(player, campaign, task));
                case "task/confirm":
                    campaign = config.campaigns.FirstOrDefault(c => c.source.id == game && achieved.ContainsKey((player, c.id, key)));
                    if (campaign == null)
                    {
                        return (404, null);
                    }
                    achieved[(player, campaign.id, key)] = 1;
                    return (200, null);
            }
            return (404, null);
        }

        private static int Number(string value)
        {
            return int.TryParse(value, out int number) ? number : 0;
        }

        private static object Info(Campaign campaign, string token, string bannerUrl)
        {
            return new
            {
                campaign_id = campaign.id,
                token,
                banner_url = bannerUrl,
                campaign_name = campaign.name,
                destination_game_id = campaign.destination.id,
                campaign.target,
                campaign.destination.game_url,
                campaign.destination.mobile_url,
                campaign.destination.mobile_bundle,
                source_game_url = campaign.source.game_url,
                source_mobile_url = campaign.source.mobile_url,
                source_mobile_bundle = campaign.source.mobile_bundle
            };
        }

        private object TaskData(string player, Campaign campaign, TaskInfo task)
        {
            return new
            {
                campaign_id = campaign.id,
                task_key = task.key,
                status = 1,
                reward_received = achieved[(player, campaign.id, task.key)],
                banner_url = task.banner ? url + "banner.png" : null
            };
        }

        public class Config
        {
            public string token;
            public Campaign[] campaigns;
        }

        public class Campaign
        {
            public int id;
            public string name;
            public string click_token;
            public string target;
            public Game source;
            public Game destination;
            public TaskInfo[] tasks;
        }

        public class Game
        {
            public int id;
            public string game_url;
            public string mobile_url;
            public string mobile_bundle;
        }

        public class TaskInfo
        {
            public string key;
            public string name;
            public string end_date;
            public bool banner;
        }
    }
}

using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Lansavia.Unity.CrossPromo
{
    /// <summary>
    /// Drives the cross-promotion flow: records the player, confirms finished tasks, shows
    /// reminders and banners, and launches the promoted or original game. All API calls run as
    /// coroutines on this component, so it must stay active while they are pending.
    /// </summary>
    public class CrossPromo : MonoBehaviour
    {
        /// <summary>
        /// The CrossPromo API url.
        /// </summary>
        public string APIUrl;
        /// <summary>
        /// The CrossPromo API token.
        /// </summary>
        public string APIToken;
        /// <summary>
        /// Game identifier.
        /// </summary>
        public string gameID;
        /// <summary>
        /// If true it will call <see cref="Initialize"/> on Unity Awake().
        /// </summary>
        public bool initializeOnStartup;
        /// <summary>
        /// Padding for the banner content.
        /// </summary>
        public float bannerPadding;
        /// <summary>
        /// The overlay for the game objects.
        /// According to the banner dimensions it will cover the banner and maybe the task archieved / reminder box.
        /// </summary>
        public CanvasGroup glassPane;
        /// <summary>
        /// Banner UI.
        /// </summary>
        public CanvasGroup banner;
        /// <summary>
        /// Banner close button UI.
        /// </summary>
        public Button bannerClose;
        /// <summary>
        /// Task archived box UI.
        /// </summary>
        public CanvasGroup archieveTask;
        /// <summary>
        /// Task archived return button UI.
        /// </summary>
        public Button archieveTaskReturn;
        /// <summary>
        /// Task archived box close button UI.
        /// </summary>
        public Button archieveTaskClose;
        /// <summary>
        /// Task archived banner UI.
        /// </summary>
        public CanvasGroup archieveTaskBanner;
        /// <summary>
        /// Task archived banner close button UI.
        /// </summary>
        public Button archieveTaskBannerClose;
        /// <summary>
        /// Mission reminder box UI.
        /// </summary>
        public CanvasGroup missionReminder;
        /// <summary>
        /// Mission reminder box content UI.
        /// </summary>
        public Text missionReminderText;
        /// <summary>
        /// Mission reminder close box UI.
        /// </summary>
        public Button missionReminderClose;

        /// <summary>
        /// Player identifier.
        /// </summary>
        private string playerId;
        /// <summary>
        /// RestAPI class instance.
        /// </summary>
        private RestAPI restAPI;
        /// <summary>
        /// Campaign information to be used in the redirect action.
        /// </summary>
        private CampaignInfo campaignInfo;
        /// <summary>
        /// Campaign information of the game that brought the player, to launch it again.
        /// </summary>
        private CampaignInfo originalGameInfo;
        /// <summary>
        /// Set to true once <see cref="Initialize"/> has succeeded.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// If false, clicking the banner will not start the game.
        /// </summary>
        private bool shouldLaunchGame;
        /// <summary>
        /// False by default.
        /// Set to true when the task archieved box is clicked / the original game started by the archieved task box.
        /// </summary>
        private bool taskArchievedBoxClicked;
        /// <summary>
        /// False by default. 
        /// Set to true when the task archieved banner is clicked / the original game started by the archieved task banner.
        /// </summary>
        private bool taskArchievedBannerClicked;

        /// <summary>
        /// Invoked after a task confirmation request has finished.
        /// </summary>
        public static UnityAction TaskConfirmed = delegate { };
        /// <summary>
        /// Default value is false.
        /// Set to true while a task confirmation request is pending.
        /// </summary>
        public static bool ConfirmingTask = false;

        /// <summary>
        /// Defines the number of time it wil try to reinitialize the CrossPromo plugin.
        /// </summary>
        private int initializeTryCounter = 5;

        /// <summary>
        /// Reports a task as achieved. Does nothing until Initialize has succeeded, since restAPI
        /// is only created there. A non-200 status is dropped without any message.
        /// </summary>
        public void AchieveTask(string taskKey)
        {
            if (!initialized)
            {
                return;
            }

            StartCoroutine(restAPI.AchieveTask(taskKey, (RestApiResponse<Task> response) =>
            {
                if (response.status != 200)
                {
                    return;
                }

                // A task with its own banner image shows that banner behind the glass pane.
                // Otherwise the plain box appears and closes itself after 15 seconds.
                if (response.data.banner_url != null)
                {
                    // Re-arms the click guard so this new banner can launch the original game
                    // once.
                    taskArchievedBannerClicked = false;

                    StartCoroutine(restAPI.GetImage(response.data.banner_url, (Texture2D texture) => {
                        var raw = archieveTaskBanner.GetComponent<RawImage>();
                        raw.texture = texture;

                        // The texture must be assigned before sizing, because SizeToParent reads
                        // its width and height for the aspect ratio.
                        raw.SizeToParent(bannerPadding);

                        glassPane.gameObject.SetActive(true);
                        StartCoroutine(FadeIn(archieveTaskBanner));
                    }));
                }
                else
                {
                    taskArchievedBoxClicked = false;

                    StartCoroutine(FadeIn(archieveTask));
                    Invoke("CloseTaskArchievedBox", 15);
                }
            }));
        }

        /// <summary>
        /// Listeners are added once here. Initialize can run several times on retry, so adding them
        /// there would stack duplicates.
        /// </summary>
        private void Awake()
        {
            glassPane.GetComponent<Button>().onClick.AddListener(OnGlassPaneClicked);

            bannerClose.GetComponent<Button>().onClick.AddListener(CloseBanner);

            archieveTaskReturn.GetComponent<Button>().onClick.AddListener(OnTaskArchievedBoxClick);
            archieveTaskClose.GetComponent<Button>().onClick.AddListener(CloseTaskArchievedBox);
            archieveTaskBannerClose.GetComponent<Button>().onClick.AddListener(CloseTaskArchievedBanner);

            missionReminderClose.GetComponent<Button>().onClick.AddListener(CloseReminderBox);

            // The banners react to PointerDown through an EventTrigger rather than a Button click.
            // Each banner needs an EventTrigger component, otherwise GetComponent returns null and
            // this line throws.
            EventTrigger.Entry bannerClick = new EventTrigger.Entry();
            bannerClick.eventID = EventTriggerType.PointerDown;
            bannerClick.callback = new EventTrigger.TriggerEvent();
            bannerClick.callback.AddListener(OnBannerClick);
            banner.GetComponent<EventTrigger>().triggers.Add(bannerClick);

            EventTrigger.Entry archieveTaskBannerClick = new EventTrigger.Entry();
            archieveTaskBannerClick.eventID = EventTriggerType.PointerDown;
            archieveTaskBannerClick.callback = new EventTrigger.TriggerEvent();
            archieveTaskBannerClick.callback.AddListener(OnTaskArchievedBannerClick);
            archieveTaskBanner.GetComponent<EventTrigger>().triggers.Add(archieveTaskBannerClick);

            if (initializeOnStartup)
            {
                Initialize();
            }
        }

        public void Initialize()
        {
            Debug.Log("*********** XPROMO INIT 2");

            // Any failure, including a missing player id, is retried after one second. With
            // initializeTryCounter at 5 that gives at most six attempts: the first plus five
            // retries.
            try
            {
                playerId = SdkPlugin.loginInfo.userId;

                if (playerId == null)
                {
                    Debug.Log("*********** XPROMO INIT 5");
                    throw new NullReferenceException("playerId is null");
                }

                Debug.Log("*********** XPROMO INIT 6");

                restAPI = new RestAPI(APIUrl, APIToken, gameID, playerId);

                Debug.Log("*********** XPROMO INIT 7");

                MakeRequests();

                // Set as soon as the requests are started, not when they answer. Their responses
                // arrive later through the coroutines.
                initialized = true;
            }
            catch(Exception e)
            {
                Debug.Log("CrossPromo: " + e.Message);

                // Try again in 1 sec
                if (initializeTryCounter-- > 0)
                {
                    Invoke("Initialize", 1);
                }
            }
        }

        /// <summary>
        /// Runs after the chain of campaign info, then record. Tasks with status 1 whose reward is
        /// not yet received are confirmed. Every reminder is shown. The banner modal is always
        /// requested at the end, even when the record status is not 200.
        /// </summary>
        private void MakeRequests()
        {
            Record((RestApiResponse<Tasks> response) => {
                if (response.status == 200)
                {
                    if (response.data != null && response.data.tasks != null && response.data.tasks.Length > 0)
                    {
                        foreach (Task task in response.data.tasks)
                        {
                            if (task.status == 1 && task.reward_received == 0)
                            {
                                ConfirmTask(task.task_key);
                            }
                        }
                    }
                }
                else
                {                
                    Debug.Log("CrossPromo Record Status: " + response.status + ", " + response.message);
                }

                // Reminders are read whatever the status, as long as data came back. Each
                // ShowReminder overwrites the same text, so only the last mission stays visible.
                if (response.data != null && response.data.remind != null && response.data.remind.Length > 0)
                {
                    foreach (Remind mission in response.data.remind)
                    {
                        ShowReminder(mission);
                    }                
                }

                ShowBannerModal();
            });
        }

        /// <summary>
        /// Starts from the current alpha and adds about one unit per second. A group starting at 0
        /// takes about one second; a partly visible one takes less.
        /// </summary>
        private IEnumerator FadeIn(CanvasGroup canvasGroup)
        {
            canvasGroup.gameObject.SetActive(true);

            float time = 1f;
            while (canvasGroup.alpha < 1)
            {
                canvasGroup.alpha += Time.deltaTime / time;
                yield return null;
            }
        }

        /// <summary>
        /// Fades out over about half a second, then deactivates the object and sets alpha to
        /// exactly 0 so the next FadeIn starts from zero.
        /// </summary>
        private IEnumerator FadeOut(CanvasGroup canvasGroup)
        {
            float time = 0.5f;
            while (canvasGroup.alpha > 0)
            {
                canvasGroup.alpha -= Time.deltaTime / time;
                yield return null;
            }
            canvasGroup.gameObject.SetActive(false);
            canvasGroup.alpha = 0;
        }

        /// <summary>
        /// Initial request to CrossPromo API to record the player.
        /// </summary>
        /// <param name="callback">Method called after the api request with the Tasks response as a parameter</param>
        private void Record(Action<RestApiResponse<Tasks>> callback = null)
        {
            Debug.Log("*********** XPROMO RECORD");

            StartCoroutine(restAPI.GetCampaignInfo((RestApiResponse<CampaignInfo> response) => {

                Debug.Log("*********** XPROMO RECORD END");

                // Both fields take the same response, which may be null. ShowBannerModal can later
                // replace campaignInfo, while originalGameInfo keeps the game that brought the
                // player for LaunchOriginalGame.
                campaignInfo = response.data;
                originalGameInfo = response.data;

                Debug.Log("*********** XPROMO RECORD SAVE");

                SaveRecord(callback);
            }));
        }

        /// <summary>
        /// Request to CrossPromo API to save campaign and record the player.
        /// </summary>
        /// <param name="callback">Method called after the api request with the Tasks response as a parameter</param>
        private void SaveRecord(Action<RestApiResponse<Tasks>> callback = null)
        {
            Debug.Log("*********** XPROMO RECORD 2");

            string campaignId = string.Empty;
            string clickToken = string.Empty;

            // A campaign id of 0 or a missing token means there is no referring campaign. The
            // record request is then sent with empty strings.
            if (campaignInfo != null && campaignInfo.campaign_id != 0 && campaignInfo.token != null)
            {
                Debug.Log("CrossPromo Campaign info found (Record):" + campaignInfo.campaign_name);

                campaignId = campaignInfo.campaign_id.ToString();
                clickToken = campaignInfo.token;
            }
            else
            {
                Debug.Log("*********** XPROMO INFO NOT FOUND");
            }

            Debug.Log("*********** XPROMO RECORD 3");

            StartCoroutine(restAPI.Record(campaignId, clickToken, (RestApiResponse<Tasks> response) => {

                Debug.Log("*********** XPROMO RECORD 4");

                if (callback != null)
                {
                    Debug.Log("*********** XPROMO RECORD 5");

                    callback(response);
                }
            }));
        }

        #region Task Archieved

        private void CloseTaskArchievedBox()
        {           
            StartCoroutine(FadeOut(archieveTask));
        }

        /// <summary>
        /// The flag makes the return button launch the original game at most once per shown box.
        /// AchieveTask clears it again.
        /// </summary>
        private void OnTaskArchievedBoxClick()
        {
            if (taskArchievedBoxClicked)
            {
                return;
            }

            taskArchievedBoxClicked = true;

            CloseTaskArchievedBox();

            LaunchOriginalGame();
        }

        /// <summary>
        /// Same once-only guard for the task banner. Because this is a PointerDown handler, it also
        /// stops repeated presses from launching several times.
        /// </summary>
        private void OnTaskArchievedBannerClick(BaseEventData eventData)
        {
            if (taskArchievedBannerClicked)
            {
                return;
            }

            taskArchievedBannerClicked = true;

            CloseTaskArchievedBanner();

            LaunchOriginalGame();
        }

        /// <summary>
        /// Uses the source_* fields, that is the game the campaign came from, not the promoted
        /// game.
        /// </summary>
        private void LaunchOriginalGame()
        {
            if (originalGameInfo == null)
            {
                return;
            }

            Debug.Log("CrossPromo Launching original game!");

            LaunchHelper.LaunchGame(originalGameInfo.source_mobile_bundle, originalGameInfo.source_mobile_url, originalGameInfo.source_game_url, originalGameInfo.target);
        }

        /// <summary>
        /// Hides at once with no fade, and resets alpha so a later FadeIn starts from 0.
        /// </summary>
        private void CloseTaskArchievedBanner()
        {
            glassPane.gameObject.SetActive(false);
            archieveTaskBanner.gameObject.SetActive(false);
            archieveTaskBanner.alpha = 0;
        }

        #endregion Task Archieved

        /// <summary>
        /// ConfirmingTask is one static flag shared by all confirmations. With several in flight it
        /// turns false when the first one answers. TaskConfirmed fires whatever the response.
        /// </summary>
        private void ConfirmTask(string taskKey)
        {
            ConfirmingTask = true;

            StartCoroutine(restAPI.ConfirmTask(taskKey, (RestApiResponse<string> _) => {
                ConfirmingTask = false;

                TaskConfirmed();
            }));
        }

        #region Reminder Box

        private void ShowReminder(Remind mission)
        {        
            // end_date is taken as UTC and shown in local time. DateTime.Parse throws
            // FormatException on an unparseable date, which ends the reminder loop in
            // MakeRequests.
            DateTime endutc = DateTime.Parse(mission.end_date);
            endutc = DateTime.SpecifyKind(endutc, DateTimeKind.Utc);
            DateTime end = endutc.ToLocalTime();        
            
            missionReminderText.text = "Complete until <b>" + end + "</b> the mission: <b>" + mission.name + "</b> to win the cross promo reward!";

            StartCoroutine(FadeIn(missionReminder));
            Invoke("CloseReminderBox", 15);
        }

        private void CloseReminderBox()
        {        
            StartCoroutine(FadeOut(missionReminder));
        }

        #endregion Reminder Box

        /// <summary>
        /// Requests campaign info and banner, display the banner modal.
        /// </summary>
        private void ShowBannerModal(Action<RestApiResponse<CampaignInfo>> callback = null)
        {
            // Only code 1 makes the banner launch a game. Otherwise the banner is still shown, but
            // clicking it only closes it.
            StartCoroutine(restAPI.GetBanner((RestApiResponse<CampaignInfo> response, Texture2D texture) => {
                
                if (response.code == 1)
                {
                    shouldLaunchGame = true;
                    campaignInfo = response.data;
                }
                else
                {
                    shouldLaunchGame = false;
                }

                var raw = banner.GetComponent<RawImage>();
                raw.texture = texture;

                raw.SizeToParent(bannerPadding);

                glassPane.gameObject.SetActive(true);
                StartCoroutine(FadeIn(banner));
            }));
        }

        private void CloseBanner()
        {
            glassPane.gameObject.SetActive(false);
            banner.gameObject.SetActive(false);
            banner.alpha = 0;
        }

        /// <summary>
        /// The banner is closed first, so it cannot be pressed again while the store request is
        /// pending. The launch happens in the callback whatever the store response, and
        /// campaignInfo is cleared afterwards.
        /// </summary>
        private void OnBannerClick(BaseEventData eventData)
        {        
            CloseBanner();

            if (!shouldLaunchGame)
            {
                return;
            }

            // Store started campaign info
            StartCoroutine(restAPI.StoreCampaignInfo(campaignInfo, (RestApiResponse<CampaignInfo> response) =>
            {
                Debug.Log("CrossPromo Launching game!");

                LaunchHelper.LaunchGame(campaignInfo.mobile_bundle, campaignInfo.mobile_url, campaignInfo.game_url, campaignInfo.target);

                campaignInfo = null;
            }));
        }

        /// <summary>
        /// Clicking the overlay dismisses both banners. The task box and the reminder box are left
        /// as they are.
        /// </summary>
        private void OnGlassPaneClicked()
        {
            CloseBanner();
            CloseTaskArchievedBanner();
        }
    }

    [Serializable]
    public class Campaign
    {
        public string gameID;
        public string playerId;

        public CampaignInfo info;
    }
}

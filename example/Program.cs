// The host's part, as Unity, the plugin's prefab and the game would do it: builds the scene, logs the
// player in, runs frames and clicks, and prints what is on screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Lansavia.Unity.CrossPromo.Example
{
    public static class Program
    {
        /// <summary>
        /// dotnet run --project example -- APIUrl APIToken gameID pageURL [installed bundle ...]
        /// </summary>
        public static void Main(string[] args)
        {
            CrossPromo promo = Scene(args[0], args[1], args[2], args[3], args.Skip(4));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Run(promo, line);
            }
        }

        /// <summary>
        /// Logs the player of the page in, builds the scene and starts the component.
        /// </summary>
        public static CrossPromo Scene(string apiUrl, string apiToken, string gameId, string pageUrl, IEnumerable<string> installedBundles)
        {
            Application.absoluteURL = pageUrl;
            SdkPlugin.loginInfo = new SdkPlugin.LoginInfo { userId = URLHelper.GetPlayerIdFromURL() };
            AndroidJavaObject.installedPackages = new HashSet<string>(installedBundles);
            CrossPromo.TaskConfirmed = () => Console.WriteLine("TaskConfirmed");

            var canvas = new GameObject("canvas");
            // The canvas stays inactive while it is built, so adding CrossPromo does not run its
            // Awake before the fields below are set; SetActive(true) then wakes it with everything
            // in place.
            canvas.SetActive(false);
            // Every object made by Add copies its parent's size, so each one starts at this
            // 1280x720.
            canvas.transform.sizeDelta = new Vector2(1280, 720);
            CrossPromo promo = canvas.AddComponent<CrossPromo>();
            promo.APIUrl = apiUrl;
            promo.APIToken = apiToken;
            promo.gameID = gameId;
            promo.bannerPadding = 0.1f;
            promo.initializeOnStartup = true;
            // The extra component types give click something to act on: a Button is invoked, and
            // an EventTrigger gets a pointer down.
            promo.glassPane = Add<CanvasGroup>("glassPane", promo, typeof(Button));
            promo.banner = Add<CanvasGroup>("banner", promo, typeof(RawImage), typeof(EventTrigger));
            promo.bannerClose = Add<Button>("bannerClose", promo.banner);
            promo.archieveTask = Add<CanvasGroup>("archieveTask", promo);
            promo.archieveTaskReturn = Add<Button>("archieveTaskReturn", promo.archieveTask);
            promo.archieveTaskClose = Add<Button>("archieveTaskClose", promo.archieveTask);
            promo.archieveTaskBanner = Add<CanvasGroup>("archieveTaskBanner", promo, typeof(RawImage), typeof(EventTrigger));
            promo.archieveTaskBannerClose = Add<Button>("archieveTaskBannerClose", promo.archieveTaskBanner);
            promo.missionReminder = Add<CanvasGroup>("missionReminder", promo);
            promo.missionReminderText = Add<Text>("missionReminderText", promo.missionReminder);
            promo.missionReminderClose = Add<Button>("missionReminderClose", promo.missionReminder);
            canvas.SetActive(true);

            // RunFrames counts seconds, so the 2 here is 100 frames at 0.02 s each, giving the
            // startup work time before the first screen is printed.
            Show(promo);
            return promo;
        }

        /// <summary>
        /// Runs one line: click FIELD, achieve TASK or wait SECONDS; then shows the screen.
        /// </summary>
        public static void Run(CrossPromo promo, string line)
        {
            // Splitting at the first space only keeps the rest whole: "wait 1.5" gives "wait" and
            // "1.5", and a bare "click" leaves the argument empty.
            string[] words = line.Split(' ', 2);
            string argument = words.Length > 1 ? words[1] : string.Empty;
            switch (words[0])
            {
                case "click":
                    // The argument must be the exact name of a public field of CrossPromo; an
                    // unknown name, or a field that holds no Component, gives null and the
                    // not-on-screen message.
                    var target = typeof(CrossPromo).GetField(argument)?.GetValue(promo) as Component;
                    if (target == null || !Shown(target))
                    {
                        Console.WriteLine(argument + " is not on screen");
                    }
                    else if (target.GetComponent<Button>() is Button button)
                    {
                        button.onClick.Invoke();
                    }
                    else
                    {
                        // Objects without a Button, such as the two banners built with an
                        // EventTrigger, are clicked as a pointer down.
                        target.GetComponent<EventTrigger>().OnPointerDown(new BaseEventData());
                    }
                    break;
                case "achieve":
                    promo.AchieveTask(argument);
                    break;
                case "wait":
                    // The number is parsed with the invariant culture, so a dot is the decimal
                    // mark: wait 0.5 runs 25 frames.
                    MonoBehaviour.RunFrames(float.Parse(argument, CultureInfo.InvariantCulture));
                    break;
                default:
                    Console.WriteLine("Use: click FIELD, achieve TASK or wait SECONDS");
                    break;
            }
            // Every command, even an unknown one, is followed by two more seconds of frames before
            // the screen prints.
            Show(promo);
        }

        /// <summary>
        /// What is on screen: each shown UI object with its alpha, a shown image's texture and size, the reminder's text.
        /// </summary>
        public static string Screen(CrossPromo promo)
        {
            var lines = new List<string>();
            foreach (FieldInfo field in typeof(CrossPromo).GetFields())
            {
                // Fields that hold no Component, such as strings and the static callback, fail
                // this pattern and are skipped; an inactive object, or one under an inactive
                // parent, is left out too.
                if (field.GetValue(promo) is Component ui && Shown(ui))
                {
                    string line = ui.gameObject.name;
                    if (ui.GetComponent<CanvasGroup>() is CanvasGroup group)
                    {
                        // Up to two decimals with no trailing zeros: 1 prints as 1, 0.5 as 0.5 and
                        // 0.333 as 0.33.
                        line += " alpha " + group.alpha.ToString("0.##", CultureInfo.InvariantCulture);
                    }
                    if (ui.GetComponent<RawImage>() is RawImage image && image.texture)
                    {
                        line += " texture " + image.texture.width + "x" + image.texture.height + " size " + ui.transform.sizeDelta.x + "x" + ui.transform.sizeDelta.y;
                    }
                    if (ui is Text text)
                    {
                        line += " text " + text.text;
                    }
                    lines.Add(line);
                }
            }
            return string.Join(Environment.NewLine, lines);
        }

        private static void Show(CrossPromo promo)
        {
            MonoBehaviour.RunFrames(2);
            Console.WriteLine("--- screen ---" + Environment.NewLine + Screen(promo));
        }

        /// <summary>
        /// An object counts as shown only when it and every ancestor are active; alpha is not
        /// looked at, so an active group at alpha 0 is still listed.
        /// </summary>
        private static bool Shown(Component ui)
        {
            for (Transform current = ui.transform; current != null; current = current.parent)
            {
                if (!current.gameObject.activeSelf)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A UI object of the prefab under its parent, with its size; one with a CanvasGroup starts hidden.
        /// </summary>
        private static T Add<T>(string name, Component parent, params Type[] others) where T : Component
        {
            var ui = new GameObject(name, others);
            ui.transform.parent = parent.transform;
            ui.transform.sizeDelta = parent.transform.sizeDelta;
            T component = ui.AddComponent<T>();
            // Groups start invisible and inactive, so no panel is on screen until something
            // activates it.
            if (component is CanvasGroup group)
            {
                group.alpha = 0;
                ui.SetActive(false);
            }
            return component;
        }
    }
}

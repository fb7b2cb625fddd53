// Stand-in for the Unity engine: MonoBehaviour with Awake, coroutines and Invoke run on the frames of game time.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Component
    {
        private static readonly List<Stack<IEnumerator>> coroutines = new List<Stack<IEnumerator>>();
        private static readonly List<(MonoBehaviour behaviour, string methodName, double time)> invokes = new List<(MonoBehaviour, string, double)>();

        private bool awoken;

        /// <summary>
        /// Runs the first step at once, then one step a frame.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Stack<IEnumerator>();
            coroutine.Push(routine);
            if (Step(coroutine))
            {
                coroutines.Add(coroutine);
            }
        }

        /// <summary>
        /// Calls the method of that name after that much game time.
        /// </summary>
        public void Invoke(string methodName, float time)
        {
            invokes.Add((this, methodName, Time.time + time));
        }

        /// <summary>
        /// For the host only: runs frames for that span of game time, with no real waiting.
        /// </summary>
        public static void RunFrames(float seconds)
        {
            for (int frame = Mathf.RoundToInt(seconds / Time.deltaTime); frame > 0; frame--)
            {
                Time.time += Time.deltaTime;
                foreach (var invoke in invokes.Where(invoke => invoke.time <= Time.time + 0.001).ToList())
                {
                    invokes.Remove(invoke);
                    invoke.behaviour.Call(invoke.methodName);
                }
                foreach (Stack<IEnumerator> coroutine in coroutines.ToList())
                {
                    if (!Step(coroutine))
                    {
                        coroutines.Remove(coroutine);
                    }
                }
            }
        }

        internal void Awaken()
        {
            if (!awoken)
            {
                awoken = true;
                Call("Awake");
            }
        }

        private void Call(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Debug.Run(() => method?.Invoke(this, null));
        }

        /// <summary>
        /// Waits for a yielded web request, then runs the coroutine to its next yield: a yielded
        /// IEnumerator runs nested. False once it has ended, or failed.
        /// </summary>
        private static bool Step(Stack<IEnumerator> coroutine)
        {
            bool running = false;
            Debug.Run(() =>
            {
                (coroutine.Peek().Current as AsyncOperation)?.task.Wait();
                while (!running && coroutine.Count > 0)
                {
                    if (!coroutine.Peek().MoveNext())
                    {
                        coroutine.Pop();
                    }
                    else if (coroutine.Peek().Current is IEnumerator nested)
                    {
                        coroutine.Push(nested);
                    }
                    else
                    {
                        running = true;
                    }
                }
            });
            return running;
        }
    }
}

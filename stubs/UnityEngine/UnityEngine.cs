// Unity 引擎的替身（非 Unity 本身）：只有 LauncherUpdater 呼叫的成員，加上代替引擎執行腳本的幀迴圈。
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        private readonly List<Stack<IEnumerator>> coroutines = new List<Stack<IEnumerator>>();

        // 如 Unity：協程立即執行到第一個 yield
        public void StartCoroutine(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            if (Step(stack))
            {
                coroutines.Add(stack);
            }
        }

        // 推進協程一步；yield 出的 IEnumerator 巢狀執行。回傳是否仍在執行
        private static bool Step(Stack<IEnumerator> stack)
        {
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                }
                else if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        // 引擎的部分：Awake 一次，之後每幀 Update 並推進每個協程一步，直到 Quit() 或 onFrame 回傳 false
        public bool Run(Func<bool> onFrame)
        {
            Application.quit = false;
            // Only Awake and Update are ever invoked here, unlike Unity, which also calls Start
            // before the first Update.
            Call("Awake");
            while (!Application.quit && onFrame())
            {
                Call("Update");
                foreach (var stack in coroutines.ToArray())
                {
                    if (!Step(stack))
                    {
                        coroutines.Remove(stack);
                    }
                }
                Thread.Sleep(10);
            }
            return Application.quit;
        }

        private void Call(string name)
        {
            GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public static class Application
    {
        // 如 Unity 獨立版：程式旁的 <名稱>_Data 資料夾；測試可指向暫存資料夾
        public static string dataPath = Path.Combine(AppContext.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + "_Data");
        internal static bool quit;

        public static void Quit()
        {
            quit = true;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }

    // 等待中的 MoveNext 回傳 true，協程停在這裡直到等待結束
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public class WaitForSeconds : CustomYieldInstruction
    {
        private readonly DateTime end;
        /// <summary>
        /// Counts wall-clock time from construction, unlike Unity, where the wait runs on scaled
        /// game time.
        /// </summary>
        public WaitForSeconds(float seconds) { end = DateTime.Now.AddSeconds(seconds); }
        public override bool keepWaiting => DateTime.Now < end;
    }
}

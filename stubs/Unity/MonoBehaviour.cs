// Stand-in for the engine's scripts (UnityEngine.MonoBehaviour) and their coroutines: the engine
// calls a script's messages by name (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable,
// OnDestroy, OnApplicationQuit) as the object's activity and the frame loop (Engine) call for them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> All = new();
        private bool _awoken, _on;
        internal bool Started;
        internal List<Coroutine> Routines = new();

        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        internal override void ResetEngineState()
        {
            _awoken = _on = Started = false;
            Routines = new List<Coroutine>();
        }

        /// <summary>Runs in the loop: alive, enabled, on an active object in a scene.</summary>
        internal bool Runs => !Destroyed && isActiveAndEnabled && gameObject.scene.IsValid();

        /// <summary>Brings the lifecycle calls in line with the object's activity.</summary>
        internal void Refresh()
        {
            if (Destroyed || gameObject == null || !gameObject.scene.IsValid()) return;
            if (!gameObject.activeInHierarchy) Routines.Clear();
            if (gameObject.activeInHierarchy && !_awoken)
            {
                _awoken = true;
                All.Add(this);
                Send("Awake");
            }
            bool on = _awoken && isActiveAndEnabled && !Destroyed;
            if (on == _on) return;
            _on = on;
            Send(on ? "OnEnable" : "OnDisable");
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (_on) { _on = false; Send("OnDisable"); }
            if (_awoken) Send("OnDestroy");
            Routines.Clear();
            All.Remove(this);
            base.DestroyNow();
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        /// <summary>Calls the script's parameterless method of that name, if it has one; an exception
        /// is reported and the frame goes on, as the engine does.</summary>
        internal void Send(string message)
        {
            MethodInfo m;
            lock (Messages)
            {
                var key = (GetType(), message);
                if (!Messages.TryGetValue(key, out m))
                {
                    for (var t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                        m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    Messages[key] = m;
                }
            }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Engine.Report(e.InnerException); }
        }

        /// <summary>Starts a coroutine: it runs now up to its first yield.</summary>
        internal Coroutine Begin(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy) throw new InvalidOperationException($"Coroutine couldn't be started because the game object '{name}' is inactive!");
            var c = new Coroutine(routine);
            Routines.Add(c);
            c.Step(this);
            return c;
        }
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator _routine;
        internal object Waiting;
        private float _until;
        private int _frame;

        internal Coroutine(IEnumerator routine) { _routine = routine; }

        /// <summary>Due in this phase of the frame: after Update (null, WaitForSeconds) or at its end.</summary>
        internal bool Due(bool endOfFrame) =>
            endOfFrame ? Waiting is WaitForEndOfFrame : Waiting is not WaitForEndOfFrame && Time.frameCount > _frame && Time.time >= _until;

        internal void Step(MonoBehaviour owner)
        {
            bool more;
            try { more = _routine.MoveNext(); }
            catch (Exception e) { Engine.Report(e); more = false; }
            if (!more) { owner.Routines.Remove(this); return; }
            Waiting = _routine.Current;
            _frame = Time.frameCount;
            _until = Waiting is WaitForSeconds w ? Time.time + w.Seconds : 0f;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    /// <summary>The frame loop, run by the host's controls.</summary>
    internal static class Engine
    {
        internal static bool QuitAsked, HasQuit;

        internal static void Report(Exception e) =>
            Console.Error.WriteLine($"[engine] {e.GetType().Name}: {e.Message}\n{e.StackTrace}");

        private static List<MonoBehaviour> Running() => MonoBehaviour.All.Where(b => b.Runs).ToList();

        private static void Each(string message)
        {
            foreach (var b in Running()) if (b.Runs && b.Started) b.Send(message);
        }

        private static void Resume(bool endOfFrame)
        {
            foreach (var b in MonoBehaviour.All.ToList())
                foreach (var c in b.Routines.ToList())
                    if (!b.Destroyed && b.Routines.Contains(c) && c.Due(endOfFrame)) c.Step(b);
        }

        internal static void Frame()
        {
            if (HasQuit) return;
            Time.Advance();
            InputSystem.Keyboard.current.Advance();
            SceneManagement.SceneManager.LoadPending();
            foreach (var b in Running()) if (b.Runs && !b.Started) { b.Started = true; b.Send("Start"); }
            Each("Update");
            Resume(false);
            Each("LateUpdate");
            Each("OnGUI");
            Resume(true);
            Object.DestroyDue();
            if (QuitAsked)
            {
                foreach (var b in Running()) b.Send("OnApplicationQuit");
                HasQuit = true;
            }
        }
    }
}

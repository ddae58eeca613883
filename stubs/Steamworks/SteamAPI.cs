// Stand-in for Steam (Steamworks.NET), written for this project: only the members the scripts call.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        static List<Action> _pending = new List<Action>();
        static ulong _lastCall;

        // Delivers the results queued so far; those queued by the handlers wait for the next call.
        public static void RunCallbacks()
        {
            if (_pending.Count == 0) return;
            var due = _pending;
            _pending = new List<Action>();
            foreach (var deliver in due) deliver();
        }

        // Drops undelivered results and the last lobby list (lobbies stay until left or their process ends).
        public static void Shutdown()
        {
            _pending.Clear();
            SteamMatchmaking.ClearRequest(true);
        }

        internal static SteamAPICall_t NewCall() => new SteamAPICall_t { m_SteamAPICall = ++_lastCall };

        // Queues a result for every Callback<T> and for the CallResult<T> waiting on call.
        internal static void Post<T>(T result, SteamAPICall_t call = default, Action onDelivery = null)
        {
            _pending.Add(() =>
            {
                onDelivery?.Invoke();
                Callback<T>.Deliver(result);
                CallResult<T>.Deliver(call.m_SteamAPICall, result);
            });
        }

        // Steamworks.NET logs a handler's exception and goes on.
        internal static void Guard(Action handler)
        {
            try { handler(); }
            catch (Exception e) { UnityEngine.Debug.LogError(e.ToString()); }
        }
    }

    // Registered until disposed, as Steam's dispatcher holds every callback it was given.
    public sealed class Callback<T> : IDisposable
    {
        static readonly List<Callback<T>> _all = new List<Callback<T>>();
        Action<T> _func;

        public static Callback<T> Create(Action<T> func)
        {
            var callback = new Callback<T> { _func = func };
            _all.Add(callback);
            return callback;
        }

        public void Dispose() => _all.Remove(this);

        internal static void Deliver(T result)
        {
            foreach (var c in _all.ToArray()) SteamAPI.Guard(() => c._func(result));
        }
    }

    public sealed class CallResult<T>
    {
        static readonly List<CallResult<T>> _waiting = new List<CallResult<T>>();
        Action<T, bool> _func;
        ulong _call;

        public static CallResult<T> Create(Action<T, bool> func = null) => new CallResult<T> { _func = func };

        // Waits for this call instead of any earlier one; a given func replaces the handler.
        public void Set(SteamAPICall_t call, Action<T, bool> func = null)
        {
            _func = func ?? _func;
            _call = call.m_SteamAPICall;
            if (!_waiting.Contains(this)) _waiting.Add(this);
        }

        internal static void Deliver(ulong call, T result)
        {
            var due = _waiting.FindAll(c => c._call == call);
            _waiting.RemoveAll(c => c._call == call);
            foreach (var c in due) SteamAPI.Guard(() => c._func?.Invoke(result, false));
        }
    }
}

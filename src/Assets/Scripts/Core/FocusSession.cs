using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.Network
{
    /// <summary>The room's one focus session, as one replica would decide it.
    /// A pure state machine: no clock, no network and no UI, so the rule that every
    /// connected tab has to reach is testable on its own.</summary>
    public class FocusSession
    {
        /// <summary>The shortest and longest session a host may start, in seconds.</summary>
        public const int MinSeconds = 10;
        public const int MaxSeconds = 3 * 60 * 60;

        public bool Active { get; private set; }
        /// <summary>Unix milliseconds. Shared by everyone, so the count-down matches on both
        /// ends.</summary>
        public long StartMs { get; private set; }
        public int LengthSec { get; private set; }
        public string HostId { get; private set; }
        public string HostName { get; private set; }
        public readonly HashSet<string> Members = new HashSet<string>();

        public long EndMs => StartMs + LengthSec * 1000L;

        /// <summary>Seconds still to go. Never below zero.</summary>
        public double RemainingSec(long nowMs) => Math.Max(0.0, (EndMs - nowMs) / 1000.0);

        /// <summary>True once the window a session is running in closes. The end time is fixed
        /// when it starts, so every client runs out together.</summary>
        public bool IsOver(long nowMs) => Active && nowMs >= EndMs;

        public int MemberCount => Members.Count;

        public void Clear()
        {
            Active = false;
            StartMs = 0;
            LengthSec = 0;
            HostId = HostName = null;
            Members.Clear();
        }

        /// <summary>MM:SS, rounded up so "a minute left" never reads as zero.</summary>
        public static string Clock(double seconds)
        {
            int s = Mathf.Max(0, Mathf.CeilToInt((float)seconds));
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        public string Line(long nowMs)
        {
            int people = Math.Max(1, MemberCount);
            return "Focus session · " + Clock(RemainingSec(nowMs))
                 + " left · " + people + (people == 1 ? " person focusing" : " people focusing");
        }

        /// <summary>Fold one message into the state. Returns true if anything changed.</summary>
        public bool Apply(FocusMsg m, long nowMs)
        {
            if (m == null || string.IsNullOrEmpty(m.a) || string.IsNullOrEmpty(m.u)) return false;
            switch (m.a)
            {
                case "start":
                    return Adopt(m.s, m.l, m.u, m.n, new[] { m.u }, nowMs);
                case "sync":
                    return Adopt(m.s, m.l, string.IsNullOrEmpty(m.h) ? m.u : m.h, m.hn,
                        string.IsNullOrEmpty(m.m) ? new string[0] : m.m.Split(','), nowMs);
                case "join":
                    if (!Active || m.s != StartMs) return false;
                    return Members.Add(m.u);
                case "leave":
                    if (!Active || m.s != StartMs) return false;
                    return Members.Remove(m.u);
                case "stop":
                    if (!Active || m.s != StartMs || m.u != HostId) return false;
                    Clear();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>A player dropped out of the room. They are no longer focusing.</summary>
        public bool PlayerGone(string userId)
        {
            return Active && Members.Remove(userId);
        }

        bool Adopt(long start, int length, string host, string hostName, IEnumerable<string> members, long nowMs)
        {
            if (start <= 0 || length < MinSeconds || length > MaxSeconds || string.IsNullOrEmpty(host)) return false;
            // A start time too far ahead cannot be real. Refuse it outright.
            if (start > nowMs + 30_000) return false;
            // A session that has already run its course is never adopted again, so a late
            // snapshot cannot bring back a session that was stopped or has ended.
            if (start + length * 1000L <= nowMs) return false;

            if (Active && start == StartMs && host == HostId)
            {
                bool changed = false;
                foreach (string id in members) if (!string.IsNullOrEmpty(id)) changed |= Members.Add(id);
                return changed;
            }
            // A different session replaces the running one only if it started earlier, or at the
            // same time from a host whose id sorts lower, so every replica settles on the same one.
            if (Active && !(start < StartMs || (start == StartMs && string.CompareOrdinal(host, HostId) < 0)))
                return false;

            Clear();
            Active = true;
            StartMs = start;
            LengthSec = length;
            HostId = host;
            HostName = hostName;
            foreach (string id in members) if (!string.IsNullOrEmpty(id)) Members.Add(id);
            Members.Add(host);
            return true;
        }
    }
}

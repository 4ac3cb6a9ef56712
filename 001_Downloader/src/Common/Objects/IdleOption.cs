/*
 * Serializable pair of timeouts, both in seconds: one for an idle user and one for an inactive
 * window.
 */
using System;

namespace Common.Objects
{
    [Serializable]
    public class IdleOption
    {
        public int IdleUserTimeoutSeconds { get; set; }
        public int InactiveWindowTimeoutSeconds { get; set; }
    }
}
